namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>
    /// Absent leaves a package absent, Remove takes away a present one. None is the fallback of
    /// InstallerPlan.DecisionFor.
    /// </summary>
    internal enum PackageRequest
    {
        None,
        Present,
        Absent,
        Remove,
        Repair
    }
}
