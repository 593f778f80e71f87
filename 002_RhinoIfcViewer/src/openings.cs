using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoIfcViewer;

static class HeaderExportComposition
{
    internal static BrasaVan.Integration.Export.IIfcWriter CreateWriter() =>
        new BrasaVan.Integration.Export.IfcExporter();

    internal static IHeaderExportService CreateService(DocumentRevisionState revisionState, ICaptureScheduler captureScheduler)
    {
        ArgumentNullException.ThrowIfNull(revisionState);
        ArgumentNullException.ThrowIfNull(captureScheduler);
        string outputDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrasaVan", "RhinoConnector", "exports");
        BrasaVan.Integration.Export.IModelSnapshotSource source =
            new RhinoActiveModelSnapshotSource(revisionState, captureScheduler);
        var exportService = new BrasaVan.Integration.Export.IfcExportService(
            CreateWriter(), outputDirectory);
        return new HeaderExportService(source, exportService);
    }
}

static class PlatformUploadComposition
{
    /// <summary>
    /// A null scope selects the two-argument Create overload.
    /// </summary>
    internal static BrasaVan.Integration.Upload.IfcPlatformUploader Create() =>
        Create((origin, provider, scope) => scope is null
            ? BrasaVan.Integration.Upload.IfcPlatformUploader.Create(origin, provider)
            : BrasaVan.Integration.Upload.IfcPlatformUploader.Create(origin, provider, scope));

    internal static BrasaVan.Integration.Upload.IfcPlatformUploader Create(
        Func<Uri, BrasaVan.Integration.Upload.IIngestTokenProvider, Func<IDisposable>?,
             BrasaVan.Integration.Upload.IfcPlatformUploader> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var platformOrigin = new Uri(BrasaVanConfig.PlatformUrl);
        var tokenProvider = new BrasaVan.Integration.Upload.EnvironmentIngestTokenProvider();
        // No scope is passed here, so the default Create always builds through the two-argument
        // overload.
        return builder(platformOrigin, tokenProvider, null);
    }
}

