/*
 * Code-behind for the finish step: loads its XAML and binds it to the shared installer view model.
 */
namespace BrasaVan.Rhino.Installer.UI.Views.Pages
{
    using System.Windows.Controls;
    using BrasaVan.Rhino.Installer.UI.ViewModels;

    public partial class FinishPage : UserControl
    {
        internal FinishPage(InstallerViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
