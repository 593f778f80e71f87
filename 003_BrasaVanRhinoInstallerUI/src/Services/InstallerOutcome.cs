/*
 * The final results an apply step can report.
 */
namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal enum InstallerOutcome
    {
        Success,
        Cancelled,
        RebootRequired,
        Failed
    }
}