static class ObjectConversion
{
    internal static void Run(Guid id, string name, Action convert)
    {
        // Cancellation passes through unchanged. Any other failure is wrapped with the object's
        // name and id.
        try { convert(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Supported object '{name}' ({id}) conversion failed: {exception.Message}", exception);
        }
    }

    internal static double ScaleToMetres(double coordinate, double scaleToMetres)
    {
        double result = coordinate * scaleToMetres;
        // Rejects overflow and NaN. For example, 1e308 multiplied by 1000 becomes infinity.
        return double.IsNaN(result) || double.IsInfinity(result)
            ? throw new InvalidOperationException("Geometry coordinate cannot be represented in metres.")
            : result;
    }
}

static class RhinoArchitecturalOpeningReader
{
    internal static BrasaVan.Integration.Models.AnalyticMember? Capture(
        Rhino.Geometry.GeometryBase geometry,
        BrasaVan.Integration.Models.AnalyticMember member,
        BrasaVan.Integration.Models.ArchitecturalWallConstruction construction,
        Guid owner,
        double scale,
        double toleranceMetres,
        out string? failure)
    {
        // Each guard below overwrites this message before it can return null, so a null result
        // always carries the reason for the last check that failed.
        failure = "The wall needs valid, non-overlapping owned cuts and a manifold upright native Brep.";
        var openings = construction.Openings;
        if (openings is null
            || !construction.Matches(owner, member, toleranceMetres)
            || member.Placement is null
            || !RhinoEditableSourceReader.TryPlane(member.Placement, scale, out var wall)
            || wall.ZAxis * Rhino.Geometry.Vector3d.ZAxis < 0.99999999
            || geometry is not Rhino.Geometry.Brep brep
            || !geometry.IsValid || !brep.IsSolid || !brep.IsManifold)
            return null;

        // Converts the metre tolerance to model units. For example, 0.001 m with a scale of 0.001
        // m per unit gives 1 unit.
        double tolerance = toleranceMetres / scale;
        var gross = brep.GetBoundingBox(wall);
        // These are half extents. A wall 4 m long in millimetre units (scale 0.001) gives 2000,
        // and the box length is compared against twice that.
        double expectedWidth = member.Profile.WidthMetres / (2 * scale);
        double expectedDepth = member.Profile.DepthMetres / (2 * scale);
        double expectedHeight = member.SweepMetres / scale;
        failure = "Gross wall extents differ from the configured length, thickness or height.";
        if (!gross.IsValid
            || Math.Abs(gross.Max.X - gross.Min.X - 2 * expectedWidth) > tolerance
            || Math.Abs(gross.Max.Y - gross.Min.Y - 2 * expectedDepth) > tolerance
            || Math.Abs(gross.Max.Z - gross.Min.Z - expectedHeight) > tolerance)
            return null;
        // Moves the origin to the box centre in X and Y and to the box base in Z. This matches the
        // rebuilt box, which spans -half..half and 0..height, and the returned placement carries
        // this origin.
        wall.Origin = wall.PointAt(gross.Center.X, gross.Center.Y, gross.Min.Z);
        foreach (var opening in openings)
        {
            failure = $"Cut '{opening.Name}' does not have the configured circular crown on both of its section boundaries.";
            if (opening.CrownRiseMetres > 0 && !HasExactCrown(brep, wall, opening, expectedDepth, scale, tolerance))
                return null;
        }
        using var body = BuildBody(wall, member, openings, scale, tolerance);
        failure = "Rhino could not reconstruct one closed wall solid from the configured cutters.";
        if (body is null || !SameMaterialBody(brep, body, tolerance, out failure)) return null;
        // An empty failure message marks success.
        failure = string.Empty;
        // Converts the shifted origin back to metres for the returned placement.
        return member with { Placement = member.Placement with { OriginMetres = new(
            wall.OriginX * scale, wall.OriginY * scale, wall.OriginZ * scale) } };
    }

    internal static Rhino.Geometry.Brep? BuildBody(
        BrasaVan.Integration.Models.AnalyticMember member,
        BrasaVan.Integration.Models.ArchitecturalWallConstruction construction,
        double scale,
        double toleranceMetres)
    {
        // Checks against the construction's own owner and needs no native Brep. When openings is
        // null the result is a plain uncut box.
        if (!construction.Matches(construction.OwnerId, member, toleranceMetres)
            || !RhinoEditableSourceReader.TryPlane(member.Placement, scale, out var wall)
            || wall.ZAxis * Rhino.Geometry.Vector3d.ZAxis < 0.99999999)
            return null;
        return BuildBody(wall, member, construction.Openings
            ?? Array.Empty<BrasaVan.Integration.Models.ArchitecturalHostOpening>(),
            scale, toleranceMetres / scale);
    }

