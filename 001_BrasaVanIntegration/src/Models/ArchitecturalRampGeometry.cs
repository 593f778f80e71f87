/*
 * Validates and interprets authored ramp and roof groupings handed across the foreign boundary.
 * ArchitecturalRampAssembly.Paths checks a batch of ramp assembly definitions, builds maps from
 * each panel to its owner and from each child to its parent, and returns for every owned panel the
 * chain of assemblies from its direct owner up to the root. ArchitecturalRampGeometry tests one
 * panel's outline and frame to accept it as a rectangular ramp, flight or landing, and compares
 * the landings of two flights along their boundary lines. ArchitecturalRoofAssembly copies its
 * panel list at construction and leaves validation to IsValid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

/// <summary>A reusable authored flight/landing group below the ordinary ownership hierarchy.</summary>
public sealed record ArchitecturalRampAssembly(
    Guid Id, Guid TypeId, string Name, IReadOnlyList<Guid> PanelIds,
    IReadOnlyList<Guid> ChildIds, SourceFrame Frame, Guid StoreyId, SourceLevel Level)
{
    /// <summary>Maximum authored assemblies accepted at the foreign boundary.</summary>
    public const int MaximumAssemblies = 128;

    /// <summary>Validates identity, bounded graph, unique membership and no ownership cycle.</summary>
    public static IReadOnlyDictionary<Guid, IReadOnlyList<ArchitecturalRampAssembly>> Paths(
        IReadOnlyList<ArchitecturalRampAssembly> definitions)
    {
        if (definitions.Count > MaximumAssemblies) throw new InvalidOperationException("Ramp ownership graph exceeds its limit.");
        var groups = new Dictionary<Guid, ArchitecturalRampAssembly>();
        var childParent = new Dictionary<Guid, Guid>();
        var panelOwner = new Dictionary<Guid, Guid>();
        // Holds every Id and every TypeId seen so far, so a repeat anywhere among them rejects the
        // batch, including a definition whose Id equals its own TypeId.
        var identities = new HashSet<Guid>();
        foreach (var definition in definitions)
        {
            // The frame must carry exactly the identity axes, so only its origin may vary, and
            // panels and children together must number from 1 to MaximumAssemblies.
            if (definition is null || !identities.Add(definition.Id) || !identities.Add(definition.TypeId) ||
                definition.Id == Guid.Empty || definition.TypeId == Guid.Empty ||
                string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 256 ||
                definition.Frame is null || definition.StoreyId == Guid.Empty || definition.Level is null ||
                string.IsNullOrWhiteSpace(definition.Level.Name) || !Finite(definition.Level.ElevationMetres) ||
                !Finite(definition.Frame.OriginMetres.X) || !Finite(definition.Frame.OriginMetres.Y) || !Finite(definition.Frame.OriginMetres.Z) ||
                definition.Frame.XAxis != new Vertex3(1d, 0d, 0d) || definition.Frame.YAxis != new Vertex3(0d, 1d, 0d) || definition.Frame.ZAxis != new Vertex3(0d, 0d, 1d) ||
                definition.PanelIds is null || definition.ChildIds is null ||
                definition.PanelIds.Count + definition.ChildIds.Count is < 1 or > MaximumAssemblies)
                throw new InvalidOperationException("Invalid ramp assembly identity, datum or membership.");
            // Duplicate Ids were already rejected through identities, so this Add cannot throw on
            // them.
            groups.Add(definition.Id, definition);
            foreach (var panelId in definition.PanelIds)
            {
                // A panel may be claimed by only one assembly in the whole batch.
                if (panelId == Guid.Empty || panelOwner.ContainsKey(panelId)) throw new InvalidOperationException("A native ramp part has multiple owners.");
                panelOwner.Add(panelId, definition.Id);
            }
            foreach (var childId in definition.ChildIds)
            {
                // Each nested assembly has at most one parent, which gives the upward walk below a
                // single path.
                if (childId == Guid.Empty || childParent.ContainsKey(childId)) throw new InvalidOperationException("A nested ramp has multiple parents.");
                childParent.Add(childId, definition.Id);
            }
        }
        // Panel ids must not reuse any assembly Id or TypeId, and every child id must name an
        // assembly in this batch, so a child pointing at a TypeId or an unknown id fails here.
        if (panelOwner.Keys.Any(identities.Contains) || childParent.Keys.Any(id => !groups.ContainsKey(id)))
            throw new InvalidOperationException("Ramp graph contains an unowned or colliding identity.");
        var result = new Dictionary<Guid, IReadOnlyList<ArchitecturalRampAssembly>>();
        foreach (var source in definitions)
        {
            var chain = new List<ArchitecturalRampAssembly>();
            var seen = new HashSet<Guid>();
            var current = source;
            // Follows parent links from the source to its root; a root has no entry in
            // childParent, so the lookup yields null and ends the loop.
            while (current is not null)
            {
                // seen catches cycles such as an assembly listed as its own child; the count check
                // allows at most 16 assemblies in a chain and throws when a 17th would be added.
                if (!seen.Add(current.Id) || chain.Count == 16) throw new InvalidOperationException("Cyclic or over-deep ramp ownership.");
                chain.Add(current);
                current = childParent.TryGetValue(current.Id, out var parent) ? groups[parent] : null;
            }
            // Every panel of the source maps to the same read-only chain, ordered from direct
            // owner outward; an assembly with only children adds no keys, and panel uniqueness was
            // checked earlier, so Add cannot collide.
            foreach (var panelId in source.PanelIds) result.Add(panelId, chain.AsReadOnly());
        }
        return result;
    }
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>Qualifies only explicit rectangular walking surfaces.</summary>
public static class ArchitecturalRampGeometry
{
    /// <summary>Accepts an explicit four-edge sloped ramp or flight, or a level landing.</summary>
    public static bool Qualified(ArchitecturalPanelConstruction panel, double tolerance)
    {
        // The outline is read in the panel's own frame: the normal must point upward and the X
        // axis must be horizontal, so any slope can only run along Y.
        if (panel.Role is not (ArchitecturalPanelRole.Ramp or ArchitecturalPanelRole.RampFlight or ArchitecturalPanelRole.RampLanding) ||
            panel.Holes.Count != 0 || panel.Outer.Count != 4 || panel.ReferenceFrame.ZAxis.Z <= 1e-6 ||
            Math.Abs(panel.ReferenceFrame.XAxis.Z) > 1e-8) return false;
        // Extents are the largest local coordinates, which is meaningful because the corner test
        // below requires the rectangle to start at the local origin.
        var width = panel.Outer.Max(p => p.X); var length = panel.Outer.Max(p => p.Y);
        if (width <= tolerance || length <= tolerance) return false;
        // Each expected corner must match exactly one outline point within tolerance; for example
        // width 1.2, length 6 and tolerance 0.001 accept points (0,0), (1.2,0), (1.2,6) and (0,6)
        // in any order.
        if (new[] { new PlanarPoint(0, 0), new PlanarPoint(width, 0), new PlanarPoint(width, length), new PlanarPoint(0, length) }
            .Any(c => panel.Outer.Count(p => Math.Abs(p.X - c.X) <= tolerance && Math.Abs(p.Y - c.Y) <= tolerance) != 1)) return false;
        // Landings must be level. Flights and whole straight-run ramps must rise along Y but stay short
        // of vertical.
        return panel.Role == ArchitecturalPanelRole.RampLanding
            ? Math.Abs(panel.ReferenceFrame.YAxis.Z) <= 1e-8
            : Math.Abs(panel.ReferenceFrame.YAxis.Z) > 1e-8 && Math.Abs(panel.ReferenceFrame.YAxis.Z) < 0.99999999;
    }

    /// <summary>Accepts a contiguous common landing partitioning across both boundary lines.</summary>
    public static bool PreservesLanding(ArchitecturalPanelConstruction flight, ArchitecturalPanelConstruction landing,
        ArchitecturalPanelConstruction nextFlight, ArchitecturalPanelConstruction nextLanding, double tolerance)
    {
        // The first flight's length fixes the boundary positions for both flights, and its X axis
        // is the measuring direction for both.
        var firstWidth = flight.Outer.Max(p => p.X);
        var secondWidth = nextFlight.Outer.Max(p => p.X);
        var length = flight.Outer.Max(p => p.Y);
        var axis = flight.ReferenceFrame.XAxis;
        var firstCorners = Corners(landing);
        var secondCorners = Corners(nextLanding);
        // The boundary lines are the lower and upper ends of the flight, at local Y of 0 and of
        // length.
        foreach (var boundaryCoordinate in new[] { 0d, length })
        {
            var firstBoundaryStart = Point(flight.ReferenceFrame, 0, boundaryCoordinate);
            var secondBoundaryStart = Point(nextFlight.ReferenceFrame, 0, boundaryCoordinate);
            // Edges of the two landings are paired by index, relying on Corners returning both in
            // the same order.
            for (var index = 0; index < firstCorners.Length; index++)
            {
                var next = (index + 1) % firstCorners.Length;
                // Skips landing edges that are off the first flight's boundary line or overlap its
                // width span from 0 to firstWidth by no more than tolerance.
                if (!EdgeInterval(firstBoundaryStart, axis, firstCorners[index], firstCorners[next], tolerance, out var left, out var right) ||
                    Math.Min(firstWidth, right) - Math.Max(0, left) <= tolerance) continue;
                // The paired edge must lie on the next flight's line, start no later, leave no
                // larger uncovered tail and overlap the second width; for example first width 1.2
                // with interval 0 to 1.5 and second width 1.0 with 0 to 1.0 give start gaps 0 and
                // 0 and tail gaps max(0, -0.3) = 0 and 0, so it passes.
                if (!EdgeInterval(secondBoundaryStart, axis, secondCorners[index], secondCorners[next], tolerance, out var otherLeft, out var otherRight) ||
                    Math.Max(0, otherLeft) > Math.Max(0, left) + tolerance ||
                    Math.Max(0, secondWidth - otherRight) > Math.Max(0, firstWidth - right) + tolerance ||
                    Math.Min(secondWidth, otherRight) - Math.Max(0, otherLeft) <= tolerance) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns world corners in the order origin, +X, +X+Y, +Y, so consecutive pairs form the
    /// rectangle's four edges.
    /// </summary>
    private static Vertex3[] Corners(ArchitecturalPanelConstruction panel)
    {
        var xExtent = panel.Outer.Max(p => p.X); var yExtent = panel.Outer.Max(p => p.Y);
        var frame = panel.ReferenceFrame;
        return
        [
            Point(frame, 0, 0), Point(frame, xExtent, 0),
            Point(frame, xExtent, yExtent), Point(frame, 0, yExtent)
        ];
    }
    /// <summary>
    /// Maps a local planar coordinate to world space as origin plus x along XAxis plus y along
    /// YAxis; the frame's Z axis plays no part.
    /// </summary>
    private static Vertex3 Point(SourceFrame frame, double x, double y) => new(
        frame.OriginMetres.X + x * frame.XAxis.X + y * frame.YAxis.X,
        frame.OriginMetres.Y + x * frame.XAxis.Y + y * frame.YAxis.Y,
        frame.OriginMetres.Z + x * frame.XAxis.Z + y * frame.YAxis.Z);
    private static bool EdgeInterval(Vertex3 start, Vertex3 axis, Vertex3 first, Vertex3 second, double tolerance, out double left, out double right)
    {
        // Projects the plan offset from start onto axis, ignoring height; this is a distance only
        // when axis has unit length in plan.
        double Along(Vertex3 point) => (point.X - start.X) * axis.X + (point.Y - start.Y) * axis.Y;
        // A point lies on the boundary line when its height matches start within tolerance and its
        // plan cross product with axis is within tolerance.
        bool Collinear(Vertex3 point) => Math.Abs(point.Z - start.Z) <= tolerance &&
            Math.Abs((point.X - start.X) * axis.Y - (point.Y - start.Y) * axis.X) <= tolerance;
        // left and right are written even when the edge is off the line, so callers test the
        // return value first.
        var a = Along(first); var b = Along(second); left = Math.Min(a, b); right = Math.Max(a, b);
        return Collinear(first) && Collinear(second);
    }
}

/// <summary>A reusable authored roof group below the ordinary ownership tree.</summary>
public sealed record ArchitecturalRoofAssembly
{
    /// <summary>Maximum roof panels accepted at the foreign boundary.</summary>
    public const int MaximumPanels = 128;
    /// <summary>Creates the immutable boundary value.</summary>
    public ArchitecturalRoofAssembly(Guid id, Guid typeId, string name, IReadOnlyList<Guid> panelIds)
    {
        Id = id; TypeId = typeId; Name = name;
        // A null or oversized list becomes empty rather than throwing, and IsValid then rejects it
        // because it needs at least two panels; otherwise ToArray copies the list, so later
        // changes to the caller's list do not show here.
        PanelIds = panelIds is not null && panelIds.Count <= MaximumPanels
            ? Array.AsReadOnly(panelIds.ToArray()) : Array.Empty<Guid>();
    }
    /// <summary>Stable external identity.</summary>
    public Guid Id { get; }
    /// <summary>Stable authored definition identity.</summary>
    public Guid TypeId { get; }
    /// <summary>Bounded authored name.</summary>
    public string Name { get; }
    /// <summary>Ordered generated roof panels; defensively normalised empty at the public boundary.</summary>
    public IReadOnlyList<Guid> PanelIds { get; }
    /// <summary>Checks the public boundary before it is exposed to a host.</summary>
    public bool IsValid() => Id != Guid.Empty && TypeId != Guid.Empty && Id != TypeId &&
        !string.IsNullOrWhiteSpace(Name) && Name.Length <= 256 &&
        PanelIds.Count is >= 2 and <= MaximumPanels && PanelIds.All(id => id != Guid.Empty && id != Id && id != TypeId) &&
        PanelIds.Distinct().Count() == PanelIds.Count;
}
