/*
 * Registers a Rhino command that turns existing closed solids into a named stair assembly, stored
 * in the document's string table under a single key. It reads the stored registry, asks for a
 * name, then collects flight, stringer and landing bodies in that order and converts them to
 * metre-scaled meshes. The first flight's measured walking faces fix a local frame. The user names
 * base, extra and optional top levels, and each body's extents in that frame become a part. The
 * registry is written back only if the stored string is unchanged since it was first read.
 */
using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

/// <summary>Selects ordinary closed solids author every level-to-level flight. Their envelopes determine the stair; no stair prism is created.</summary>
[System.Runtime.InteropServices.Guid("c4f60730-9a4b-4ff5-9134-5744754014c1")]
public sealed class OptIfcConfigureStairCommand : Command
{
    public override string EnglishName => "OptIfcConfigureStair";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var name = "";
        if (RhinoGet.GetString("Stair assembly name", false, ref name) is not Result.Success)
            return Result.Cancel;
        name = name.Trim();
        // After trimming, the name must be 1 to 117 characters: "  Main " becomes "Main", length
        // 4, and passes.
        if (name.Length is > 117 or 0)
            return Result.Failure;
        try
        {
            var raw = doc.Strings.GetValue("BrasaVan.Stairs.v1");
            var stairs = RhinoStairSettings.Read(raw).ToList();
            // Levels from every stored stair feed knownLevels, so new datums are checked against
            // all existing ones and not just this stair's.
            var known = stairs.Select(stair => RhinoStairSettings.ReadEffectiveMetadata(doc, stair, true)).ToArray();
            var knownLevels = RhinoArchitecturalStoreys.Read(doc, stairLevels: known.SelectMany(stair => stair.Levels));
            // Reusing an existing name edits that stair and keeps its ids. If two stored stairs
            // share the name, SingleOrDefault throws InvalidOperationException, which the handler
            // below reports as failure.
            ArchitecturalStair? previous = known.SingleOrDefault(stair => stair.Name == name);

            var parts = new List<(RhinoObject Object, ArchitecturalStairRole Role)>();
            // The roles are prompted in this fixed order, so every flight precedes any stringer or
            // landing in parts and meshes.
            foreach (var role in new[] { ArchitecturalStairRole.Flight, ArchitecturalStairRole.Stringer, ArchitecturalStairRole.Landing })
            {
                using var select = new GetObject();
                select.SetCommandPrompt(role == ArchitecturalStairRole.Flight
                    ? "Select one or two existing flight bodies"
                    : $"Select existing {role} bodies, or Enter for none");
                select.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;
                select.SubObjectSelect = false;
                // Only flights are mandatory. For stringers and landings, Enter gives
                // Result.Nothing with no objects, and the loop moves on.
                select.AcceptNothing(role != ArchitecturalStairRole.Flight);
                // Flights take one or two bodies; other roles take zero to 128.
                select.GetMultiple(role == ArchitecturalStairRole.Flight ? 1 : 0, role == ArchitecturalStairRole.Flight ? 2 : 128);
                if (select.CommandResult() is not (Result.Success or Result.Nothing))
                    return select.CommandResult();
                foreach (var reference in select.Objects())
                {
                    using var _ = reference;
                    var obj = reference.Object();
                    // Any unresolved object or one failing the ownership check aborts the whole
                    // command.
                    if (obj is null || !RhinoWindowSettings.IsOwned(obj)) return Result.Failure;
                    parts.Add((obj, role));
                }
                // Clears the selection so the next role's prompt starts empty.
                doc.Objects.UnselectAll();
            }
            // Picking the same body under two roles produces duplicate ids and is rejected here.
            if (parts.Count == 0 || parts.Select(part => part.Object.Id).Distinct().Count() != parts.Count)
                throw new InvalidOperationException("Choose distinct, owned stair bodies.");

            // The selection must not already own one of its bodies under another assembly.
            var others = stairs.Where(stair => stair.Id != previous?.Id).SelectMany(stair => stair.Parts.Select(part => part.Id)).ToHashSet();
            if (parts.Any(part => others.Contains(part.Object.Id)))
                throw new InvalidOperationException("Another stair already owns a selected body.");
            // Factor from model units to metres; millimetre models give 0.001.
            var scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            var meshes = parts.Select(part => RhinoMeshReader.ConvertObject(part.Object, doc, scale)).ToArray();
            // Rejects meshes that are open, carry per-triangle appearances, or whose editable
            // source lane is not "Affine".
            if (meshes.Any(mesh => !mesh.IsClosed || mesh.TriangleAppearances.Count != 0 || mesh.EditableSource?.Lane != "Affine"))
                throw new InvalidOperationException("Stairs require uniformly finished, closed general native solids.");

            // Derive one complete comb frame from the first flight. Later bodies carry their own riser counts.
            var first = ArchitecturalStairGeometry.Measure(meshes[0].VerticesMetres, meshes[0].Triangles)
                ?? throw new InvalidOperationException("The selected first flight has no regular rectangular walking faces.");
            var across = first.Transverse;
            var along = first.Longitudinal;
            // Origin is across*Low + along*Near in plan at the flight's base height. With across
            // (1,0), along (0,1), Low 2, Near 5 and Base 0, the origin is (2,5,0).
            var frame = new SourceFrame(
                new(across.X * first.Low + along.X * first.Near, across.Y * first.Low + along.Y * first.Near, first.Base),
                across, along, new(0, 0, 1));
            // Defaults come from the previous stair's base level, otherwise "Base" at the first
            // flight's base. Single throws if that level is missing, which reports as failure.
            var baseName = previous?.Levels.Single(level => level.Id == previous.BaseStoreyId).Level.Name ?? "Base";
            var baseElevation = previous?.Levels.Single(level => level.Id == previous.BaseStoreyId).Level.ElevationMetres ?? first.Base;
            if (RhinoGet.GetString("Base level name", false, ref baseName) is not Result.Success) return Result.Cancel;
            if (RhinoGet.GetNumber("Base level elevation in metres", false, ref baseElevation) is not Result.Success) return Result.Cancel;
            var levels = (previous?.Levels ?? []).ToList();

            // An empty label ends the datum list.
            Guid Add(string label, double elevation)
            {
                // A level with the same name keeps its id. A new one is added to both lists so
                // later calls resolve against it.
                var current = levels.SingleOrDefault(level => level.Level.Name == label);
                if (!RhinoArchitecturalStoreys.TryResolve(knownLevels, new(label, elevation),
                    current?.Id ?? Guid.Empty, out var level))
                    throw new InvalidOperationException("An authored datum has conflicting elevation or identity.");
                if (current is null) { levels.Add(level); knownLevels.Add(level); }
                return level.Id;
            }
            var baseStoreyId = Add(baseName, baseElevation);
            // Caps the level list at 128 entries.
            while (levels.Count < 128)
            {
                var label = "";
                if (RhinoGet.GetString("Additional reference level name, or Enter to finish", true, ref label) is not (Result.Success or Result.Nothing))
                    return Result.Cancel;
                if (string.IsNullOrWhiteSpace(label)) break;
                // The suggested default is 3 m above the base: base 0.0 proposes 3.0.
                var elevation = baseElevation + 3.0;
                if (RhinoGet.GetNumber("Reference elevation in metres", false, ref elevation) is not Result.Success)
                    return Result.Cancel;
                Add(label, elevation);
            }
            // Defaults to the previous stair's top level name, or blank.
            var topName = previous?.TopStoreyId is { } previousTop
                ? levels.Single(level => level.Id == previousTop).Level.Name : "";
            // Cancelling this prompt skips saving and returns Cancel at the end of the block.
            if (RhinoGet.GetString("Top reference level name, or Enter for none", true, ref topName) is Result.Success or Result.Nothing)
            {
                // Blank means no top level; any other name must match a level configured above.
                Guid? topId = string.IsNullOrWhiteSpace(topName)
                    ? null : (levels.SingleOrDefault(level => level.Level.Name == topName)?.Id ?? throw new InvalidOperationException("Choose a configured top reference datum."));
                // Expresses a point in frame coordinates. It subtracts the origin, dots the plan
                // offset with across and along, and keeps height. With origin (2,5,0), across
                // (1,0) and along (0,1), the point (3,7,1) becomes (1,2,1).
                Vertex3 Comb(Vertex3 p)
                {
                    var offset = new Vertex3(p.X - frame.OriginMetres.X, p.Y - frame.OriginMetres.Y, p.Z - frame.OriginMetres.Z);
                    return new(offset.X * across.X + offset.Y * across.Y, offset.X * along.X + offset.Y * along.Y, offset.Z);
                }
                var assignments = new List<ArchitecturalStairPart>();
                // meshes and parts share indices, so parts[index] gives each mesh's role.
                for (var index = 0; index < meshes.Length; index++)
                {
                    var mesh = meshes[index]; var role = parts[index].Role;
                    int? risers = null, treads = null; double? riser = null, tread = null;
                    if (role == ArchitecturalStairRole.Flight)
                    {
                        var measured = ArchitecturalStairGeometry.Measure(mesh.VerticesMetres, mesh.Triangles)
                            ?? throw new InvalidOperationException("A flight has ambiguous walking surfaces.");
                        var n = measured.Treads;
                        // Riser count is limited to the measured tread count or one more: 12
                        // treads allow 12 or 13 risers.
                        if (RhinoGet.GetInteger($"Number of risers for {mesh.Name}", false, ref n, measured.Treads, measured.Treads + 1) is not Result.Success)
                            return Result.Cancel;
                        risers = n; treads = measured.Treads; riser = measured.RiserM; tread = measured.TreadM;
                    }
                    var points = mesh.VerticesMetres.Select(Comb).ToArray();
                    // Axis-aligned extents in frame coordinates form the part's box.
                    var minimum = new Vertex3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                    var maximum = new Vertex3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                    // A body already in this stair keeps its type id, type name and appearance, so
                    // re-running does not mint new types.
                    var previousPart = previous?.Parts.SingleOrDefault(part => part.Id == mesh.SourceId);
                    assignments.Add(new(mesh.SourceId, role, previousPart?.TypeId ?? Guid.NewGuid(),
                        previousPart?.TypeName ?? $"{role} - {name}", minimum, maximum,
                        risers, treads, riser, tread) { TypeAppearance = previousPart?.TypeAppearance ?? mesh.EditableSource!.Appearance });
                }
                // Stair id and type id are also kept when editing.
                var stair = new ArchitecturalStair(previous?.Id ?? Guid.NewGuid(), previous?.TypeId ?? Guid.NewGuid(), name, frame, baseStoreyId)
                { Parts = assignments, Levels = levels, TopStoreyId = topId };
                if (!stair.IsValid())
                    throw new InvalidOperationException("The stair definition is incomplete or exceeds its limits.");
                if (previous is null) stairs.Add(stair);
                else stairs[stairs.FindIndex(item => item.Id == previous.Id)] = stair;
                var serialized = RhinoStairSettings.SerializeRegistry(stairs);
                // Compares against the string read at the start, so edits made while the prompts
                // were open are not overwritten.
                if (doc.Strings.GetValue("BrasaVan.Stairs.v1") != raw)
                    throw new InvalidOperationException("Stair ownership changed during configuration.");
                doc.Strings.SetString("BrasaVan.Stairs.v1", serialized);
                RhinoApp.WriteLine("Stair ownership saved. Import IFC to validate its geometry and connections.");
                return Result.Success;
            }
            return Result.Cancel;
        }
        catch (JsonException) { RhinoApp.WriteLine("The native stair or ramp datum configuration is invalid."); return Result.Failure; }
        catch (InvalidOperationException error) { RhinoApp.WriteLine(error.Message); return Result.Failure; }
    }
}
