/*
 * Code-behind for the wizard window. It swaps the page control in PageHost whenever the view
 * model's CurrentPage changes and updates the navigation buttons and step indicators to match. It
 * starts view model initialization once loaded, turns a close attempt during busy work into a
 * cancel request, and releases its handlers and the view model after closing.
 */
namespace BrasaVan.Rhino.Installer.UI.Views
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using BrasaVan.Rhino.Installer.UI.Services;
    using BrasaVan.Rhino.Installer.UI.ViewModels;
    using BrasaVan.Rhino.Installer.UI.Views.Pages;

    public partial class MainWindow : Window
    {
        private readonly InstallerViewModel _vm;
        private readonly InstallerSubscriptions _subscriptions;
        private InstallerPage? _shown;

        internal MainWindow(InstallerViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            // Each Add pairs a subscribe action with its matching unsubscribe, so disposing the
            // set removes them together.
            _subscriptions = new InstallerSubscriptions(_ => { });
            _subscriptions.Add(() => vm.RequestClose += OnRequestedClose, () => vm.RequestClose -= OnRequestedClose);
            _subscriptions.Add(() => vm.PropertyChanged += OnChanged, () => vm.PropertyChanged -= OnChanged);
            _subscriptions.Add(() => Loaded += OnLoaded, () => Loaded -= OnLoaded);
            _subscriptions.Add(() => Closing += OnClosing, () => Closing -= OnClosing);
            _subscriptions.Add(() => Closed += OnClosed, () => Closed -= OnClosed);
            try
            {
                ShowPage();
            }
            catch
            {
                // If building the first page fails, for example because a theme resource is
                // missing, the handlers are released before the exception leaves the constructor.
                _subscriptions.Dispose();
                throw;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // This call is not awaited. Detection starts once the window is loaded, and the
            // handler returns immediately.
            _vm.InitializeAsync();
        }

        private void OnRequestedClose()
        {
            Close();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // While work is running, the window stays open and a cancel is requested instead.
            if (_vm.IsBusy)
            {
                e.Cancel = true;
                _vm.Cancel();
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _subscriptions.Dispose();
            _vm.Dispose();
        }

        private void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            // An empty property name signals that all properties changed, so the page is rechecked
            // in that case too.
            if (e.PropertyName == "" || e.PropertyName == nameof(InstallerViewModel.CurrentPage))
            {
                ShowPage();
            }
        }

        private void ShowPage()
        {
            var page = _vm.CurrentPage;
            // Skips rebuilding when the page is unchanged; otherwise a new page control would be
            // created on every change notification.
            if (_shown == page)
            {
                return;
            }
            _shown = page;
            // Any page value not listed falls through to FinishPage.
            PageHost.Content = page switch
            {
                InstallerPage.Welcome => new WelcomePage(_vm),
                InstallerPage.License => new LicensePage(_vm),
                InstallerPage.RhinoVersions => new RhinoVersionsPage(_vm),
                InstallerPage.Progress => new ProgressPage(_vm),
                _ => new FinishPage(_vm),
            };

            // On License, Back and Next are both visible and Next runs NextCommand. On
            // RhinoVersions, Next runs InstallCommand instead.
            BtnBack.Visibility = page is InstallerPage.License or InstallerPage.RhinoVersions
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnNext.Visibility = page is InstallerPage.Progress or InstallerPage.Finish
                ? Visibility.Collapsed
                : Visibility.Visible;
            BtnNext.Command = page == InstallerPage.RhinoVersions ? _vm.InstallCommand : _vm.NextCommand;
            // CancelCommand is also CloseCommand: on the Finish page it leaves the wizard.
            BtnCancel.Content = page == InstallerPage.Finish ? "Close" : "Cancel";
            foreach (var (step, dot, label) in new (InstallerPage Page, Ellipse Dot, TextBlock Label)[]
            {
                (InstallerPage.Welcome, DotWelcome, LblWelcome),
                (InstallerPage.License, DotLicense, LblLicense),
                (InstallerPage.RhinoVersions, DotRhino, LblRhino),
                (InstallerPage.Progress, DotProgress, LblProgress),
                (InstallerPage.Finish, DotFinish, LblFinish),
            })
            {
                // Only the current step's dot and label get the active brush and style. The keys
                // come from the theme merged at startup.
                dot.Fill = (Brush)FindResource(step == page ? "BluePrimaryBrush" : "TextOnDarkMutedBrush");
                label.Style = (Style)FindResource(step == page ? "StepLabelActive" : "StepLabel");
            }
        }

        private void OnSidebarDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }
            try
            {
                // DragMove throws InvalidOperationException unless the left mouse button is down,
                // and a right-button press still passes the check above. That exception is
                // ignored.
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
