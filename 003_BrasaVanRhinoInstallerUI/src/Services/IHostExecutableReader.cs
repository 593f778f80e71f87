/*
 * Abstraction that reads metadata from the host executable at a path.
 */
namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal interface IHostExecutableReader
    {
        HostExecutableMetadata Read(string path);
    }
}
