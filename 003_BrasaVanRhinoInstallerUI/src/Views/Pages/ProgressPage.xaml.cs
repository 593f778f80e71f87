/*
 * Code-behind for the progress step: loads its XAML and binds it to the shared installer view
 * model.
 */
namespace BrasaVan.Rhino.Installer.UI.Views.Pages
{
    using System.Windows.Controls;
    using BrasaVan.Rhino.Installer.UI.ViewModels;

    public partial class ProgressPage : UserControl
    {
        internal ProgressPage(InstallerViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
