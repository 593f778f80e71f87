/*
 * Runs the installer UI inside the WiX Burn engine. It maps the launch command to an
 * InstallerAction, wraps the engine's Detect, Plan and Apply in a BurnInstallerEngine, and builds
 * an InstallerViewModel through Compose. Full display runs a WPF window on its own STA thread, and
 * any other display level drives the same view model synchronously. Run always ends by passing an
 * exit code to the engine's Quit.
 */
namespace BrasaVan.Rhino.Installer.UI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using BrasaVan.Rhino.Installer.UI.Services;
    using BrasaVan.Rhino.Installer.UI.ViewModels;
    using BrasaVan.Rhino.Installer.UI.Views;
    using WixToolset.Mba.Core;

    public sealed class Bootstrapper :
        BootstrapperApplication
    {
        private readonly IEngine _engine;
        private readonly IBootstrapperCommand _command;

        public Bootstrapper(IEngine engine, IBootstrapperCommand command)
            : base(engine)
        {
            _engine = engine;
            _command = command;
        }

        protected override void Run()
        {
            // Failure exit code that is kept when an exception escapes before a mode method
            // returns its result.
            var result = 1603;

            try
            {
                // Only the four listed launch actions are supported; any other action ends in the
                // catch below, which logs InvalidAction and keeps the default exit code.
                var action = _command.Action switch
                {
                    LaunchAction.Install => InstallerAction.Install,
                    LaunchAction.Modify => InstallerAction.Modify,
                    LaunchAction.Repair => InstallerAction.Repair,
                    LaunchAction.Uninstall => InstallerAction.Uninstall,
                    _ => throw new InstallerFailure(InstallerDiagnostic.InvalidAction),
                };
                var arguments = InstallerArguments.Parse(_command.CommandLine);
                // Majors may only be given with Install or Modify. For example, an uninstall
                // command line that sets it fails with InvalidArguments.
                if (action is not (InstallerAction.Install or InstallerAction.Modify)
                    && arguments.Majors is not null)
                {
                    throw new InstallerFailure(
                        InstallerDiagnostic.InvalidArguments);
                }
                using var engine = new BurnInstallerEngine(
                    this,
                    () => _engine.Detect(),
                    plan => _engine.Plan(plan),
                    hwnd => _engine.Apply(hwnd),
                    code => Log(code),
                    action);
                var version = typeof(Bootstrapper).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
                result = _command.Display == Display.Full
                    ? RunInteractive(engine, action, arguments, version)
                    : RunQuiet(engine, action, arguments, version);
            }
            catch (Exception error)
            {
                // Logs the failure's own code when it is an InstallerFailure and EngineFailed
                // otherwise; result stays at the default.
                Log(error is InstallerFailure failure ? failure.Code : InstallerDiagnostic.EngineFailed);
            }

            _engine.Quit(result);
        }

        private int RunQuiet(
            IInstallerEngine engine,
            InstallerAction action,
            InstallerArguments args,
            string version)
        {
            // InlineDispatcher runs view model callbacks directly on this thread, which has no
            // message loop.
            using var viewModel = Compose(
                engine,
                new InlineDispatcher(),
                action,
                args,
                version);
            viewModel.InitializeAsync().GetAwaiter().GetResult();
            // Apply is attempted only after a completed detection. The desktop window handle
            // serves as the parent because no installer window exists.
            if (viewModel.DetectionComplete)
            {
                viewModel.ExecuteAsync(GetDesktopWindow()).GetAwaiter().GetResult();
            }
            // FinalResult is read before Dispose, and Settlement is then waited on so that Run
            // does not reach Quit until that task ends.
            var result = viewModel.FinalResult;
            viewModel.Dispose();
            viewModel.Settlement.GetAwaiter().GetResult();
            return result;
        }

        private int RunInteractive(
            IInstallerEngine engine,
            InstallerAction action,
            InstallerArguments args,
            string version)
        {
            InstallerViewModel? vm = null;
            var result = 1603;
            // WPF needs an STA thread with its own dispatcher. The vm and result variables are
            // written by this thread and read here only after Join.
            var thread = new Thread(() =>
            {
                try
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                    // The theme is merged before MainWindow is built because the window's
                    // constructor already looks up brushes and styles with FindResource.
                    app.Resources.MergedDictionaries.Add(new ResourceDictionary
                    {
                        Source = new Uri(
                            "pack://application:,,,/BrasaVan.Rhino.Installer.UI;component/Themes/Theme.xaml",
                            UriKind.Absolute),
                    });
                    vm = Compose(
                        engine,
                        new WpfDispatcher(Dispatcher.CurrentDispatcher),
                        action,
                        args,
                        version);
                    var window = new MainWindow(vm);
                    // EnsureHandle creates the native window handle before the window is shown, so
                    // the view model holds it from the start.
                    vm.WindowHandle = new WindowInteropHelper(window).EnsureHandle();
                    app.Run(window);
                    result = vm.FinalResult;
                }
                catch (Exception error)
                {
                    Log(error is InstallerFailure failure ? failure.Code : InstallerDiagnostic.ControlBootstrapFailed);
                }
                finally
                {
                    vm?.Dispose();
                }
            })
            {
                Name = "RhinoInstallerUI",
                IsBackground = false,
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            vm?.Settlement.GetAwaiter().GetResult();
            return result;
        }

        private InstallerViewModel Compose(
            IInstallerEngine engine,
            IInstallerDispatcher dispatcher,
            InstallerAction action,
            InstallerArguments args,
            string version)
        {
            var preflight = new InstallerPreflight();
            return new InstallerViewModel(
                engine,
                dispatcher,
                () => new HostDetection().Detect(),
                plan => preflight.Validate(plan, Log),
                Log,
                action,
                args,
                version);
        }

        private void Log(InstallerDiagnostic code)
        {
            // Exceptions from engine logging are swallowed because Log is called from catch blocks
            // in Run, and one escaping there would skip Quit.
            try
            {
                _engine.Log(LogLevel.Standard, "RHINO-INSTALL: " + code.ToString());
            }
            catch
            {
            }
        }

        private sealed class InlineDispatcher :
            IInstallerDispatcher
        {
            /// <summary>
            /// Cancellation is checked once before running. Exceptions from the action reach the
            /// caller directly rather than being stored in the returned task.
            /// </summary>
            public Task InvokeAsync(Action action, CancellationToken cancellation)
            {
                cancellation.ThrowIfCancellationRequested();
                action();
                return Task.CompletedTask;
            }
        }

        private sealed class WpfDispatcher :
            IInstallerDispatcher
        {
            private readonly Dispatcher _dispatcher;

            public WpfDispatcher(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public Task InvokeAsync(Action callback, CancellationToken cancellation)
            {
                // Once the UI dispatcher is shutting down, callbacks are refused with
                // DispatchFailed instead of being queued.
                if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                {
                    throw new InstallerFailure(InstallerDiagnostic.DispatchFailed);
                }
                // Queues the callback at Normal priority; the returned task finishes when the
                // callback has run on the UI thread.
                return _dispatcher.InvokeAsync(callback, DispatcherPriority.Normal, cancellation).Task;
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();
    }
}
