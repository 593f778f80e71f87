using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Plugin.Tests;

/// <summary>
/// Reverse sync as the page drives it through the panel's web view: after the export is delivered,
/// the page binds to it, stages a batch of edits and applies it to the Rhino objects.
/// </summary>
public sealed partial class ImportTests
{
    private string _session = "session-1", _bindingId = "", _hostStamp = "";
    private readonly Dictionary<string, string> _lanes = [];

    /// <summary>
    /// The analytic wall made 5 m long, and the window moved 0.5 m back along its host wall with the wall's cut, in one batch;
    /// the window's parts keep their bounds in its placement (the opening's left edge at the sill, 2.4, 0.1, 0.9).
    /// </summary>
    [Fact]
    public void ABoundEditIsAppliedToTheRhinoObjectsAndUndone()
    {
        Open(model: WallWithWindow);
        var ifc = File.ReadAllText(ImportAndDeliver(out _, out _));
        Bind();
        var wall = _document.Objects.First(obj => obj.Attributes.Name == "Wall");
        var window = FillMove(ifc, "window", "window", new(2.4, 0.1, 0.9), new(1.9, 0.1, 0.9), 1.2, 1.2, 0.5,
            $"\"frame\":{Look},\"glazing\":{Look},\"typeFrame\":{Look},\"typeGlazing\":{Look}", ["Window frame", "Window pane"]);

        var result = Apply("r1", Batch("r1", [WallEdit(5), .. window]));

        Assert.Equal("applied", result.GetProperty("status").GetString());
        Assert.Equal([Wall, Lane("architectural-window"), Lane("architectural-window-wall")], result.GetProperty("appliedGlobalIds").EnumerateArray().Select(id => id.GetString()));
        Assert.Equal((5, 1.9), (Math.Round(Length(wall.Id), 6), MinX("Window frame")));
        Assert.Equal("Opened in the BrasaVan panel.", Status);
        Assert.True(_document.Undo());
        Assert.Equal((4, 2.4), (Math.Round(Length(wall.Id), 6), MinX("Window frame")));
    }

    /// <summary>
    /// A door moved 0.5 m along its wall with the wall's cut, its type checked from what the page sends, then undone;
    /// the wall's window stays, its cut listed beside the door's.
    /// </summary>
    [Fact]
    public void ADoorMoveIsAppliedAndUndone()
    {
        Open(model: () =>
        {
            FilledWall([(0.3, -0.01, 0.9, 2.1, 0), (2.4, 0.9, 1.2, 2.1, 0)], ["Door 1|-1.25|0|0.9|2.1|0|", "Window 1|1|0.9|1.2|1.2|0|"], "OptIfcConfigureDoor",
                "Set|Door frame||||Wall A|Door 1||Door leaf|||", ("Door frame", "0.3,0.05,0,1.2,0.15,2.1"), ("Door leaf", "0.35,0.08,0,1.15,0.12,2.05"));
            SetFill("OptIfcConfigureWindow", "Set|Window frame||||Wall A|Window 1||Window pane|",
                ("Window frame", "2.4,0.05,0.9,3.6,0.15,2.1"), ("Window pane", "2.45,0.09,0.95,3.55,0.11,2.05"));
        });
        var ifc = File.ReadAllText(ImportAndDeliver(out _, out _));
        Bind();
        var operation = (int)JsonSerializer.Deserialize<ArchitecturalDoor[]>(_document.Strings.GetValue("BrasaVan.Doors.v1")!)![0].Operation;
        var roles = string.Join(",", new[] { "Frame", "Leaf" }.Select(role => $$"""{"role":"{{role}}","appearance":{{Look}},"typeAppearance":{{Look}}}"""));

        var result = Apply("r1", Batch("r1", FillMove(ifc, "door", "fill", new(0.3, 0.1, 0), new(0.8, 0.1, 0), 0.9, 2.1, -0.75,
            $"\"roles\":[{roles}],\"operation\":{operation}", ["Door frame", "Door leaf"], (Cut(ifc, "Window 1", 1.2, 1.2, 0.9), 1))));

        Assert.Equal("applied", result.GetProperty("status").GetString());
        Assert.Equal(0.8, MinX("Door frame"));
        Assert.True(_document.Undo());
        Assert.Equal(0.3, MinX("Door frame"));
    }

    private const string Look = """{"colorHex":"#000000","transparency":0,"materialName":"","materialClass":null}""";

    private string Lane(string lane) => _lanes.Single(row => row.Value == lane).Key;

