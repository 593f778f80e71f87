/*
 * Lists the results a host eligibility check can report; Eligible is the first member, so it is
 * also the enum's default value.
 */
namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal enum HostEligibilityReason
    {
        Eligible,
        NotInstalled,
        InvalidRegistryValue,
        Inaccessible,
        ExecutableMissing,
        InvalidExecutable,
        WrongMajor,
        WrongArchitecture,
        TooOld,
        BaselineUnverified,
        AmbiguousInstallation
    }
}
