namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>
    /// Unknown marks a package whose detection failed; CreatePlan rejects it.
    /// </summary>
    internal enum PackagePresence
    {
        Unknown,
        Absent,
        Present
    }
}