    private static Rhino.Geometry.Brep? BuildBody(
        Rhino.Geometry.Plane plane, BrasaVan.Integration.Models.AnalyticMember member,
        IReadOnlyList<BrasaVan.Integration.Models.ArchitecturalHostOpening> openings,
        double scale, double tolerance)
    {
        double half = member.Profile.WidthMetres / (2 * scale);
        double halfDepth = member.Profile.DepthMetres / (2 * scale);
        double height = member.SweepMetres / scale;
        var solid = Rhino.Geometry.Brep.CreateFromBox(new Rhino.Geometry.Box(
            plane, new Rhino.Geometry.Interval(-half, half),
            new Rhino.Geometry.Interval(-halfDepth, halfDepth),
            new Rhino.Geometry.Interval(0, height)));
        if (solid is null || !solid.IsValid || !solid.IsSolid) { solid?.Dispose(); return null; }
        // With no cutters, the box itself goes to the caller, who must dispose it.
        if (openings.Count == 0) return solid;
        // From here on the box is disposed on every path, because the boolean result is a separate
        // object.
        using var ownedSolid = solid;
        var cutters = new List<Rhino.Geometry.Brep>(openings.Count);
        try
        {
            foreach (var opening in openings)
            {
                var cutter = BuildCutter(plane, opening, member.Profile.DepthMetres, scale, tolerance);
                if (cutter is null) return null;
                cutters.Add(cutter);
            }
            var cut = Rhino.Geometry.Brep.CreateBooleanDifference(new[] { solid }, cutters, tolerance);
            if (cut is null) return null;
            Rhino.Geometry.Brep? selected = null;
            try
            {
                // The cut must produce exactly one valid manifold solid. Arched crowns are checked
                // again on the result, so the rebuilt body must carry the same circular edges that
                // the native wall must have.
                if (cut.Length != 1 || cut[0] is not { IsValid: true, IsSolid: true, IsManifold: true }
                    || openings.Any(opening => opening.CrownRiseMetres > 0
                        && !HasExactCrown(cut[0], plane, opening, halfDepth, scale, tolerance)))
                    return null;
                selected = cut[0];
                return selected;
            }
            finally
            {
                // Only the returned piece survives, and the caller owns it. Every other boolean
                // output is disposed.
                foreach (var item in cut)
                    if (!ReferenceEquals(item, selected)) item.Dispose();
            }
        }
        finally { foreach (var cutter in cutters) cutter.Dispose(); }
    }

    private static Rhino.Geometry.Brep? BuildCutter(
        Rhino.Geometry.Plane wall,
        BrasaVan.Integration.Models.ArchitecturalHostOpening opening, double thickness,
        double scale, double tolerance)
    {
        // tolerance * scale is the metre tolerance, so the overshoot passed here is 8 tolerances
        // in metres.
        var (near, far) = opening.Sweep(thickness, tolerance * scale * 8);
        double center = opening.CenterMetres / scale;
        double half = opening.WidthMetres / (2 * scale);
        double y = near / scale;
        // A sill at zero drops the cutter 8 tolerances below the wall base, so its bottom is not
        // coplanar with the base face.
        double sill = opening.SillMetres == 0 ? -8 * tolerance : opening.SillMetres / scale;
        double spring = (opening.SillMetres + opening.SpringMetres) / scale;
        double crown = (opening.SillMetres + opening.HeightMetres) / scale;
        var a = wall.PointAt(center - half, y, sill); var b = wall.PointAt(center + half, y, sill);
        var c = wall.PointAt(center + half, y, spring); var d = wall.PointAt(center - half, y, spring);
        using var boundary = new Rhino.Geometry.PolyCurve();
        boundary.Append(new Rhino.Geometry.Line(a, b));
        boundary.Append(new Rhino.Geometry.Line(b, c));
        if (opening.CrownRiseMetres > 0)
            boundary.Append(new Rhino.Geometry.Arc(c, wall.PointAt(center, y, crown), d));
        else boundary.Append(new Rhino.Geometry.Line(c, d));
        boundary.Append(new Rhino.Geometry.Line(d, a));
        var faces = Rhino.Geometry.Brep.CreatePlanarBreps(boundary, tolerance);
        if (faces is null) return null;
        try
        {
            // The outline must close into exactly one planar face.
            if (faces.Length != 1) return null;
            // Extrudes from the near section along -Y by the far distance converted to model
            // units.
            using var path = new Rhino.Geometry.LineCurve(a, a - wall.YAxis * (far / scale));
            var solid = faces[0].Faces[0].CreateExtrusion(path, true);
            if (solid is null || !solid.IsValid || !solid.IsSolid) { solid?.Dispose(); return null; }
            // An inward-facing solid is flipped so the boolean difference treats the cutter as
            // material to remove.
            if (solid.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward) solid.Flip();
            return solid;
        }
        finally { foreach (var face in faces) face.Dispose(); }
    }