    /// <summary>The GlobalId of the file's first entity of that kind.</summary>
    private static string Id(string ifc, string entity) => Regex.Match(ifc, entity + @"\('([^']{22})'").Groups[1].Value;

    /// <summary>The wall's cut named so, as the page lists it among the wall's openings.</summary>
    private static string Cut(string ifc, string opening, double width, double height, double sill) =>
        $$""" "globalId":"{{Regex.Match(ifc, @"IFCOPENINGELEMENT\('([^']{22})',[^,]*,'" + opening + "'").Groups[1].Value}}","widthM":{{width}},"heightM":{{height}},"sillM":{{sill}}""";

    /// <summary>
    /// A window or door moved from one placement origin (the opening's left edge at the sill) to another, and its host wall's cut
    /// with it, as the page stages them: the parts keep their bounds in the placement, the wall its other values and the
    /// cuts of its other fills, kept where they are.
    /// </summary>
    private string[] FillMove(string ifc, string kind, string cuts, Point3d from, Point3d to, double width, double height, double centre, string fields,
        string[] names, params (string Cut, double Centre)[] kept)
    {
        static string Point(Point3d p, Point3d o = default) => $"[{p.X - o.X},{p.Y - o.Y},{p.Z - o.Z}]";
        var parts = string.Join(",", names.Select(name => _document.Objects.First(obj => obj.Attributes.Name == name)).Select(part =>
            part.Geometry.GetBoundingBox(true) is var box ? $$"""{"id":"{{part.Id:D}}","min":{{Point(box.Min, from)}},"max":{{Point(box.Max, from)}}}""" : ""));
        (string Cut, double Centre)[] all = [(Cut(ifc, kind == "door" ? "Door 1" : "Window 1", width, height, from.Z), centre), .. kept];
        var openings = string.Join(",", all.Select(cut => $"{{{cut.Cut}}}"));
        var fills = string.Join(",", all.Select(cut => $"{{{cut.Cut},\"centerM\":{cut.Centre}}}"));
        var host = Lane($"architectural-{cuts}-wall");
        return [
            $$"""{"globalId":"{{Lane("architectural-" + kind)}}","lane":"architectural-{{kind}}","impact":{"geometry":true,"appearance":false},"geometry":{"kind":"architectural-{{kind}}-v1","origin":{{Point(to)}},"hostGlobalId":"{{host}}","storeyGlobalId":"{{Id(ifc, "IFCBUILDINGSTOREY")}}","widthM":{{width}},"heightM":{{height}},"parts":[{{parts}}],{{fields}}},"semantic":null,"appearance":null}""",
            $$"""{"globalId":"{{host}}","lane":"architectural-{{cuts}}-wall","impact":{"geometry":true,"appearance":false},"geometry":{"kind":"architectural-{{cuts}}-wall-v1","origin":[2,0.1,0],"lengthM":4,"heightM":3,"layers":[{"materialName":"Concrete","thicknessM":0.2}],"openings":[{{openings}}],"{{cuts}}Cuts":[{{fills}}]},"semantic":null,"appearance":null}"""];
    }

    /// <summary>The analytic wall, and a wall of the same size with a 1.2 m square window cut 0.9 m above its base, filled by a frame and a pane.</summary>
    private void WallWithWindow()
    {
        AnalyticWall();
        FilledWall([(2.4, 0.9, 1.2, 2.1, 0)], ["Window 1|1|0.9|1.2|1.2|0|"], "OptIfcConfigureWindow", "Set|Window frame||||Wall A|Window 1||Window pane|",
            ("Window frame", "2.4,0.05,0.9,3.6,0.15,2.1"), ("Window pane", "2.45,0.09,0.95,3.55,0.11,2.05"));
    }

    /// <summary>Wall A with its cuts configured as openings, and the boxes that fill the first set in it by the command.</summary>
    private void FilledWall((double, double, double, double, double)[] cuts, string[] openings, string command, string answers, params (string Name, string Box)[] parts)
    {
        _document.Objects.Add(CommandHost.Wall(cuts), new ObjectAttributes { Name = "Wall A" });
        Run("OptIfcConfigureEdit", string.Join("|", CommandHost.WallAnswers(openings)));
        SetFill(command, answers, parts);
    }

    /// <summary>The boxes of a fill added, and set in their opening by the command.</summary>
    private void SetFill(string command, string answers, params (string Name, string Box)[] parts)
    {
        foreach (var part in parts) _document.Objects.Add(CommandHost.Box(part.Box), new ObjectAttributes { Name = part.Name });
        Run(command, answers);
    }

