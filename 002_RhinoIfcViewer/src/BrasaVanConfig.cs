namespace RhinoIfcViewer;

static class BrasaVanConfig
{
    /// <summary>
    /// BRASAVAN_PLATFORM_URL, when set, points the plug-in at another platform. Like the ingest token,
    /// it is read from the environment on every use.
    /// </summary>
    internal static string PlatformUrl =>
        Environment.GetEnvironmentVariable("BRASAVAN_PLATFORM_URL") is { Length: > 0 } configured ? configured : "https://platform.example";
    internal static Uri[] ApprovedOrigins =>
    [
        new(PlatformUrl),
        new("https://login.microsoftonline.com"),
        new("https://login.live.com")
    ];
}
