/*
 * Checks authored doors against their host walls and mesh parts, and turns each valid door into a
 * binding keyed by door id. Resolve takes the doors in order and finds each one's rectangular
 * through opening in the host wall. It derives a placement frame at the opening's lower-left
 * corner, captures the door's closed affine parts, and checks their fit through ValidateParts. The
 * reserved, usedParts and openingIds sets belong to the caller and are changed here, so the
 * openings, parts and type ids claimed here stay claimed. The first door of each type becomes the
 * reference that later doors of that type must match, and any failure throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

/// <summary>
/// LeafDepthMetres holds the common leaf depth that ValidateParts returns, and later doors of the
/// same type are compared against it.
/// </summary>
internal sealed record ArchitecturalDoorBinding(
    ArchitecturalDoor Definition,
    ArchitecturalHostOpening Opening,
    SourceLevel Level,
    SourceFrame Placement,
    EditableSource Source,
    IReadOnlyList<ArchitecturalFillPart> Parts,
    double LeafDepthMetres)
{
    internal static IReadOnlyDictionary<Guid, ArchitecturalDoorBinding> Resolve(
        IReadOnlyList<ArchitecturalDoor> doors, IReadOnlyDictionary<Guid, MeshObject> objects,
        IReadOnlyDictionary<Guid, ArchitecturalRoofAssembly>? roofOwners,
        HashSet<Guid> reserved, HashSet<Guid> usedParts, HashSet<Guid> openingIds)
    {
        // The count limit is checked before any of the shared sets are changed.
        if (doors.Count > ArchitecturalDoor.MaximumDoors) throw new InvalidOperationException("Too many authored doors.");
        var result = new Dictionary<Guid, ArchitecturalDoorBinding>();
        var types = new Dictionary<Guid, ArchitecturalDoorBinding>();
        foreach (var door in doors)
        {
            // openingIds.Add returns false for a repeated opening, so two doors cannot claim one
            // opening, nor can a door take an opening already in the caller's set.
            if (door is null || !door.IsValid() || !openingIds.Add(door.OpeningId))
                throw new InvalidOperationException("A door needs unique parts and exclusive opening ownership.");
            if (!objects.TryGetValue(door.HostId, out var host) || host.EditableSource?.Member?.BaseLevel is not SourceLevel level
                || host.EditableSource.WallConstruction?.Openings is not { } hostOpenings)
                throw new InvalidOperationException($"Door '{door.Name}' needs an authored wall and opening.");
            var opening = hostOpenings.SingleOrDefault(o => o.Id == door.OpeningId);
            if (opening is null || opening.CrownRiseMetres != 0 || opening.RecessDepthMetres is not null)
                throw new InvalidOperationException($"Door '{door.Name}' needs a rectangular through opening.");
            var wall = host.EditableSource.Member.Placement;
            // An opening centred at 2.0 with width 0.9 gives leftEdge 1.55, so the origin moves
            // 1.55 along the wall's X axis and up by the sill along its Z axis.
            var leftEdge = opening.CenterMetres - opening.WidthMetres / 2d;
            var sill = opening.SillMetres;
            var placement = wall with
            {
                OriginMetres = new Vertex3(
                    wall.OriginMetres.X + wall.XAxis.X * leftEdge + wall.ZAxis.X * sill,
                    wall.OriginMetres.Y + wall.XAxis.Y * leftEdge + wall.ZAxis.Y * sill,
                    wall.OriginMetres.Z + wall.XAxis.Z * leftEdge + wall.ZAxis.Z * sill)
            };

            var parts = new List<ArchitecturalFillPart>();
            foreach (var (id, role) in door.Parts())
            {
                // usedParts.Add runs first, so a part claimed earlier by this door, another door
                // or the caller fails. A null roofOwners skips the roof check.
                if (!usedParts.Add(id) || (roofOwners?.ContainsKey(id) ?? false)
                    || !objects.TryGetValue(id, out var part) || !part.IsClosed || part.TriangleAppearances.Count != 0
                    || part.EditableSource?.Lane != "Affine")
                    throw new InvalidOperationException($"Door '{door.Name}' has a missing, shared or unqualified part ({id}).");
                parts.Add(ArchitecturalFillPart.Capture(part, part.EditableSource.Appearance, role, placement));
            }
            var tolerance = host.EditableSource.ToleranceMetres;
            var depth = ValidateParts(door, opening, parts, host.EditableSource.Member.Profile.DepthMetres, tolerance);
            var binding = new ArchitecturalDoorBinding(door, opening, level, placement,
                objects[door.Id].EditableSource! with { Door = door }, parts.AsReadOnly(), depth);
            if (types.TryGetValue(door.TypeId, out var first))
            {
                // For each role present, the type's authored appearance for that role is used, and
                // otherwise the first captured part's appearance.
                var appearance = parts.GroupBy(part => part.Role)
                    .ToDictionary(role => role.Key, role => door.TypeAppearances?.TryGetValue(role.Key, out var value) == true
                        ? value : role.First().Appearance);
                // Checks against the first door of this type: names, operation, width, height and
                // leaf depth within tolerance. It also needs the same number of roles and a
                // SameMaterial match for each role of the first door.
                if (first.Definition.TypeName != door.TypeName || first.Definition.Operation != door.Operation
                    || !Near(first.Opening.WidthMetres, opening.WidthMetres, tolerance)
                    || !Near(first.Opening.HeightMetres, opening.HeightMetres, tolerance)
                    || !Near(first.LeafDepthMetres, depth, tolerance)
                    || first.Parts.Select(part => part.Role).Distinct().Count() != appearance.Count
                    || first.Parts.Any(part => !appearance.TryGetValue(part.Role, out var material)
                        || !SameMaterial(material, first.Definition.TypeAppearances?.TryGetValue(part.Role, out var authored)
                            == true ? authored : part.Appearance, part.Role)))
                    throw new InvalidOperationException(
                        $"Door type '{door.TypeName}' has inconsistent authored handing, dimensions or role materials.");
            }
            else
            {
                // The type id is reserved only for the first door of a type, so later doors of
                // that type do not collide with their own id.
                if (!reserved.Add(door.TypeId)) throw new InvalidOperationException(
                    "A door type identity collides with another IFC object or type.");
                types.Add(door.TypeId, binding);
            }
            result.Add(door.Id, binding);
        }
        return result;
    }
    private static double ValidateParts(ArchitecturalDoor door, ArchitecturalHostOpening opening,
        IReadOnlyList<ArchitecturalFillPart> parts, double wallDepth, double tolerance)
    {
        // With no Frame parts the Min below throws InvalidOperationException from LINQ, because
        // the sequence is empty.
        var frame = parts.Where(part => part.Role == "Frame").SelectMany(part => part.Points).ToArray();
        var front = frame.Min(point => point.Y);
        var back = frame.Max(point => point.Y);
        // The frame must span 0 to width and 0 to height within tolerance, have positive depth,
        // and overlap the wall band from -wallDepth/2 to wallDepth/2. With depth 0.3 and tolerance
        // 0.001, front must be below 0.149 and back above -0.149.
        if (!Near(frame.Min(point => point.X), 0, tolerance) || !Near(frame.Max(point => point.X), opening.WidthMetres, tolerance)
            || !Near(frame.Min(point => point.Z), 0, tolerance) || !Near(frame.Max(point => point.Z), opening.HeightMetres, tolerance)
            || back - front <= tolerance || front >= wallDepth / 2 - tolerance || back <= -wallDepth / 2 + tolerance
            || parts.SelectMany(part => part.Points).Any(point => point.X < -tolerance
                || point.X > opening.WidthMetres + tolerance || point.Z < -tolerance
                || point.Z > opening.HeightMetres + tolerance)
            || parts.GroupBy(part => part.Role).Any(role => role.Select(part => part.Appearance).Distinct().Skip(1).Any()))
            throw new InvalidOperationException($"Door '{door.Name}' does not fit its aperture or have unambiguous role materials.");
        // Each leaf becomes its bounding extents and the leaves are sorted left to right. With no
        // Leaf parts, leaves[0] throws.
        var leaves = parts.Where(part => part.Role == "Leaf").Select(part => (
            Left: part.Points.Min(point => point.X), Right: part.Points.Max(point => point.X),
            Front: part.Points.Min(point => point.Y), Back: part.Points.Max(point => point.Y))).OrderBy(leaf => leaf.Left).ToArray();
        var first = leaves[0];
        var depth = first.Back - first.Front;
        // Every leaf must be as deep as the first and lie inside the frame's front and back. The
        // pair check applies only when there are exactly two leaves, which must not overlap past
        // tolerance and must share a front face.
        if (depth <= tolerance || leaves.Any(leaf => leaf.Right - leaf.Left <= tolerance
            || leaf.Front < front - tolerance || leaf.Back > back + tolerance || !Near(leaf.Back - leaf.Front, depth, tolerance))
            || leaves.Length == 2 && (first.Right > leaves[1].Left + tolerance || !Near(first.Front, leaves[1].Front, tolerance)))
            throw new InvalidOperationException($"Door '{door.Name}' has ambiguous or incompatible closed leaf ownership.");
        return depth;
    }
    /// <summary>
    /// Colour channels must match exactly and transparency within 1e-10. A blank material name
    /// counts as the role name, so a blank name equals a material named after the role.
    /// </summary>
    private static bool SameMaterial(SourceAppearance left, SourceAppearance right, string role) =>
        left.Red == right.Red && left.Green == right.Green && left.Blue == right.Blue
        && Math.Abs(left.Transparency - right.Transparency) < 1e-10 && left.MaterialClass == right.MaterialClass
        && (string.IsNullOrWhiteSpace(left.MaterialName) ? role : left.MaterialName)
            == (string.IsNullOrWhiteSpace(right.MaterialName) ? role : right.MaterialName);
    /// <summary>
    /// The bound is inclusive, so a difference exactly equal to the tolerance still counts as near.
    /// </summary>
    private static bool Near(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;
}

/// <summary>
/// Pairs a placement frame with lists of fill part sources and cut sources.
/// </summary>
public sealed record ArchitecturalDoorSource(SourceFrame Placement,
    IReadOnlyList<ArchitecturalFillPartSource> Parts, IReadOnlyList<ArchitecturalFillCutSource> Cuts);
