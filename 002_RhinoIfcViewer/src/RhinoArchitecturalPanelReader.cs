/*
 * Turns a closed Rhino solid into a planar panel description and builds Rhino geometry back from
 * one. Capture normalises the solid and finds the one face on the reference plane. It reads that
 * face's loops into plane coordinates in metres, then re-extrudes the face and requires every face
 * boundary of the input to match; it returns null on any mismatch. RebuildPanel builds an
 * Extrusion or a Brep from the panel's loops and runs it back through Capture. It keeps the result
 * only when the origin and all loops come back within tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using BrasaVan.Integration.Models;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace RhinoIfcViewer;

internal static class RhinoArchitecturalPanelReader
{
    /// <summary>
    /// Returns null rather than throwing for unsupported input. Tolerances arrive in metres and are
    /// converted to model units. For example, 0.001 m at 0.001 metres per unit gives a tolerance of
    /// 1 unit.
    /// </summary>
    internal static ArchitecturalPanelConstruction? Capture(
        GeometryBase geometry,
        RhinoPanelSettings settings,
        Guid ownerId,
        double metresPerUnit,
        double toleranceMetres)
    {
        // The frame's Z axis must have a positive world Z component, so vertical or
        // downward-facing frames are rejected.
        if (settings.OwnerId != ownerId || settings.ReferenceFrame is null ||
            !RhinoEditableSourceReader.TryPlane(settings.ReferenceFrame, metresPerUnit, out var plane) ||
            plane.ZAxis.Z <= 1e-06 ||
            !geometry.IsValid)
        {
            return null;
        }
        var tolerance = toleranceMetres / metresPerUnit;
        // Both branches produce a new Brep owned by this method, so the kink splitting and
        // flipping below never touch the caller's geometry; the finally block disposes it.
        var brep = geometry switch
        {
            Brep value => value.DuplicateBrep(),
            Extrusion extrusion => extrusion.ToBrep(false),
            _ => null
        };
        try
        {
            if (brep is null || !brep.IsValid || !brep.IsSolid || !brep.IsManifold ||
                brep.Faces.Count > 1026)
                return null;
            // Splits faces at kinks sharper than one degree (the argument is pi/180 radians), so
            // the input and the rebuilt solid are compared face by face on the same footing.
            brep.Faces.SplitKinkyFaces(0.017453292519943295, combineCompatible: true);
            if (brep.SolidOrientation == BrepSolidOrientation.Inward)
                brep.Flip();
            // In plane coordinates the Z extent of the box is the thickness along the frame
            // normal. It is checked in metres against the layer stack.
            var bounds = brep.GetBoundingBox(plane);
            var thickness = bounds.Max.Z - bounds.Min.Z;
            if (!bounds.IsValid ||
                !ArchitecturalLayer.MatchesThickness(settings.Layers, thickness * metresPerUnit, toleranceMetres))
                return null;
            var upward = settings.Role == ArchitecturalPanelRole.Ceiling;
            // Ceilings are referenced at their bottom face and extrude upward; other roles at
            // their top face and extrude downward. Moving the origin to the minimum X and Y of the
            // bounds measures the loop coordinates from that corner.
            plane.Origin = plane.PointAt(bounds.Min.X, bounds.Min.Y, upward ? bounds.Min.Z : bounds.Max.Z);
            BrepFace? match = null;
            // Exactly one planar face may lie on the new origin's plane, parallel to it in either
            // orientation. Zero or several such faces reject the solid.
            foreach (var face in brep.Faces)
                if (face.TryGetPlane(out var facePlane, tolerance) &&
                    Math.Abs(facePlane.ZAxis * plane.ZAxis) >= 0.99999999 &&
                    Math.Abs(plane.DistanceTo(facePlane.Origin)) <= tolerance)
                {
                    if (match is not null) return null;
                    match = face;
                }
            if (match is null) return null;
            IReadOnlyList<PlanarPoint>? outer = null;
            var holes = new List<IReadOnlyList<PlanarPoint>>();
            // Point budget shared across every loop of the face; ReadLoop subtracts each loop's
            // vertex count and fails once the budget would be exceeded.
            var loopCount = 1024;
            foreach (var loop in match.Loops)
            {
                // Any loop that is neither outer nor inner makes the face unusable.
                if (loop.LoopType is not (BrepLoopType.Outer or BrepLoopType.Inner)) return null;
                var points = ReadLoop(loop, plane, metresPerUnit, tolerance, loop.LoopType == BrepLoopType.Outer, ref loopCount);
                if (points is null) return null;
                if (loop.LoopType == BrepLoopType.Inner) holes.Add(points);
                else if (outer is null) outer = points;
                else return null;
            }
            if (outer is null) return null;
            // The origin is the shifted corner converted to metres, while the axes are copied
            // unchanged from the settings frame.
            var frame = new SourceFrame(
                new Vertex3(plane.OriginX * metresPerUnit, plane.OriginY * metresPerUnit,
                    plane.OriginZ * metresPerUnit),
                settings.ReferenceFrame.XAxis, settings.ReferenceFrame.YAxis, settings.ReferenceFrame.ZAxis);
            var panel = new ArchitecturalPanelConstruction(
                ownerId, settings.TypeId, settings.StoreyId, frame, settings.Level,
                settings.Layers.Sum(layer => layer.ThicknessMetres), outer, holes.AsReadOnly(), settings.Layers)
            {
                Role = settings.Role,
                TypeName = settings.TypeName,
                RetainedLevels = settings.RetainedLevels,
                LayerFinishes = settings.LayerFinishes
            };
            if (!panel.Matches(ownerId, toleranceMetres)) return null;
            // Extrudes the matched face over the measured thickness in the role's direction and
            // normalises it like the input. The boundary comparison then accepts the input only if
            // it is exactly that straight prism.
            using var rebuildPath = new LineCurve(plane.Origin, plane.Origin + plane.ZAxis *
                (upward ? thickness : -thickness));
            using var section = match.DuplicateFace(false);
            using var expected = section?.Faces[0].CreateExtrusion(rebuildPath, true);
            if (expected is null || !expected.IsValid || !expected.IsSolid) return null;
            expected.Faces.SplitKinkyFaces(
                0.017453292519943295, combineCompatible: true);
            if (expected.SolidOrientation == BrepSolidOrientation.Inward) expected.Flip();
            return MatchesBoundaries(brep, expected, tolerance) ? panel : null;
        }
        finally
        {
            brep?.Dispose();
        }
    }

    /// <summary>
    /// Only Extrusion and Brep kinds are built. Extrusion profiles use the extrusion's own 2D frame
    /// (z = 0), while Brep loops are placed in the world through the reference plane.
    /// </summary>
    internal static GeometryBase? RebuildPanel(
        ArchitecturalPanelConstruction panel, SourceGeometryKind kind, double metresPerUnit,
        double toleranceMetres)
    {
        if (!ArchitecturalPanelConstruction.SupportsReversePanel(panel.Role) ||
            !panel.Matches(panel.OwnerId, toleranceMetres) ||
            !RhinoEditableSourceReader.TryPlane(panel.ReferenceFrame, metresPerUnit, out var plane))
            return null;
        var tolerance = toleranceMetres / metresPerUnit;
        var thickness = panel.ThicknessMetres / metresPerUnit;
        var extrusion = kind == SourceGeometryKind.Extrusion;
        if (!extrusion && kind != SourceGeometryKind.Brep) return null;
        var upward = panel.Role == ArchitecturalPanelRole.Ceiling;
        // Far face of the panel: above the reference face for ceilings, below it for other roles,
        // mirroring Capture.
        var offset = plane.Origin + plane.ZAxis * (upward ? thickness : -thickness);
        var curves = new List<PolylineCurve>();
        GeometryBase? candidate = null;
        try
        {
            foreach (var loop in new[] { panel.Outer }.Concat(panel.Holes))
            {
                var rhinoPoints = loop.Select(point => extrusion
                    ? new Point3d(point.X / metresPerUnit, point.Y / metresPerUnit, 0)
                    : plane.PointAt(point.X / metresPerUnit, point.Y / metresPerUnit)).ToList();
                // Repeating the first point closes each polyline.
                rhinoPoints.Add(rhinoPoints[0]);
                curves.Add(new PolylineCurve(rhinoPoints));
            }
            if (extrusion)
            {
                var swept = new Extrusion();
                // Assigned before setup so the finally block disposes it if any profile step
                // fails.
                candidate = swept;
                // Both arguments are ordered so the path always runs along the plane's positive Z
                // axis. Any inner profile that cannot be added aborts the build.
                if (!swept.SetPathAndUp(upward ? plane.Origin : offset, upward ? offset : plane.Origin,
                        plane.YAxis)
                    || !swept.SetOuterProfile(curves[0], true)
                    || curves.Skip(1).Any(ring => !swept.AddInnerProfile(ring)))
                    return null;
            }
            else
            {
                var sections = Brep.CreatePlanarBreps(curves.Cast<Curve>(), tolerance);
                if (sections is null) return null;
                try
                {
                    // One face whose loop count equals the outer loop plus every hole; holes that
                    // merged or fell outside the outline change these counts.
                    if (sections.Length != 1 ||
                        sections[0].Faces.Count != 1 || sections[0].Loops.Count != curves.Count) return null;
                    using var path = new LineCurve(plane.Origin, offset);
                    var solid = sections[0].Faces[0].CreateExtrusion(path, true);
                    candidate = solid;
                    if (solid is not null && solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
                }
                finally
                {
                    foreach (var section in sections) section.Dispose();
                }
            }
            if (candidate is null) return null;
            // Round trip through Capture. The origin and outer loop must agree, and each original
            // hole must match exactly one captured hole.
            var verified = Capture(candidate, RhinoPanelSettings.From(panel), panel.OwnerId, metresPerUnit, toleranceMetres);
            if (verified is null ||
                !SameReference(verified.ReferenceFrame.OriginMetres, panel.ReferenceFrame.OriginMetres, toleranceMetres) ||
                !MatchesLoop(verified.Outer, panel.Outer, toleranceMetres) ||
                verified.Holes.Count != panel.Holes.Count ||
                panel.Holes.Any(hole =>
                    verified.Holes.Count(loop => MatchesLoop(loop, hole, toleranceMetres)) != 1))
                return null;
            // Clearing candidate hands ownership to the caller, so the finally block does not
            // dispose the returned geometry.
            var output = candidate;
            candidate = null;
            return output;
        }
        finally
        {
            foreach (var curve in curves) curve.Dispose();
            candidate?.Dispose();
        }
    }

    private static bool SameReference(Vertex3 a, Vertex3 b, double tolerance) =>
        Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance &&
        Math.Abs(a.Z - b.Z) <= tolerance;

    /// <summary>
    /// Compares loops as cyclic sequences with the same winding, trying every starting vertex in b.
    /// For example, [p0,p1,p2] matches [p1,p2,p0] at start 2, but a reversed order does not match.
    /// Two empty loops do not match.
    /// </summary>
    private static bool MatchesLoop(
        IReadOnlyList<PlanarPoint> a, IReadOnlyList<PlanarPoint> b, double tolerance)
    {
        if (a.Count != b.Count) return false;
        bool Same(PlanarPoint p, PlanarPoint q) =>
            Math.Abs(p.X - q.X) <= tolerance && Math.Abs(p.Y - q.Y) <= tolerance;
        for (var start = 0; start < b.Count; start++)
        {
            if (Same(a[0], b[start]) && Enumerable.Range(1, a.Count - 1)
                    .All(i => Same(a[i], b[(start + i) % b.Count]))) return true;
        }
        return false;
    }

    /// <summary>
    /// Each source face must pair with a distinct expected face that has the same loop count, with
    /// every loop matching exactly one loop there. Matched targets are removed, so face order is
    /// irrelevant and no target is reused.
    /// </summary>
    private static bool MatchesBoundaries(Brep source, Brep expected, double tolerance)
    {
        if (source.Faces.Count != expected.Faces.Count) return false;
        var targets = expected.Faces.Select(face => FaceLoops(face, tolerance)).ToList();
        if (targets.Any(loops => loops is null)) return false;
        foreach (var face in source.Faces)
        {
            var loops = FaceLoops(face, tolerance);
            if (loops is null) return false;
            var index = targets.FindIndex(candidate => candidate!.Count == loops.Count &&
                loops.All(loop => candidate.Count(other => SamePolygon(loop, other, tolerance)) == 1));
            if (index < 0) return false;
            targets.RemoveAt(index);
        }
        return targets.Count == 0;
    }

    /// <summary>
    /// Null for a non-planar face or for any loop that is not a closed polyline of 4 to 1025
    /// points; four points is a triangle with its first point repeated.
    /// </summary>
    private static IReadOnlyList<Polyline>? FaceLoops(BrepFace face, double tolerance)
    {
        if (!face.IsPlanar(tolerance)) return null;
        var loops = new List<Polyline>(face.Loops.Count);
        foreach (var loop in face.Loops)
        {
            using var curve = loop.To3dCurve();
            if (curve is null || !curve.TryGetPolyline(out var polyline) || !polyline.IsClosed ||
                polyline.Count is < 4 or > 1025) return null;
            loops.Add(polyline);
        }
        return loops;
    }

    /// <summary>
    /// The last point of each closed polyline repeats the first, so length counts distinct
    /// vertices. After finding the first target vertex near source[0], it walks both directions at
    /// once, so opposite windings still match. For example, with length 4 and offset 1, step 1
    /// checks target[2] forward and target[0] backward. Only that first matching offset is tried.
    /// </summary>
    private static bool SamePolygon(Polyline source, Polyline target, double tolerance)
    {
        if (source.Count != target.Count) return false;
        var length = source.Count - 1;
        var offset = 0;
        while (offset < length && source[0].DistanceTo(target[offset]) > tolerance) offset++;
        if (offset == length) return false;
        var forward = true;
        var backward = true;
        for (var i = 1; i < length && (forward || backward); i++)
        {
            forward &= source[i].DistanceTo(target[(offset + i) % length]) <= tolerance;
            backward &= source[i].DistanceTo(target[(offset + length - i) % length]) <= tolerance;
        }
        return forward || backward;
    }

    /// <summary>
    /// Remaps vertices into plane space and scales them to metres. Points farther than tolerance
    /// from the plane, or loops larger than the remaining budget, give null.
    /// </summary>
    private static IReadOnlyList<PlanarPoint>? ReadLoop(
        BrepLoop loop, Plane plane, double scale, double tolerance, bool outer, ref int remaining)
    {
        using var curve = loop.To3dCurve();
        if (curve is null || !curve.TryGetPolyline(out var polyline) || !polyline.IsClosed ||
            polyline.Count < 4 || polyline.Count - 1 > remaining) return null;
        var points = new PlanarPoint[polyline.Count - 1];
        for (var i = 0; i < points.Length; i++)
        {
            if (!plane.RemapToPlaneSpace(polyline[i], out var point) || Math.Abs(point.Z) > tolerance)
                return null;
            points[i] = new PlanarPoint(point.X * scale, point.Y * scale);
        }
        // Outer loops run counterclockwise and holes clockwise in plane coordinates.
        double area = 0;
        // Fan sum from points[0] gives twice the signed area, positive when counterclockwise. For
        // the square (0,0),(1,0),(1,1),(0,1) the two terms are 1 and 1, so the area is 2 and an
        // outer loop is kept as is.
        for (var i = 1; i + 1 < points.Length; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            var origin = points[0];
            area += (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);
        }
        if ((area > 0) != outer) Array.Reverse(points);
        // The budget is charged only after the loop has been read successfully.
        remaining -= points.Length;
        return Array.AsReadOnly(points);
    }
}
