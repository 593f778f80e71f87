/*
 * Runs the plug-in's commands headlessly against a fresh RhinoDoc. CommandHost loads the plug-in
 * once, feeds each prompt from a queue of scripted answers, captures console output and builds the
 * box and cut-wall breps the tests configure. ConfigureEditTests runs OptIfcConfigureEdit on
 * members, walls and panels. It checks either the JSON stored in the object's user strings or the
 * refusal text written to output.
 */
using System.Reflection;
using System.Text.Json;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

namespace Plugin.Tests;

/// <summary>A document of the loaded plug-in's host, and its commands run with typed answers.</summary>
public abstract class CommandHost : IDisposable
{
    /// <summary>
    /// Each test instance gets its own document, which Dispose closes.
    /// </summary>
    protected readonly RhinoDoc Document = new();

    protected CommandHost()
    {
        // Loaded once, as Rhino loads a plug-in.
        if (Command.Find("OptIfcConfigureEdit") is null)
            PlugIn.Load(typeof(CommandHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PlugIn").Value!);
        Document.Layers.Add(new Layer());
    }

    public void Dispose() => Document.Close();

    /// <summary>Runs the command as the host does, each prompt taking the next answer ("" is Enter).</summary>
    protected (Result Result, string Output) Run(string command, params string[] answers)
    {
        // A single answer can fill several prompts separated by '|', so "Ground|0" answers two. An
        // empty answer is one empty line.
        var lines = new Queue<string>(answers.SelectMany(answer => answer.Split('|')));
        var output = new StringWriter();
        var console = Console.Out;
        // Once the queue is empty, each further prompt reads null.
        RhinoApp.CommandLine = () => lines.Count > 0 ? lines.Dequeue() : null;
        Console.SetOut(output);
        // The console writer is restored in finally, even if the command throws.
        try { return (Command.Find(command)!.Run(Document), output.ToString()); }
        finally { Console.SetOut(console); }
    }

    protected Guid Add(string name, GeometryBase geometry, ObjectMode mode = ObjectMode.Normal) =>
        Document.Objects.Add(geometry, new ObjectAttributes { Name = name, Mode = mode });

    /// <summary>
    /// Single throws unless exactly one object has the name. The result is null when the key is
    /// absent.
    /// </summary>
    protected string? Stored(string name, string key) =>
        Document.Objects.Single(obj => obj.Attributes.Name == name).Attributes.GetUserString(key);

    internal static Brep Box(string corners, Plane? plane = null)
    {
        // Corners are given as "x0,y0,z0,x1,y1,z1", measured in the plane, which defaults to world
        // XY.
        var c = corners.Split(',').Select(double.Parse).ToArray();
        return Brep.CreateFromBox(new Box(plane ?? Plane.WorldXY, new Interval(c[0], c[3]), new Interval(c[1], c[4]), new Interval(c[2], c[5])))!;
    }

    /// <summary>A 4 × 0.2 × 3 m wall along X, less its openings as a user cuts them: outlines on the wall face run through it.</summary>
    internal static Brep Wall(params (double Left, double Sill, double Width, double Spring, double Rise)[] openings)
    {
        // Each outline is drawn at y -0.1, in front of the wall, and extruded 0.4 to y 0.3 so it
        // passes through the 0.2 m depth. For (0.5, 0.8, 1, 2.0, 0.4), it runs from x 0.5 to 1.5
        // and from z 0.8, with an arc springing at 2.0 and its crown at 2.4.
        var cutters = openings.Select(o =>
        {
            Point3d At(double x, double z) => new(o.Left + x, -0.1, z);
            var outline = new PolyCurve();
            outline.Append(new Line(At(0, o.Sill), At(o.Width, o.Sill)));
            outline.Append(new Line(At(o.Width, o.Sill), At(o.Width, o.Spring)));
            if (o.Rise > 0) outline.Append(new Arc(At(o.Width, o.Spring), At(o.Width / 2, o.Spring + o.Rise), At(0, o.Spring)));
            else outline.Append(new Line(At(o.Width, o.Spring), At(0, o.Spring)));
            outline.Append(new Line(At(0, o.Spring), At(0, o.Sill)));
            return Brep.CreatePlanarBreps(outline, 0.001)![0].Faces[0].CreateExtrusion(new LineCurve(At(0, 0), At(0, 0) + new Vector3d(0, 0.4, 0)), true)!;
        }).ToList();
        // With no openings, the wall is the plain box. Otherwise the boolean difference must leave
        // exactly one brep.
        return cutters.Count == 0 ? Box("0,0,0,4,0.2,3") : Brep.CreateBooleanDifference([Box("0,0,0,4,0.2,3")], cutters, 0.001)!.Single();
    }

    /// <summary>Answers that configure a wall of <see cref="Wall"/> with openings given as "name|centre|sill|width|height|rise|cut".</summary>
    internal static string[] WallAnswers(params string[] openings) =>
        ["Wall A", "ArchitecturalWallWithOpenings", "2,0.1,0", "Rectangle|4|0.2|3", "Ground|0", "1|Concrete|0.2", "", "", openings.Length.ToString(), .. openings, ""];
}

public sealed class ConfigureEditTests : CommandHost
{
    // Section outlines about the origin: an I of 0.2 × 0.3 m with a 10 mm web and 15 mm flanges.
    const string Section = "-0.1,-0.15,0.1,-0.15,0.1,-0.135,0.005,-0.135,0.005,0.135,0.1,0.135,0.1,0.15,-0.1,0.15,-0.1,0.135,-0.005,0.135,-0.005,-0.135,-0.1,-0.135";

    [Theory]
    [InlineData("Wall", "0,0,0,4,0.2,3", "2,0.1,0", "Rectangle|4|0.2|3", true)]
    [InlineData("Column", "0,0,0,0.3,0.3,3", "0.15,0.15,0", "Rectangle|0.3|0.3|3", true)]
    [InlineData("Beam", "0,0,2.7,4,0.2,3", "0,0.1,2.85,0,1,0,0,0,1", "Rectangle|0.2|0.3|4", true)]
    [InlineData("Slab", "0,0,0,4,3,0.2", "2,1.5,0", "Rectangle|4|3|0.2", true)]
    [InlineData("Column", Section, "0,0,0", "I|0.2|0.3|3|0.01|0.015|0", true)]
    [InlineData("Wall", "0,0,0,4,0.3,3", "2,0.1,0", "Rectangle|4|0.2|3", false)]
    [InlineData("Column", Section, "0,0,0", "U|0.2|0.3|3|0.01|0.015|0", false)]
    public void AnalyticMemberIsStoredOnlyOnTheMatchingPrism(string category, string geometry, string plane, string section, bool matches)
    {
        var values = geometry.Split(',').Select(double.Parse).ToArray();
        var points = Enumerable.Range(0, values.Length / 2).Select(i => new Point3d(values[2 * i], values[2 * i + 1], 0)).ToList();
        // Six values make a box. Longer lists are closed 2D points extruded 3 m up.
        Add("Member", values.Length == 6 ? Box(geometry) : Extrusion.Create(new PolylineCurve(points.Append(points[0])), Plane.WorldXY, 3, true)!);

        var (result, output) = Run("OptIfcConfigureEdit", "Member", category, plane, section, "Ground|0", "");

        Assert.Equal(matches ? Result.Success : Result.Failure, result);
        if (matches) Assert.Equal(category, JsonSerializer.Deserialize<AnalyticMember>(Stored("Member", "BrasaVan.Editable.v1")!)!.Category.ToString());
        else Assert.Contains("does not match this analytic prism", output);
    }

    [Theory]
    [InlineData("2|Brick|0.1|Insulation|0.1", null)]
    [InlineData("1|Brick|0.1", "Their total must match the wall depth")]
    public void ArchitecturalWallKeepsItsTypeAndTopLevelThroughItsStoredJson(string layers, string? refusal)
    {
        Add("Wall A", Box("0,0,0,4,0.2,3"));

        var (result, output) = Run("OptIfcConfigureEdit", "Wall A", "ArchitecturalWall", "2,0.1,0", "Rectangle|4|0.2|3", "Ground|0", layers, "Exterior", "Roof|3", "");

        if (refusal is not null)
        {
            Assert.Contains(refusal, output);
            Assert.Null(Stored("Wall A", "BrasaVan.ArchitecturalWall.v1"));
            return;
        }
        Assert.Equal(Result.Success, result);
        var wall = JsonSerializer.Deserialize<ArchitecturalWallConstruction>(Stored("Wall A", "BrasaVan.ArchitecturalWall.v1")!)!;
        Assert.Equal(("Exterior", "Roof", 2), (wall.TypeName, wall.TopLevel!.Name, wall.Layers.Count));
    }

    [Theory]
    [InlineData(true, new[] { "Arch|-1|0.8|1|1.6|0.4|" }, null)]
    [InlineData(false, new[] { "Arch|-1|0.8|1|1.6|0.4|" }, "does not have the configured circular crown")]
    [InlineData(true, new[] { "Arch|-1|0.8|1|1.6|0.4|", "Other|-0.8|0.5|1|1|0|" }, "non-overlapping owned cuts")]
    public void WallWithAnArchedOpeningMatchesItsCutBrep(bool cut, string[] openings, string? refusal)
    {
        // The arch cut has centre 0.5 + 0.5 - 2 = -1. Its height is 2.0 - 0.8 + 0.4 = 1.6, so
        // height includes the crown. The "Other" opening spans x 0.7 to 1.7 and overlaps the
        // arch's 0.5 to 1.5.
        Add("Wall A", cut ? Wall((0.5, 0.8, 1, 2.0, 0.4)) : Wall());

        var (result, output) = Run("OptIfcConfigureEdit", WallAnswers(openings));

        if (refusal is not null)
        {
            Assert.Equal(Result.Failure, result);
            Assert.Contains(refusal, output);
            return;
        }
        Assert.Equal(Result.Success, result);
        var opening = Assert.Single(JsonSerializer.Deserialize<ArchitecturalWallConstruction>(Stored("Wall A", "BrasaVan.ArchitecturalWall.v1")!)!.Openings!);
        Assert.Equal(("Arch", 0.4), (opening.Name, opening.CrownRiseMetres));
    }

    [Theory]
    [InlineData("Floor", "0,0,-0.2,4,3,0", "0,0,0", "0.2", true)]
    [InlineData("Ceiling", "0,0,2.8,4,3,3", "0,0,2.8", "0.2", true)]
    [InlineData("Roof", "0,0,3,4,3,3.25", "0,0,3.25", "0.25", true)]
    [InlineData("RoofSlab", "0,0,3,4,3,3.25", "0,0,3.25", "0.25", true)]
    [InlineData("Roofing", "0,0,3,4,3,3.25", "0,0,3.25", "0.25", true)]
    [InlineData("Ramp", "0,0,-0.2,1.2,4,0", "0,0,0,1,0,0,0,0.96,0.28", "0.2", true)]
    [InlineData("RampFlight", "0,0,-0.2,1.2,4,0", "0,0,0,1,0,0,0,0.96,0.28", "0.2", true)]
    [InlineData("RampLanding", "0,0,-0.2,1.2,1.2,0", "0,0,0", "0.2", true)]
    [InlineData("Floor", "0,0,-0.2,4,3,0", "0,0,0", "0.3", false)]
    [InlineData("RampFlight", "0,0,-0.2,1.2,4,0", "0,0,0", "0.2", false)]
    public void PanelIsStoredUnderItsKeyWithItsRole(string role, string box, string plane, string thickness, bool matches)
    {
        // Sloped ramps lie in the walking plane that rises 0.28 in each 1 along the run.
        Add("Panel", Box(box, plane.Split(',').Length == 9 ? new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 0.96, 0.28)) : null));

        var (result, output) = Run("OptIfcConfigureEdit", "Panel", "Architectural" + role, plane, "Level 1|0", "1|Concrete", thickness, "");

        // Roof roles share one key and Ramp roles another. The role is stored as its enum's
        // integer value.
        string key = "BrasaVan.Architectural" + (role.StartsWith("Roof") ? "Roof" : role.StartsWith("Ramp") ? "Ramp" : role) + ".v1";
        Assert.Equal(matches ? Result.Success : Result.Failure, result);
        if (matches) Assert.Equal((int)Enum.Parse(typeof(ArchitecturalPanelRole), role), JsonDocument.Parse(Stored("Panel", key)!).RootElement.GetProperty("Role").GetInt32());
        else Assert.Contains("needs a planar reference face", output);
    }

    [Theory]
    [InlineData(ObjectMode.Normal, Result.Success)]
    [InlineData(ObjectMode.Locked, Result.Failure)]
    public void GeneralClearsTheStoredMemberOfAnUnlockedObject(ObjectMode mode, Result expected)
    {
        Add("Column", Box("0,0,0,0.3,0.3,3"), mode);
        var obj = Document.Objects.Single();
        var attributes = obj.Attributes.Duplicate();
        // Seeds a member value so the command has something to clear.
        attributes.SetUserString("BrasaVan.Editable.v1", "{}");
        Document.Objects.ModifyAttributes(obj.Id, attributes, true);

        Assert.Equal(expected, Run("OptIfcConfigureEdit", "Column", "General", "").Result);
        // General removes the key from a normal object. On a locked object the command fails and
        // the key remains.
        Assert.Equal(mode == ObjectMode.Locked, Stored("Column", "BrasaVan.Editable.v1") is not null);
    }
}