    private static bool HasExactCrown(
        Rhino.Geometry.Brep source, Rhino.Geometry.Plane wall,
        BrasaVan.Integration.Models.ArchitecturalHostOpening opening, double halfDepth, double scale, double tolerance)
    {
        // These are the two section planes at the wall faces. A recess moves one of them inward.
        // For example, halfDepth 100 with a 50 recess from the positive face gives near = 50 and
        // far = 100.
        double near = -halfDepth, far = halfDepth;
        if (opening.RecessDepthMetres is { } recess)
        {
            if (opening.FromPositiveFace) near = halfDepth - recess / scale;
            else far = -halfDepth + recess / scale;
        }
        double half = opening.WidthMetres / (2 * scale);
        double center = opening.CenterMetres / scale;
        double z = (opening.SillMetres + opening.SpringMetres) / scale;
        double top = (opening.SillMetres + opening.HeightMetres) / scale;
        double radius = opening.CrownRadius() / scale;
        foreach (var face in new[] { near, far })
        {
            var left = wall.PointAt(center - half, face, z);
            var right = wall.PointAt(center + half, face, z);
            var crown = wall.PointAt(center, face, top);
            if (!source.Edges.Any(edge => ExactEdge(edge, left, right, crown, radius, tolerance)))
                return false;
        }
        return true;
    }

    private static bool ExactEdge(
        Rhino.Geometry.BrepEdge edge, Rhino.Geometry.Point3d left,
        Rhino.Geometry.Point3d right, Rhino.Geometry.Point3d crown,
        double radius, double tolerance)
    {
        if (!edge.ClosestPoint(left, out double leftT, tolerance)
            || !edge.ClosestPoint(right, out double rightT, tolerance)
            || !edge.ClosestPoint(crown, out double crownT, tolerance)
            || crownT <= Math.Min(leftT, rightT) || crownT >= Math.Max(leftT, rightT))
            return false;
        using var span = edge.Trim(Math.Min(leftT, rightT), Math.Max(leftT, rightT));
        return span is not null && span.TryGetArc(out var arc, tolerance)
            && Math.Abs(arc.Radius - radius) <= tolerance;
    }

    private static bool SameMaterialBody(
        Rhino.Geometry.Brep source, Rhino.Geometry.Brep expected, double tolerance, out string failure)
    {
        failure = string.Empty;
        using var duplicate = source.DuplicateBrep();
        if (duplicate.SolidOrientation == Rhino.Geometry.BrepSolidOrientation.Inward) duplicate.Flip();
        // One degree is about 0.01745 radians. Both bodies are split at kinks sharper than this,
        // so their faces are compared at the same granularity.
        const double coplanarRidgeTolerance = 1.0 * Math.PI / 180.0;
        duplicate.Faces.SplitKinkyFaces(coplanarRidgeTolerance, true);
        expected.Faces.SplitKinkyFaces(coplanarRidgeTolerance, true);
        // Fast path. When the duplicate test fails, volume and one-to-one face matching decide
        // instead.
        if (duplicate.IsDuplicate(expected, tolerance)) return true;

        double nativeVolume = duplicate.GetVolume();
        double configuredVolume = expected.GetVolume();
        // Surface area times length tolerance. An area of 2e7 mm² at 1 mm allows 2e7 mm³, which is
        // 0.02 m³.
        double volumeTolerance = Math.Max(duplicate.GetArea(), expected.GetArea()) * tolerance;
        failure = "The measured native wall volume differs from the configured cuts.";
        if (nativeVolume <= 0 || configuredVolume <= 0
            || Math.Abs(nativeVolume - configuredVolume) > volumeTolerance)
            return false;

        failure = "The native and reconstructed walls have different numbers of trimmed faces.";
        if (duplicate.Faces.Count != expected.Faces.Count)
            return false;

        // Matching is greedy, and each expected face is removed once matched. This keeps two
        // native faces from claiming the same expected face.
        var expectedFaces = expected.Faces.Select(face => (Face: face, Bounds: TrimBounds(face))).ToList();
        foreach (var face in duplicate.Faces)
        {
            var bounds = TrimBounds(face);
            int match = expectedFaces.FindIndex(candidate =>
                bounds.IsValid && candidate.Bounds.IsValid
                && bounds.Min.DistanceTo(candidate.Bounds.Min) <= tolerance
                && bounds.Max.DistanceTo(candidate.Bounds.Max) <= tolerance
                && SameFace(face, candidate.Face, tolerance));
            if (match < 0)
            {
                // The face index is shown one-based.
                failure = $"Native wall face {face.FaceIndex + 1} has no matching trimmed surface in the configured opening geometry.";
                return false;
            }
            expectedFaces.RemoveAt(match);
        }
        return expectedFaces.Count == 0;
    }

