// Example host: does Rhino's part for the plug-in (a stand-in for the Rhino program), on the RhinoCommon stand-in.
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoHost;

/// <summary>
/// The host's model file (JSON): units, tolerance, layers, materials, document strings and objects
/// (boxes, less cut boxes, extrusions of a closed profile, meshes), each with a name, layer, material and user strings.
/// </summary>
internal sealed class ModelFile(string path)
{
    /// <summary>
    /// The file is parsed once at construction, and Read and Write share this tree, so Write keeps
    /// top-level keys it never touches (units, tolerance, layers, materials) as they were read.
    /// </summary>
    private readonly JsonObject _root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
    /// <summary>
    /// Maps each object's document id to its JSON node; Write saves only objects found here, so
    /// objects added to the document after Read are not written.
    /// </summary>
    private readonly Dictionary<Guid, JsonNode> _objects = [];

    internal void Read(RhinoDoc document)
    {
        document.Name = Path.GetFileNameWithoutExtension(path);
        // A missing "units" key falls back to Meters; a name that is not a UnitSystem member makes
        // Enum.Parse throw.
        document.ModelUnitSystem = Enum.Parse<UnitSystem>((string?)_root["units"] ?? "Meters");
        // The tolerance is set before any objects are built because Geometry passes it to the
        // boolean difference.
        document.ModelAbsoluteTolerance = (double?)_root["tolerance"] ?? 0.001;
        // Materials go in before layers and objects because MaterialIndex finds a material by
        // searching the document's materials by name.
        foreach (var node in Items("materials"))
            document.Materials.Add(new Material { Name = (string?)node["name"], DiffuseColor = ColorOf(node), Transparency = (double?)node["transparency"] ?? 0 });
        // An unnamed layer is added ahead of the file's layers; LayerIndex gives index 0 to
        // objects without a "layer" key.
        document.Layers.Add(new Layer());
        foreach (var node in Items("layers"))
            document.Layers.Add(new Layer { Name = (string)node["name"]!, Color = ColorOf(node), RenderMaterialIndex = MaterialIndex(document, node) });
        foreach (var pair in _root["strings"]?.AsObject() ?? [])
            document.Strings.SetString(pair.Key, (string)pair.Value!);
        foreach (var node in Items("objects"))
        {
            var attributes = new ObjectAttributes { Name = (string?)node["name"], LayerIndex = LayerIndex(document, (string?)node["layer"]) };
            // MaterialIndex returns -1 both when there is no "material" key and when no material
            // has that name, so an unknown material name is ignored rather than rejected, unlike
            // an unknown layer.
            if (MaterialIndex(document, node) is var material and >= 0)
            {
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attributes.MaterialIndex = material;
            }
            foreach (var pair in node["userStrings"]?.AsObject() ?? [])
                attributes.SetUserString(pair.Key, (string?)pair.Value);
            // The id that Objects.Add returns keys the node, which is how Write finds its way back
            // to the JSON.
            _objects[document.Objects.Add(Geometry(node, document.ModelAbsoluteTolerance), attributes)] = node;
        }
    }

