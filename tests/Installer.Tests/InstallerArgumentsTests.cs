/*
 * Checks InstallerArguments.Parse against the accepted AcceptLicense=1 and RhinoVersions keys, and
 * against malformed or duplicated input, which must throw InstallerFailure with InvalidArguments.
 */
using BrasaVan.Rhino.Installer.UI.Services;
using Xunit;

namespace Installer.Tests;

public class InstallerArgumentsTests
{
    /// <summary>
    /// A null or blank line gives no licence and no versions. Tokens may be tab-separated, and the
    /// versions keep their written order, 8 before 6.
    /// </summary>
    [Theory]
    [InlineData(null, false, null)]
    [InlineData("  ", false, null)]
    [InlineData("AcceptLicense=1\tRhinoVersions=8,6", true, "8,6")]
    [InlineData("RhinoVersions=7", false, "7")]
    public void Parse_ReadsTheLicenceAndTheVersionsInOrder(string? line, bool license, string? majors)
    {
        var arguments = InstallerArguments.Parse(line!);
        Assert.Equal(license, arguments.LicenseAccepted);
        Assert.Equal(majors, arguments.Majors is null ? null : string.Join(",", arguments.Majors));
    }

    [Theory]
    [InlineData(" ", 513)]
    [InlineData("AcceptLicense", 1)]
    [InlineData("AcceptLicense=1=1", 1)]
    [InlineData("AcceptLicense=1 ", 2)]
    [InlineData("AcceptLicense=0", 1)]
    [InlineData("acceptlicense=1", 1)]
    [InlineData("Quiet=1", 1)]
    [InlineData("RhinoVersions=", 1)]
    [InlineData("RhinoVersions=5", 1)]
    [InlineData("RhinoVersions=10", 1)]
    [InlineData("RhinoVersions=8,8", 1)]
    [InlineData("RhinoVersions=8,", 1)]
    public void Parse_RejectsAnythingOutsideTheAllowlist(string token, int repeat)
    {
        // Each token is repeated before parsing: 513 spaces, the key twice for "AcceptLicense=1 ",
        // and one copy for every other row.
        var error = Assert.Throws<InstallerFailure>(() => InstallerArguments.Parse(string.Concat(Enumerable.Repeat(token, repeat))));
        Assert.Equal(InstallerDiagnostic.InvalidArguments, error.Code);
    }
}
