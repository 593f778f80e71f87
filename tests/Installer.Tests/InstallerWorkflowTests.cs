/*
 * Exercises InstallerWorkflow.CreatePlan through a helper that builds the action, the selection
 * and a snapshot of package presences from short strings. The tests then check the request made
 * for each of the Rhino6 to Rhino9 packages, the host majors being newly added, and which
 * InstallerDiagnostic each bad input raises.
 */
using BrasaVan.Rhino.Installer.UI.Services;
using Xunit;

namespace Installer.Tests;

public class InstallerWorkflowTests
{
    // Packages are written "6P 7A 8U 9A" (Present, Absent, Unknown); eligible hosts "8" or "8,8".
    private static InstallerPlan Plan(string action, string packages, string? majors, bool license, string eligible) =>
        InstallerWorkflow.CreatePlan(
            (InstallerAction)Enum.Parse(typeof(InstallerAction), action),
            new InstallerSelection(
                majors?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse),
                eligible.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => new RhinoHostInstallation(int.Parse(m), HostEligibilityReason.Eligible)).ToArray(),
                license),
            packages.Split(' ').Select(p => new InstallerPackageSnapshot(p[0] - '0',
                p[1] == 'P' ? PackagePresence.Present : p[1] == 'A' ? PackagePresence.Absent : PackagePresence.Unknown)).ToArray());

    /// <summary>
    /// In the first Modify row, 6 and 7 are present and 7,8 is chosen. 6 is removed, 7 stays
    /// Present, and 8 is installed and is the only entry in NewHostMajors. A null majors string
    /// leaves the selection with no versions.
    /// </summary>
    [Theory]
    [InlineData("Install", "6A 7A 8A 9A", "7,8", true, "7,8", "Absent Present Present Absent", "7,8")]
    [InlineData("Modify", "6P 7P 8A 9A", "7,8", true, "8", "Remove Present Present Absent", "8")]
    [InlineData("Modify", "6A 7P 8P 9A", "7", false, "", "Absent Present Remove Absent", "")]
    [InlineData("Repair", "6A 7P 8A 9A", null, false, "", "Absent Repair Absent Absent", "")]
    [InlineData("Upgrade", "6A 7P 8A 9A", null, false, "", "Absent Present Absent Absent", "")]
    [InlineData("Uninstall", "6P 7A 8P 9A", null, false, "", "Remove Absent Remove Absent", "")]
    public void CreatePlan_RequestsEachPackageForTheAction(string action, string packages, string? majors, bool license, string eligible, string requests, string additions)
    {
        var plan = Plan(action, packages, majors, license, eligible);
        // Requests are read in the fixed order 6, 7, 8, 9 and joined with spaces to match the
        // expected strings.
        Assert.Equal(requests, string.Join(" ", new[] { 6, 7, 8, 9 }.Select(m => plan.DecisionFor("Rhino" + m + "Package", PackageRequest.None))));
        Assert.Equal(additions, string.Join(",", plan.NewHostMajors));
    }

    [Theory]
    [InlineData("Install", "6A 7A 8A", "8", "DetectionFailed")]
    [InlineData("Install", "6A 7A 8A 9U", "8", "DetectionFailed")]
    [InlineData("Install", "6A 6A 8A 9A", "8", "DetectionFailed")]
    [InlineData("Install", "6A 7A 8A 9A", null, "InvalidSelection")]
    [InlineData("Install", "6A 7A 8A 9A", "", "InvalidSelection")]
    [InlineData("Modify", "6A 7A 8A 9A", "8,8", "InvalidSelection")]
    [InlineData("Modify", "6A 7A 8A 9A", "5", "InvalidSelection")]
    [InlineData("Repair", "6A 7P 8A 9A", "7", "InvalidSelection")]
    [InlineData("Install", "6A 7P 8A 9A", "8", "MaintenanceRequired")]
    [InlineData("Install", "6A 7A 8A 9A", "9", "HostUnavailable")]
    [InlineData("Modify", "6A 7A 8A 9A", "7", "HostUnavailable")]
    public void CreatePlan_RejectsTheFirstBrokenRule(string action, string packages, string? majors, string code)
    {
        // The eligible hosts are 7,7,8 here and the licence is accepted. A missing 9, an Unknown 9
        // or a doubled 6 in the snapshot fail detection. With 7 listed twice, Modify choosing 7 is
        // still expected to fail with HostUnavailable.
        var error = Assert.Throws<InstallerFailure>(() => Plan(action, packages, majors, true, "7,7,8"));
        Assert.Equal(code, error.Code.ToString());
    }

    [Theory]
    [InlineData("Install", "6A 7A 8A 9A", "8")]
    [InlineData("Modify", "6A 7P 8A 9A", "7,8")]
    public void CreatePlan_RequiresTheLicenceWhenSomethingIsAdded(string action, string packages, string majors)
    {
        // Only host 8 is eligible and the licence is not accepted. Both rows add 8, one on a clean
        // machine and one beside an installed 7.
        Assert.Equal(InstallerDiagnostic.LicenseRequired, Assert.Throws<InstallerFailure>(() => Plan(action, packages, majors, false, "8")).Code);
    }

    [Fact]
    public void CreatePlan_RejectsAnUndefinedAction()
    {
        // Enum.Parse turns the numeric string "99" into an InstallerAction without checking that
        // the value is defined.
        Assert.Equal(InstallerDiagnostic.InvalidAction, Assert.Throws<InstallerFailure>(() => Plan("99", "6A 7A 8A 9A", "8", true, "8")).Code);
    }
}
