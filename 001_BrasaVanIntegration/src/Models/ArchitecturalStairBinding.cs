/*
 * Checks native stair assemblies from a geometry snapshot against their mesh objects and binds
 * each stair part to its assembly, its captured body and an editable source that carries stair
 * data. Resolve reserves every assembly, assembly type and part type identity in the shared
 * reserved set and rejects parts already owned by windows, doors or roof panels. For flight parts,
 * Resolve calls ArchitecturalStairGeometry.Measure, which rebuilds the run from upward-facing flat
 * triangles grouped by elevation. Measure returns null when the treads do not form an evenly
 * spaced straight run of equal-width rectangles, and Resolve treats that as an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

/// <summary>One stair part bound to its assembly, its captured body and its editable source.</summary>
internal sealed record ArchitecturalStairBinding(ArchitecturalStair Assembly, ArchitecturalStairPart Part, ArchitecturalFillPart Body, EditableSource Source)
{
  /// <summary>
  /// Returns one binding per part id or throws on the first problem. The reserved set is shared
  /// with the caller and gains entries as assemblies and types are accepted.
  /// </summary>
  internal static IReadOnlyDictionary<Guid, ArchitecturalStairBinding> Resolve(GeometrySnapshot snapshot, IReadOnlyDictionary<Guid, MeshObject> objects,
    HashSet<Guid> reserved)
  {
    if (snapshot.Stairs.Count > ArchitecturalStair.MaximumStairs) throw new InvalidOperationException("Too many native stair assemblies.");
    var result = new Dictionary<Guid, ArchitecturalStairBinding>();
    // Parts already used by windows, doors or roof panels cannot also belong to a stair.
    var ownedParts = new HashSet<Guid>(
      snapshot.Windows.SelectMany(window => window.FramePartIds.Concat(window.GlazingPartIds))
        .Concat(snapshot.Doors.SelectMany(door => door.ComponentIds()))
        .Concat(snapshot.RoofAssemblies.SelectMany(roof => roof.PanelIds)));
    // Keyed by part type id across every assembly, so one type used by parts in several stairs
    // must have the same role, name and appearance everywhere.
    var definitions = new Dictionary<Guid, (ArchitecturalStairRole Role, string TypeName, SourceAppearance Appearance)>();
    foreach (var assembly in snapshot.Stairs)
    {
      if (!assembly.IsValid() || !reserved.Add(assembly.Id) || !reserved.Add(assembly.TypeId))
        throw new InvalidOperationException("A stair has invalid or conflicting native ownership.");
      var flights = new List<ArchitecturalStairRun>();
      foreach (var part in assembly.Parts)
      {
        MeshObject mesh;
        EditableSource source;
        // A part must be a closed mesh with no per-triangle appearances and an editable source in
        // the "Affine" lane. It also must not already be bound, which rejects a part listed twice.
        if (ownedParts.Contains(part.Id) || result.ContainsKey(part.Id) || !objects.TryGetValue(part.Id, out mesh) ||
            !mesh.IsClosed || mesh.TriangleAppearances.Count != 0 || (source = mesh.EditableSource) is null || source.Lane != "Affine")
          throw new InvalidOperationException("A stair part is missing, shared or not a uniformly editable native solid.");
        var body = ArchitecturalFillPart.Capture(mesh, source.Appearance, part.Role.ToString(), assembly.Frame);
        var actual = ArchitecturalFillPartSource.Capture(body);
        // The bounds check uses the larger of the source's tolerance and the stair tolerance of
        // 0.0001 m.
        var tolerance = Math.Max(source.ToleranceMetres, ArchitecturalStairGeometry.Tolerance);
        if (!Near(actual.Min, part.ReferenceMin, tolerance) || !Near(actual.Max, part.ReferenceMax, tolerance))
          throw new InvalidOperationException("Stair geometry changed outside its captured ownership. Reconfigure the stair.");
        ArchitecturalStairRun? run = null;
        if (part.Role == ArchitecturalStairRole.Flight)
        {
          run = ArchitecturalStairGeometry.Measure(body.Points, body.Faces, part.RiserCount, part.TreadCount, part.RiserM, part.TreadM)
            ?? throw new InvalidOperationException("The authored stair flight does not match its actual walking surfaces.");
          flights.Add(run);
        }
        // A part with no type appearance of its own falls back to its source appearance, both when
        // compared and when first stored.
        var typeAppearance = part.TypeAppearance ?? source.Appearance;
        if (definitions.TryGetValue(part.TypeId, out var existing))
        {
          // The existing definition is checked by copying the current part with the stored role,
          // name and appearance, so SameType compares only those values against this part.
          if (!ArchitecturalStairState.SameType(part with { TypeAppearance = typeAppearance }, part with { Role = existing.Role, TypeName = existing.TypeName, TypeAppearance = existing.Appearance }))
            throw new InvalidOperationException("Stair parts have conflicting shared type defaults.");
        }
        else
        {
          // A part type id seen for the first time must not clash with any identity already
          // reserved, including stair assembly ids.
          if (!reserved.Add(part.TypeId)) throw new InvalidOperationException("A stair part type identity conflicts with another product.");
          definitions.Add(part.TypeId, (part.Role, part.TypeName, typeAppearance));
        }
        var updated = source with { StairSource = new(assembly, part, actual, run) };
        result.Add(part.Id, new(assembly, part, body, updated));
      }
      // With exactly two flights, the runs must point opposite ways (dot product of -1 within
      // 1e-8) and have equal lateral width, High minus Low. Stairs with one flight or three or
      // more are not checked here.
      if (flights.Count == 2 && (Math.Abs(ArchitecturalStairGeometry.Dot(flights[0].Longitudinal, flights[1].Longitudinal) + 1d) > 1e-8 ||
        Math.Abs((flights[0].High - flights[0].Low) - (flights[1].High - flights[1].Low)) > ArchitecturalStairGeometry.Tolerance))
        throw new InvalidOperationException("A two-flight stair needs parallel returning runs of equal width.");
    }
    return result;
  }
  private static bool Near(Vertex3 a, Vertex3 b, double tolerance) =>
    Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance && Math.Abs(a.Z - b.Z) <= tolerance;
}

/// <summary>
/// Transverse and Longitudinal are unit plan axes. Low/High give the lateral extent and Near/Far
/// the extent along the run. Base and Top are the floor and top elevations.
/// </summary>
public sealed record ArchitecturalStairRun(Vertex3 Transverse, Vertex3 Longitudinal, double Low, double High, double Near, double Far,
  double Base, double Top, int Risers, int Treads, double RiserM, double TreadM);

public static class ArchitecturalStairGeometry
{
  public const double Tolerance = 0.0001;
  /// <summary>
  /// When optional counts and sizes are given, they must match what is measured. Any mismatch gives
  /// null.
  /// </summary>
  public static ArchitecturalStairRun? Measure(IReadOnlyList<Vertex3> points, IReadOnlyList<Triangle> triangles, int? risers = null, int? treads = null,
    double? riserM = null, double? treadM = null)
  {
    if (triangles.Count > 100000) return null;
    var faces = new List<(Vertex3 A, Vertex3 B, Vertex3 C, double Area, double Z)>();
    foreach (var triangle in triangles)
    {
      var a = points[triangle.A]; var b = points[triangle.B]; var c = points[triangle.C];
      // Half the plan cross product. A positive value keeps only triangles wound counter-clockwise
      // when seen from above, and the Z checks then limit them to level faces.
      var signed = ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2;
      if (signed > 1e-10 && Math.Abs(b.Z - a.Z) <= Tolerance && Math.Abs(c.Z - a.Z) <= Tolerance) faces.Add((a, b, c, signed, a.Z));
    }
    var groups = new List<WalkingFace>();
    foreach (var face in faces.OrderBy(face => face.Z))
    {
      var walking = groups.LastOrDefault();
      // Faces are sorted by Z, so a new group starts once a face rises more than Tolerance above
      // the first face of the current group.
      if (walking is null || face.Z - walking.Z > Tolerance) groups.Add(walking = new(face.Z));
      walking.Points.AddRange([face.A, face.B, face.C]);
      walking.Area += face.Area;
      // X and Y store area-weighted sums. Dividing by Area later gives each group's plan centroid.
      walking.X += (face.A.X + face.B.X + face.C.X) * face.Area / 3;
      walking.Y += (face.A.Y + face.B.Y + face.C.Y) * face.Area / 3;
    }
    var largest = groups.Count == 0 ? 0 : groups.Max(group => group.Area);
    // Groups smaller than a quarter of the largest group's area are dropped as small ledges rather
    // than treads.
    var walkingGroups = groups.Where(group => group.Area >= largest * 0.25).ToArray();
    if (walkingGroups.Length is < 2 or > 512 || (treads is not null && treads != walkingGroups.Length)) return null;
    var first = walkingGroups[0];
    var last = walkingGroups[^1];
    // The run direction is the vector between the centroids of the lowest and highest treads.
    var lx = (last.X / last.Area) - (first.X / first.Area);
    var ly = (last.Y / last.Area) - (first.Y / first.Area);
    var length = Math.Sqrt((lx * lx) + (ly * ly));
    if (length <= Tolerance) return null;
    var along = new Vertex3(lx / length, ly / length, 0);
    // Across is the along axis turned 90° clockwise in plan.
    var across = new Vertex3(ly / length, -lx / length, 0);
    // Example: 4 treads at 0.18 and 0.72 m with centroids 0.84 m apart give a rise of 0.54/3 =
    // 0.18 and a tread of 0.84/3 = 0.28.
    var rise = (last.Z - first.Z) / (walkingGroups.Length - 1);
    var tread = length / (walkingGroups.Length - 1);
    if (rise <= Tolerance || (riserM is not null && Math.Abs(riserM.Value - rise) > Tolerance)
      || (treadM is not null && Math.Abs(treadM.Value - tread) > Tolerance)
      || risers is { } configured && configured != walkingGroups.Length && configured != walkingGroups.Length + 1) return null;
    var low = walkingGroups[0].Points.Min(point => Dot(point, across));
    var high = walkingGroups[0].Points.Max(point => Dot(point, across));
    double near = double.PositiveInfinity, far = double.NegativeInfinity;
    for (var index = 0; index < walkingGroups.Length; index++)
    {
      var face = walkingGroups[index];
      var faceLow = face.Points.Min(point => Dot(point, across));
      var faceHigh = face.Points.Max(point => Dot(point, across));
      var faceNear = face.Points.Min(point => Dot(point, along));
      var faceFar = face.Points.Max(point => Dot(point, along));
      var centre = new Vertex3(face.X / face.Area, face.Y / face.Area, 0);
      var origin = new Vertex3(first.X / first.Area, first.Y / first.Area, 0);
      // Each tread must match the first tread's lateral span, sit index × rise higher and index ×
      // tread further along, stay centred on the run axis, and have an area equal to its bounding
      // rectangle, so that it is a rectangle.
      if (faceHigh - faceLow <= Tolerance || Math.Abs(faceLow - low) > Tolerance || Math.Abs(faceHigh - high) > Tolerance ||
        Math.Abs((face.Z - first.Z) - (index * rise)) > Tolerance || Math.Abs(Dot(centre, along) - Dot(origin, along) - (index * tread)) > Tolerance ||
          Math.Abs(Dot(centre, across) - Dot(origin, across)) > Tolerance || Math.Abs(face.Area - ((faceHigh - faceLow) * (faceFar - faceNear))) >
          Tolerance * Math.Max(1, faceHigh - faceLow + faceFar - faceNear)) return null;
      near = Math.Min(near, faceNear);
      far = Math.Max(far, faceFar);
    }
    var riser = risers ?? walkingGroups.Length;
    // Base is one rise below the first tread. Top adds one rise above the last tread only when
    // there is an extra riser.
    return new(across, along, low, high, near, far, first.Z - rise, last.Z + (riser == walkingGroups.Length + 1 ? rise : 0), riser, walkingGroups.Length, rise, tread);
  }
  /// <summary>
  /// Uses plan coordinates only and ignores Z.
  /// </summary>
  public static double Dot(Vertex3 point, Vertex3 axis) => point.X * axis.X + point.Y * axis.Y;
  private sealed class WalkingFace(double elevation)
  {
    /// <summary>
    /// Fixed at the elevation of the first face in the group.
    /// </summary>
    internal double Z { get; } = elevation;
    internal List<Vertex3> Points { get; } = [];
    internal double Area;
    internal double X;
    internal double Y;
  }
}
