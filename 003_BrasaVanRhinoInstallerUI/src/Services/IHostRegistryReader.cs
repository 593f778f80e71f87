/*
 * Abstraction that looks up the install location of one host major.
 */
namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal interface IHostRegistryReader
    {
        HostInstallLocation Read(int major);
    }
}