    private static bool SameFace(
        Rhino.Geometry.BrepFace source, Rhino.Geometry.BrepFace target, double tolerance)
    {
        if (source.Loops.Count != target.Loops.Count || !SameSurface(source, target, tolerance)) return false;
        var expectedLoops = target.Loops.ToList();
        foreach (var loop in source.Loops)
        {
            using var curve = loop.To3dCurve();
            if (curve is null || !curve.IsClosed) return false;
            int match = expectedLoops.FindIndex(candidate => candidate.LoopType == loop.LoopType
                && SameBoundary(curve, candidate, tolerance));
            if (match < 0) return false;
            expectedLoops.RemoveAt(match);
        }
        return expectedLoops.Count == 0;
    }

    private static Rhino.Geometry.BoundingBox TrimBounds(Rhino.Geometry.BrepFace face)
    {
        var bounds = Rhino.Geometry.BoundingBox.Empty;
        foreach (var loop in face.Loops)
        {
            using var curve = loop.To3dCurve();
            // An unset box is never valid, so a face whose loop cannot become a curve never
            // matches.
            if (curve is null) return Rhino.Geometry.BoundingBox.Unset;
            bounds.Union(curve.GetBoundingBox(true));
        }
        return bounds;
    }

    private static bool SameSurface(
        Rhino.Geometry.BrepFace source, Rhino.Geometry.BrepFace target, double tolerance)
    {
        // Only planes and cylinders can match; any other surface type fails. Plane normals may
        // point either way, and the candidate origin must lie on the source plane within
        // tolerance.
        if (source.TryGetPlane(out var plane, tolerance))
            return target.TryGetPlane(out var candidate, tolerance)
                && Math.Abs(plane.ZAxis * candidate.ZAxis) >= 0.99999999
                && Math.Abs(plane.DistanceTo(candidate.Origin)) <= tolerance;
        if (!source.TryGetCylinder(out var cylinder, tolerance)
            || !target.TryGetCylinder(out var comparison, tolerance))
            return false;
        var centers = comparison.Center - cylinder.Center;
        return Math.Abs(cylinder.Radius - comparison.Radius) <= tolerance
            && Math.Abs(cylinder.Axis * comparison.Axis) >= 0.99999999
            && Rhino.Geometry.Vector3d.CrossProduct(centers, cylinder.Axis).Length <= tolerance;
    }

    private static bool SameBoundary(Rhino.Geometry.Curve source, Rhino.Geometry.BrepLoop loop, double tolerance)
    {
        using var candidate = loop.To3dCurve();
        // Deviation is measured in both directions, and each maximum must be within tolerance.
        return candidate is not null && candidate.IsClosed
            && Rhino.Geometry.Curve.GetDistancesBetweenCurves(source, candidate, tolerance,
                out double forward, out _, out _, out _, out _, out _)
            && Rhino.Geometry.Curve.GetDistancesBetweenCurves(candidate, source, tolerance,
                out double reverse, out _, out _, out _, out _, out _)
            && forward <= tolerance && reverse <= tolerance;
    }
}