    /// <summary>
    /// Refused, the object left as it was: a batch whose bytes do not match its digest, one against the
    /// binding that an applied batch has since moved on, and one whose object the user edited after it
    /// was staged (the export is then no longer current).
    /// </summary>
    [Theory]
    [InlineData("digest", 4, "RHINO_INVALID_STAGE")]
    [InlineData("stale", 5, "RHINO_INVALID_STAGE")]
    [InlineData("foreign", 4, "RHINO_NOT_BOUND")]
    public void AnEditThatNoLongerMatchesIsRefused(string fault, double length, string code)
    {
        Open(model: AnalyticWall);
        ImportAndDeliver(out _, out _);
        Bind();
        var wall = _document.Objects.First(obj => obj.Attributes.Name == "Wall").Id;
        if (fault == "stale") Apply("r0", Batch("r0", WallEdit(5)));

        var result = Apply("r1", Batch("r1", WallEdit(6)), fault == "digest" ? new string('0', 64) : null,
            () => { if (fault == "foreign") _document.Objects.Transform(wall, Transform.Translation(new Vector3d(0, 1, 0)), true); });

        Assert.Equal(code, result.GetProperty("code").GetString());
        Assert.Equal(length, Length(wall), 6);
    }

    /// <summary>A stair moved 1 m along X, its flight and its landing together, then undone.</summary>
    [Fact]
    public void AStairEditIsAppliedAndUndone()
    {
        Open(model: Stair);
        var path = ImportAndDeliver(out _, out _);
        Bind();
        var ifc = File.ReadAllText(path);
        var origin = JsonSerializer.Deserialize<ArchitecturalStair[]>(_document.Strings.GetValue("BrasaVan.Stairs.v1")!)![0].Frame.OriginMetres;
        string Edit(string id, string run) =>
            $$"""{"globalId":"{{id}}","lane":"architectural-stair-part","impact":{"geometry":true,"appearance":false},"geometry":{"kind":"architectural-stair-part-v1","assemblyGlobalId":"{{Id(ifc, "IFCSTAIR")}}","storeyGlobalId":"{{Id(ifc, "IFCBUILDINGSTOREY")}}","origin":[{{origin.X + 1}},{{origin.Y}},{{origin.Z}}],"scale":[1,1,1],"shift":[0,0,0],{{run}},"appearance":{{Look}},"typeAppearance":{{Look}}},"semantic":null,"appearance":null}""";
        var flight = Id(ifc, "IFCSTAIRFLIGHT");
        var landing = _lanes.Keys.Single(id => id != flight);

        var result = Apply("r1", Batch("r1", Edit(flight, "\"risers\":5,\"treads\":4,\"riserM\":0.2,\"treadM\":0.3"),
            Edit(landing, "\"risers\":null,\"treads\":null,\"riserM\":null,\"treadM\":null")));

        Assert.Equal("applied", result.GetProperty("status").GetString());
        Assert.Equal([1.0, 1.0], new[] { "Flight", "Landing" }.Select(name => MinX(name)));
        Assert.True(_document.Undo());
        Assert.Equal([0.0, 0.0], new[] { "Flight", "Landing" }.Select(name => MinX(name)));
    }

    private double MinX(string name) => Math.Round(_document.Objects.First(obj => obj.Attributes.Name == name).Geometry.GetBoundingBox(true).Min.X, 6);

