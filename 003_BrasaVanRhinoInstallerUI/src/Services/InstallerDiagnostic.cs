/*
 * Codes carried by InstallerFailure, whose message is "RHINO-INSTALL: " followed by the member
 * name, and passed to diagnostic callbacks. The RegistrationCheck and Registration members report
 * the steps and conflict kinds of the per-host registration check in InstallerPreflight.
 */
namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal enum InstallerDiagnostic
    {
        InvalidAction,
        InvalidArguments,
        InvalidSelection,
        LicenseRequired,
        HostUnavailable,
        MaintenanceRequired,
        DetectionFailed,
        PlanningFailed,
        ApplyFailed,
        HostRunning,
        DispatchFailed,
        ObserverFailed,
        CleanupFailed,
        Cancelled,
        RegistrationConflict,
        RegistrationCheckRhino6,
        RegistrationCheckRhino7,
        RegistrationCheckRhino8,
        RegistrationCheckRhino9,
        RegistrationClear,
        RegistrationRootFile,
        RegistrationRootFolder,
        RegistrationPluginDefault,
        RegistrationPluginFile,
        RegistrationName,
        RegistrationDirectory,
        EngineFailed,
        ControlBootstrapFailed
    }
}
