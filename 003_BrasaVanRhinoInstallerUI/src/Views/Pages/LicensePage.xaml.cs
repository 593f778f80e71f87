/*
 * Code-behind for the license step: loads its XAML and binds it to the shared installer view
 * model.
 */
namespace BrasaVan.Rhino.Installer.UI.Views.Pages
{
    using System.Windows.Controls;
    using BrasaVan.Rhino.Installer.UI.ViewModels;

    public partial class LicensePage : UserControl
    {
        internal LicensePage(InstallerViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