    /// <summary>Four 0.2 × 0.3 m steps rising along Y, 1.2 m wide, and a landing, stored as a stair.</summary>
    private void Stair()
    {
        var section = new Plane(Point3d.Origin, new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
        double[] steps = [0, 0, 0, 0.2, 0.3, 0.2, 0.3, 0.4, 0.6, 0.4, 0.6, 0.6, 0.9, 0.6, 0.9, 0.8, 1.2, 0.8, 1.2, 0, 0, 0];
        var outline = new PolylineCurve(Enumerable.Range(0, steps.Length / 2).Select(i => section.PointAt(steps[2 * i], steps[2 * i + 1])));
        _document.Objects.Add(Extrusion.Create(outline, section, 1.2, true)!, new ObjectAttributes { Name = "Flight" });
        _document.Objects.Add(Brep.CreateFromBox(new Box(Plane.WorldXY, new Interval(0, 1.2), new Interval(1.2, 2.4), new Interval(0.8, 1)))!,
            new ObjectAttributes { Name = "Landing" });
        Run("OptIfcConfigureStair", "Main stair|Flight|||Landing||Ground|0|||5");
    }

    /// <summary>A 4 × 0.2 × 3 m box stored as an analytic wall.</summary>
    private void AnalyticWall()
    {
        _document.Objects.Add(Brep.CreateFromBox(new Box(Plane.WorldXY, new Interval(0, 4), new Interval(0, 0.2), new Interval(0, 3)))!,
            new ObjectAttributes { Name = "Wall" });
        Run("OptIfcConfigureEdit", "Wall|Wall|2,0.1,0|Rectangle|4|0.2|3|Ground|0|");
    }

    /// <summary>Runs the command, each prompt taking the next of the answers ("" is Enter).</summary>
    private void Run(string command, string answers)
    {
        var lines = new Queue<string>(answers.Split('|'));
        RhinoApp.CommandLine = () => lines.Count > 0 ? lines.Dequeue() : null;
        Assert.Equal(Result.Success, Command.Find(command)!.Run(_document));
    }

    private double Length(Guid id) => _document.Objects.FindId(id)!.Geometry.GetBoundingBox(true) is var box ? box.Max.X - box.Min.X : 0;

    private string Wall => _lanes.Single(lane => lane.Value == "prismatic").Key;

    /// <summary>The page asks to bind with every capability, and takes the bound sources chunk by chunk.</summary>
    private void Bind()
    {
        var begin = Posted("source-begin");
        var source = new Dictionary<string, object?>
        {
            ["exportId"] = begin.GetProperty("exportId").GetString(), ["sourceDigest"] = begin.GetProperty("sourceDigest").GetString(),
            ["sourceGeneration"] = 1, ["sessionId"] = _session
        };
        foreach (var kind in new[] { "wall", "wall-opening", "window", "door", "floor", "ceiling", "roof", "ramp", "stair" })
            Page(kind + "-capability", new(source));
        Page("bind-request", new(source));
        var bind = Posted("bind-begin");
        _bindingId = bind.GetProperty("bindingId").GetString()!;
        _hostStamp = bind.GetProperty("hostStamp").GetString()!;
        for (int index = 0; index < bind.GetProperty("chunkCount").GetInt32(); index++)
        {
            foreach (var row in Posted("bind-chunk", index).GetProperty("sources").EnumerateArray())
                _lanes[row.GetProperty("GlobalId").GetString()!] = row.GetProperty("Lane").GetString()!;
            Page("bind-ack", new() { ["bindingId"] = _bindingId, ["index"] = index });
        }
        Posted("bind-end");
        Page("bind-accepted", new() { ["bindingId"] = _bindingId, ["sessionId"] = _session });
    }

    private string Batch(string request, params string[] occurrences) =>
        $$"""{"version":1,"requestId":"{{request}}","bindingId":"{{_bindingId}}","hostStamp":"{{_hostStamp}}","throughRevision":1,"occurrences":[{{string.Join(",", occurrences)}}]}""";

    private string WallEdit(double length) =>
        $$"""{"globalId":"{{Wall}}","lane":"prismatic","impact":{"geometry":true,"appearance":false},"geometry":{"kind":"prismatic-v1","category":"IfcWall","profile":{"kind":"rectangle","widthM":{{length}},"depthM":0.2},"origin":[2,0.1,0],"axes":[[1,0,0],[0,1,0],[0,0,1]],"sweepM":3},"semantic":null,"appearance":null}""";

    /// <summary>The batch staged in one chunk (under the given digest), then applied: the result, or the refusal of a stage.</summary>
    private JsonElement Apply(string request, string batch, string? digest = null, Action? staged = null)
    {
        var bytes = Encoding.UTF8.GetBytes(batch);
        using var sha = SHA256.Create();
        digest ??= string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        var head = new Dictionary<string, object?> { ["requestId"] = request, ["payloadDigest"] = digest };
        Page("reverse-begin", new(head) { ["byteLength"] = bytes.Length, ["chunkCount"] = 1 });
        Page("reverse-chunk", new(head) { ["index"] = 0, ["data"] = Convert.ToBase64String(bytes) });
        Page("reverse-end", new(head));
        staged?.Invoke();
        Page("reverse-apply", new(head));
        var reply = Reply(request);
        return reply.GetProperty("kind").GetString() == "reverse-result" ? reply.GetProperty("result") : reply;
    }

    /// <summary>The last reply to the last of the request's messages.</summary>
    private JsonElement Reply(string request) =>
        Posted(message => message.GetProperty("kind").GetString() is "reverse-result" or "reverse-rejected" &&
            (message.TryGetProperty("requestId", out var id) ? id : message.GetProperty("result").GetProperty("requestId")).GetString() == request,
            "the reply to " + request);
}