    /// <summary>
    /// Writes the document back: its strings and each object's name, layer, material and user
    /// strings; geometry as it was read, with the bounding box it has now.
    /// </summary>
    internal void Write(RhinoDoc document, string target)
    {
        // The whole "strings" object is replaced, so strings removed from the document disappear
        // from the output.
        _root["strings"] = new JsonObject(document.Strings.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value)));
        var objects = new JsonArray();
        foreach (var obj in document.Objects.Where(obj => _objects.ContainsKey(obj.Id)))
        {
            var node = _objects[obj.Id];
            var attributes = obj.Attributes;
            node["name"] = attributes.Name;
            node["layer"] = document.Layers[attributes.LayerIndex].Name;
            // Written as null unless the object takes its material from itself with a valid index.
            node["material"] = attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject && attributes.MaterialIndex >= 0 ? document.Materials[attributes.MaterialIndex].Name : null;
            var strings = attributes.GetUserStrings();
            node["userStrings"] = new JsonObject(strings.AllKeys.Select(key => new KeyValuePair<string, JsonNode?>(key!, strings[key!])));
            var bounds = obj.Geometry.GetBoundingBox(true);
            node["boundingBox"] = new JsonObject { ["min"] = new JsonArray(bounds.Min.X, bounds.Min.Y, bounds.Min.Z), ["max"] = new JsonArray(bounds.Max.X, bounds.Max.Y, bounds.Max.Z) };
            // A JsonNode can have only one parent, so it is detached from the old array before
            // being added to the new one.
            node.Parent?.AsArray().Remove(node);
            objects.Add(node);
        }
        // Objects deleted from the document are dropped, since only surviving objects were added
        // to the new array.
        _root["objects"] = objects;
        File.WriteAllText(target, _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private IEnumerable<JsonNode> Items(string name) => _root[name]?.AsArray().Select(node => node!) ?? [];

    private static GeometryBase Geometry(JsonNode node, double tolerance)
    {
        if (node["box"] is { } box)
        {
            // A box less the boxes under "cuts", as Rhino's BooleanDifference makes it (a wall with openings).
            var cuts = node["cuts"]?.AsArray().Select(cut => BoxOf(cut!)).ToList();
            // Without "cuts" the plain box is returned; a null difference throws
            // InvalidDataException, and Single throws when the difference does not come out as
            // exactly one piece.
            return cuts is null ? BoxOf(box) : Brep.CreateBooleanDifference([BoxOf(box)], cuts, tolerance)?.Single()
                ?? throw new InvalidDataException($"The cuts of '{node["name"]}' do not each run through a face of its box.");
        }
        if (node["extrusion"] is { } extrusion)
        {
            // The profile's 2-D points lie in the XY plane at the origin (world axes unless xAxis and yAxis
            // are given); the prism rises along the plane's Z.
            Vector3d Axis(string name, Vector3d world) => extrusion[name] is { } axis ? PointOf(axis) - Point3d.Origin : world;
            var plane = new Plane(PointOf(extrusion["origin"]!), Axis("xAxis", new Vector3d(1, 0, 0)), Axis("yAxis", new Vector3d(0, 1, 0)));
            var points = extrusion["profile"]!.AsArray().Select(p => plane.PointAt((double)p![0]!, (double)p[1]!)).ToList();
            // Repeating the first point closes the polyline: a four-corner profile becomes five
            // points.
            points.Add(points[0]);
            return Extrusion.Create(new PolylineCurve(points), plane, (double)extrusion["height"]!, true)
                ?? throw new InvalidDataException($"The profile of '{node["name"]}' is not a closed planar curve.");
        }
        var mesh = new Mesh();
        foreach (var vertex in node["mesh"]!["vertices"]!.AsArray()) mesh.Vertices.Add(PointOf(vertex!));
        foreach (var face in node["mesh"]!["faces"]!.AsArray().Select(face => face!.AsArray().Select(i => (int)i!).ToArray()))
            _ = face.Length == 4 ? mesh.Faces.AddFace(face[0], face[1], face[2], face[3]) : mesh.Faces.AddFace(face[0], face[1], face[2]);
        return mesh;
    }

    private static Brep BoxOf(JsonNode box)
    {
        Point3d min = PointOf(box["min"]!), max = PointOf(box["max"]!);
        // Boxes are axis-aligned on the world XY plane, built from the "min" and "max" corners.
        return Brep.CreateFromBox(new Box(Plane.WorldXY, new Interval(min.X, max.X), new Interval(min.Y, max.Y), new Interval(min.Z, max.Z)))!;
    }

    private static Point3d PointOf(JsonNode node) => new((double)node[0]!, (double)node[1]!, (double)node[2]!);

    /// <summary>
    /// The color is an HTML color string such as "#FF0000"; without one the color is black.
    /// </summary>
    private static Color ColorOf(JsonNode node) => node["color"] is { } color ? ColorTranslator.FromHtml((string)color!) : Color.Black;

    private static int MaterialIndex(RhinoDoc document, JsonNode node) =>
        node["material"] is { } name ? document.Materials.ToList().FindIndex(material => material.Name == (string?)name) : -1;

    private static int LayerIndex(RhinoDoc document, string? name) =>
        name is null ? 0 : document.Layers.ToList().FindIndex(layer => layer.Name == name) is var index and >= 0
            ? index : throw new InvalidDataException($"No layer named '{name}'.");
}
