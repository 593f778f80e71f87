using BrasaVan.Integration.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoIfcViewer;

/// <summary>
/// Captures a document for export: every Brep, extrusion and mesh meshed in metres with its
/// appearance and editable source, the document's window, door, stair, ramp and roof assemblies
/// and levels. Objects of any other kind are listed as exclusions.
/// </summary>
internal sealed class RhinoMeshReader
{
    /// <summary>
    /// Runs on the UI thread in batches; isCurrent false or cancellation ends it with
    /// OperationCanceledException. A source that fails its checks throws with the object's name.
    /// </summary>
    internal async Task<ModelSnapshot> ReadAsync(RhinoDoc document, ICaptureScheduler scheduler, Func<bool> isCurrent, CancellationToken token)
    {
        double scale = RhinoMath.UnitScale(document.ModelUnitSystem, UnitSystem.Meters);
        var objects = new List<MeshObject>();
        var exclusions = new List<string>();
        var all = new ObjectEnumeratorSettings { NormalObjects = true, HiddenObjects = true, LockedObjects = true };
        await new CaptureBatchRunner(scheduler).RunAsync(document.Objects.GetObjectList(all), obj =>
        {
            string name = obj.Attributes.Name ?? string.Empty;
            if (obj.Geometry is Brep or Extrusion or Mesh)
                ObjectConversion.Run(obj.Id, name, () => objects.Add(ConvertObject(obj, document, scale)));
            else
                exclusions.Add($"'{name}' ({obj.Id}): {obj.ObjectType} objects are not exported.");
        }, isCurrent, token);
        var strings = document.Strings;
        var geometry = new GeometrySnapshot(document.Name is { Length: > 0 } title ? title : "Untitled", objects, exclusions)
        {
            Windows = RhinoWindowSettings.ReadEffective(document, strings.GetValue(RhinoWindowSettings.Key)),
            Doors = RhinoDoorSettings.ReadEffective(document, strings.GetValue(RhinoDoorSettings.Key)),
            Stairs = RhinoStairSettings.ReadEffective(document, strings.GetValue(RhinoStairSettings.Key)),
            RampAssemblies = RhinoRampAssemblySettings.ReadEffective(document, strings.GetValue(RhinoRampAssemblySettings.Key)),
            RoofAssemblies = RhinoRoofAssemblySettings.Read(strings.GetValue(RhinoRoofAssemblySettings.Key)),
            Levels = RhinoArchitecturalStoreys.Read(document).Select(level => level.Level).ToArray()
        };
        return new ModelSnapshot(document.RuntimeSerialNumber, geometry);
    }

    /// <summary>
    /// One object as a welded triangle mesh in metres. A Brep with face colours carries one
    /// appearance per triangle; otherwise the source's appearance covers the whole mesh.
    /// </summary>
    internal static MeshObject ConvertObject(RhinoObject obj, RhinoDoc document, double scaleToMetres)
    {
        var brep = obj.Geometry switch { Extrusion extrusion => extrusion.ToBrep(false), Brep value => value, _ => null };
        var faces = brep is null ? [(Mesh)obj.Geometry] : Mesh.CreateFromBrep(brep, MeshingParameters.Default);
        var perFace = brep?.Faces.HasPerFaceColors == true;
        var vertices = new List<Vertex3>();
        var welded = new Dictionary<(double, double, double), int>();
        var triangles = new List<Triangle>();
        var appearances = new List<SourceAppearance>();
        for (int index = 0; index < faces.Length; index++)
        {
            var mesh = faces[index];
            int Vertex(int i)
            {
                var point = mesh.Vertices.Point3dAt(i);
                if (welded.TryGetValue((point.X, point.Y, point.Z), out int known)) return known;
                vertices.Add(new(ObjectConversion.ScaleToMetres(point.X, scaleToMetres),
                    ObjectConversion.ScaleToMetres(point.Y, scaleToMetres), ObjectConversion.ScaleToMetres(point.Z, scaleToMetres)));
                return welded[(point.X, point.Y, point.Z)] = vertices.Count - 1;
            }
            int count = triangles.Count;
            foreach (var face in mesh.Faces)
            {
                triangles.Add(new(Vertex(face.A), Vertex(face.B), Vertex(face.C)));
                if (face.IsQuad) triangles.Add(new(Vertex(face.A), Vertex(face.C), Vertex(face.D)));
            }
            if (perFace)
            {
                var appearance = RhinoEditableSourceReader.ReadAppearance(obj, document, new ComponentIndex(ComponentIndexType.BrepFace, index));
                appearances.AddRange(Enumerable.Repeat(appearance, triangles.Count - count));
            }
        }
        bool closed = brep?.IsSolid ?? ((Mesh)obj.Geometry).IsClosed;
        return new MeshObject(obj.Id, obj.Attributes.Name ?? string.Empty, vertices, triangles, closed)
        {
            EditableSource = RhinoEditableSourceReader.Read(obj, document),
            TriangleAppearances = appearances
        };
    }
}
