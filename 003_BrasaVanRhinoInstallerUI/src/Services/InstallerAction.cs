/*
 * The five operations for which an installer plan can be created.
 */
namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal enum InstallerAction
    {
        Install,
        Modify,
        Repair,
        Upgrade,
        Uninstall
    }
}
