namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>
    /// The wizard's steps in order. Welcome is first, since CurrentPage starts at the default value.
    /// </summary>
    internal enum InstallerPage
    {
        Welcome,
        License,
        RhinoVersions,
        Progress,
        Finish
    }
}
