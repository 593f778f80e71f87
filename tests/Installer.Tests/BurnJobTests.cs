/*
 * Drives the installer as Burn would. Each test writes a package state file and lets
 * StateFileEngine create the bootstrapper application from BootstrapperFactory's assembly with a
 * quiet command. It then runs the engine and compares the exit code, the states raised through
 * PlanPackageBegin, the engine's messages and the state file left behind. Run is the shared path,
 * and the facts add a running Rhino process or a cancelling Progress handler.
 */
using System.Diagnostics;
using BrasaVan.Rhino.Installer.UI;
using WixToolset.Mba.Core;
using Xunit;

namespace Installer.Tests;

/// <summary>
/// Runs the installer as Burn does, through its factory and the engine stand-in, on the machine
/// state that examples/prepare-rhino-machine.sh leaves (Rhino 7 and 8); needs MONO_IOMAP=all.
/// </summary>
public class BurnJobTests
{
    public BurnJobTests()
    {
        // xUnit builds a new instance of the class for every test, so each run starts with
        // /tmp/rhino-machine as its working directory.
        Environment.CurrentDirectory = "/tmp/rhino-machine";
    }

    private static (int Code, List<string> Log, string Planned, string After) Run(
        LaunchAction action, string commandLine, string before, Action<BootstrapperApplication>? watch = null)
    {
        var file = Path.GetTempFileName();
        // The state file holds one Name=State line per package, and the tests write it
        // space-separated. "Rhino7Package=Present Rhino8Package=Present" becomes two lines, and an
        // empty string an empty file.
        File.WriteAllText(file, before.Replace(' ', '\n'));
        var engine = new StateFileEngine(file, "Rhino6Package", "Rhino7Package", "Rhino8Package", "Rhino9Package");
        var app = engine.Create(typeof(BootstrapperFactory).Assembly, new BootstrapperCommand(action, Display.None, commandLine));
        var planned = new List<PlanPackageBeginEventArgs>();
        app.PlanPackageBegin += (_, e) => planned.Add(e);
        watch?.Invoke(app);
        var code = engine.Run();
        // Lines are joined back with spaces, so After compares directly with the test's before and
        // after strings.
        var after = string.Join(" ", File.ReadAllLines(file));
        File.Delete(file);
        return (code, engine.Messages, string.Join(" ", planned.Select(e => e.State)), after);
    }

    [Theory]
    [InlineData(LaunchAction.Install, "AcceptLicense=1 RhinoVersions=8", "", "Absent Absent Present Absent", "Rhino8Package=Present")]
    [InlineData(LaunchAction.Modify, "AcceptLicense=1 RhinoVersions=7", "Rhino8Package=Present", "Absent Present Absent Absent", "Rhino7Package=Present")]
    [InlineData(LaunchAction.Repair, "", "Rhino7Package=Present", "Absent Repair Absent Absent", "Rhino7Package=Present")]
    [InlineData(LaunchAction.Uninstall, "", "Rhino7Package=Present Rhino8Package=Present", "Absent Absent Absent Absent", "")]
    public void QuietJob_PlansEachPackageAndLeavesItsState(LaunchAction action, string commandLine, string before, string planned, string after)
    {
        var run = Run(action, commandLine, before);
        Assert.Equal((0, planned, after), (run.Code, run.Planned, run.After));
    }

    [Theory]
    [InlineData(LaunchAction.Install, "RhinoVersions=8", "", "LicenseRequired")]
    [InlineData(LaunchAction.Install, "AcceptLicense=1 RhinoVersions=9", "", "HostUnavailable")]
    [InlineData(LaunchAction.Repair, "RhinoVersions=7", "Rhino7Package=Present", "InvalidArguments")]
    public void QuietJob_FailsOnceWithItsOwnCodeAndChangesNothing(LaunchAction action, string commandLine, string before, string code)
    {
        var run = Run(action, commandLine, before);
        // 1603 is the Windows Installer fatal-error code. Joining the log with | and comparing it
        // with one message checks that exactly one RHINO-INSTALL line was logged and that the
        // state file is unchanged.
        Assert.Equal((1603, "RHINO-INSTALL: " + code, before), (run.Code, string.Join("|", run.Log), run.After));
    }

    [Fact]
    public void QuietInstall_RefusesWhileRhinoRuns()
    {
        var rhino = Path.Combine(Path.GetTempPath(), "Rhino");
        // A copy of sleep named Rhino runs under that name for 60 seconds, and finally kills it
        // even when the assertion fails.
        File.Copy("/bin/sleep", rhino, true);
        using var running = Process.Start(rhino, "60");
        try
        {
            var run = Run(LaunchAction.Install, "AcceptLicense=1 RhinoVersions=8", "");
            Assert.Equal((1603, "", true), (run.Code, run.After, run.Log.Contains("RHINO-INSTALL: HostRunning")));
        }
        finally
        {
            running.Kill();
        }
    }

    [Fact]
    public void QuietInstall_CancelledDuringApplyExitsWith1602AndKeepsTheState()
    {
        // The handler asks to cancel on every Progress event. 1602 is the Windows Installer
        // user-cancel code, and the state file stays empty.
        var run = Run(LaunchAction.Install, "AcceptLicense=1 RhinoVersions=8", "", app => app.Progress += (_, e) => e.Cancel = true);
        Assert.Equal((1602, "", true), (run.Code, run.After, run.Log.Contains("RHINO-INSTALL: Cancelled")));
    }
}
