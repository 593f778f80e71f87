// Example host: does Rhino's part for the plug-in (a stand-in for the Rhino program), on the RhinoCommon stand-in.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost;

/// <summary>
/// Opens a model file, loads the plug-in, shows the main window with the panel area and runs the
/// command lines read from standard input. Prompts take the next lines.
/// </summary>
internal static class Program
{
    private static readonly BlockingCollection<string> Lines = new();
    private static bool s_inputEnded;

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: RhinoHost MODEL.json PLUGIN.rhp");
            return 2;
        }
        var model = new ModelFile(args[0]);
        var document = RhinoDoc.Open(model.Read);
        PlugIn.Load(args[1]);

        Application.EnableVisualStyles();
        var objects = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        objects.Items.AddRange(document.Objects.Select(obj => $"{obj.Attributes.Name}  ({obj.ObjectType}, layer {document.Layers[obj.Attributes.LayerIndex].Name})").ToArray());
        Panels.Area.Dock = DockStyle.Right;
        Panels.Area.Width = 520;
        var window = new Form { Text = $"Rhino host - {Path.GetFileName(args[0])}", ClientSize = new Size(900, 640) };
        window.Controls.Add(objects);
        window.Controls.Add(Panels.Area);
        RhinoApp.MainWindow = window;
        RhinoApp.CommandLine = ReadLine;
        window.Shown += (_, _) => window.BeginInvoke(new Action(() => RunCommandLine(window, document, model)));

        var reader = new Thread(() =>
        {
            for (string? line; (line = Console.ReadLine()) is not null;) Lines.Add(line);
            Lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        Application.Run(window);
        PlugIn.ShutdownAll();
        return 0;
    }

    /// <summary>The next input line, keeping the window alive while it waits; null once input has ended.</summary>
    private static string? ReadLine()
    {
        while (!s_inputEnded)
        {
            if (Lines.TryTake(out string? line, 20)) return line;
            if (Lines.IsCompleted) s_inputEnded = true;
            Application.DoEvents();
        }
        return null;
    }

    private static void RunCommandLine(Form window, RhinoDoc document, ModelFile model)
    {
        Console.WriteLine("Command:");
        for (string? line; !window.IsDisposed && (line = ReadLine()?.Trim()) is not null; Console.WriteLine("Command:"))
        {
            string[] parts = line.Split([' '], 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            switch (parts[0].ToLowerInvariant())
            {
                case "":
                    break;
                case "exit":
                    window.Close();
                    return;
                case "save":
                    model.Write(document, argument);
                    RhinoApp.WriteLine($"Saved {argument}");
                    break;
                case "move":
                    // Rhino's Move: "move NAME DX DY DZ" moves the named object.
                    string[] words = argument.Split(' ');
                    var offset = words.Skip(words.Length - 3).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray();
                    var moved = document.Objects.FirstOrDefault(obj => obj.Attributes.Name == string.Join(" ", words.Take(words.Length - 3)));
                    RhinoApp.WriteLine(moved is not null && document.Objects.Transform(moved.Id, Transform.Translation(new Vector3d(offset[0], offset[1], offset[2])), true) != Guid.Empty
                        ? $"Moved {moved.Attributes.Name}" : $"Nothing moved: {argument}");
                    break;
                case "undo":
                    // Rhino's Undo: reverts the last undo record, such as a reverse write of the page's edits, and ends the
                    // record the undo opened as the command ends, so that later writes can open theirs.
                    RhinoApp.WriteLine(document.Undo() && document.EndUndoRecord(document.CurrentUndoRecordSerialNumber) ? "Undone" : "Nothing to undo");
                    break;
                case "page":
                    // The page posts a message (JSON) to the plug-in in each web view.
                    foreach (var browser in Browsers()) browser.ReceiveFromPage(argument);
                    break;
                case "popup":
                    foreach (var browser in PlatformBrowsers()) browser.RequestNewWindow(argument, true);
                    break;
                case "navigate":
                    foreach (var browser in PlatformBrowsers()) browser.Navigate(argument);
                    break;
                case "close":
                    // Each page asks to close its window (window.close()).
                    foreach (var browser in Browsers()) browser.RequestClose();
                    break;
                case "crash":
                    foreach (var browser in PlatformBrowsers()) browser.FailProcess();
                    break;
                default:
                    var command = Command.Find(parts[0]);
                    if (command is null) RhinoApp.WriteLine($"Unknown command: {parts[0]}");
                    else RhinoApp.WriteLine($"{command.EnglishName}: {command.Run(document)}");
                    break;
            }
        }
    }

    /// <summary>The browsers of every open window: the main one, the expanded view, pop-ups.</summary>
    private static IEnumerable<CoreWebView2> Browsers() =>
        Application.OpenForms.Cast<Form>().SelectMany(WebViews).Select(view => view.CoreWebView2).OfType<CoreWebView2>().ToArray();

    /// <summary>The platform's browser: the one that takes page messages (a sign-in pop-up does not).</summary>
    private static IEnumerable<CoreWebView2> PlatformBrowsers() => Browsers().Where(browser => browser.Settings.IsWebMessageEnabled);

    private static IEnumerable<WebView2> WebViews(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => child is WebView2 view ? [view] : WebViews(child)).ToArray();
}
