// Example host: plays Burn's part for the installer, with the engine stand-in keeping the package
// states in packages.state in the current directory.
// Usage: BurnHost.exe Install|Modify|Repair|Uninstall None|Passive|Full [Key=Value ...]
using WixToolset.Mba.Core;

var packages = new[] { "Rhino6Package", "Rhino7Package", "Rhino8Package", "Rhino9Package" };
var engine = new StateFileEngine(Path.GetFullPath("packages.state"), packages);
engine.Create(
    typeof(BrasaVan.Rhino.Installer.UI.BootstrapperFactory).Assembly,
    new BootstrapperCommand(
        (LaunchAction)Enum.Parse(typeof(LaunchAction), args[0], true),
        (Display)Enum.Parse(typeof(Display), args[1], true),
        string.Join(" ", args.Skip(2))));
var code = engine.Run();
engine.Messages.ForEach(Console.WriteLine);
Console.WriteLine("exit code: " + code);
Console.WriteLine("packages: " + (File.Exists("packages.state") ? string.Join(", ", File.ReadAllLines("packages.state")) : "none"));
return code;
