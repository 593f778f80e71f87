/*
 * Builds a replacement Rhino geometry for an editable source object from a requested target state,
 * checks it against the source, and hands it out as an owned candidate or as a failure code.
 * PrepareCandidate first checks the inputs and the source bounds. It then takes one of several
 * paths, chosen by the target's runtime type: door leaf, fill part, affine, panel, wall or
 * prismatic member. Each path creates geometry through NativeGeometryBudget.TryCapture, passing
 * Measure for costs. TransformOriginal, ValidateAffine and ValidateBrep serve the transform paths,
 * while BuildPrism, ReconstructKind and their helpers rebuild prismatic members as extrusion, brep
 * or mesh. HaveDisjointInteriors and Inspect are separate entry points for an interior-overlap
 * test.
 */
using Rhino.Geometry;
using Rhino.Runtime;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;

namespace RhinoIfcViewer;

/// <summary>
/// All members are static and the class has no fields, so calls share no state beyond the geometry
/// objects passed in.
/// </summary>
internal static class RhinoGeometryAdapter
{
    /// <summary>
    /// The result holds either a candidate with NativeCandidateFailure.None or a null candidate
    /// with a failure code. NativeResourceLimitException becomes ResourceLimit. Any other exception
    /// becomes NativeValidation, except OutOfMemory, StackOverflow and AccessViolation, which
    /// propagate.
    /// </summary>
    internal static NativeCandidateResult PrepareCandidate(
        GeometryBase source, EditableSource sourceDescriptor, GeometryTarget finalState,
        double metresPerUnit, double toleranceMetres, NativeGeometryBudget budget)
    {
        // The method owns the geometry held here. Each success path wraps it in a candidate and
        // then sets this to null, so the finally block disposes it only on failure paths.
        OwnedNativeGeometry<GeometryBase>? captured = null;
        try
        {
            // Arguments must be non-null, the source must be valid, and the unit scale and
            // tolerance must be finite and positive. Any violation is reported as InvalidState
            // rather than thrown.
            if (source is null || sourceDescriptor is null || finalState is null || budget is null ||
                !source.IsValid || !NumericCompatibility.IsFinite(metresPerUnit) || metresPerUnit <= 0 ||
                !NumericCompatibility.IsFinite(toleranceMetres) || toleranceMetres <= 0 ||
                !SourceAffine.ValidFrame(sourceDescriptor.Frame))
                return Failed(NativeCandidateFailure.InvalidState);
            // In RhinoCommon a BrepFace is a Surface proxy, so Kind would report it as Surface. It
            // is rejected explicitly. For any other geometry, the runtime kind must equal the kind
            // recorded in the descriptor.
            if (source is BrepFace || Kind(source) != sourceDescriptor.Kind)
                return Failed(NativeCandidateFailure.UnsupportedGeometry);
            // User data on the geometry or on any brep component fails the candidate outright.
            if (HasUserData(source)) return Failed(NativeCandidateFailure.UnsupportedUserData);
            // Converts the metre tolerance into model units. For example, 0.001 m with 0.001
            // metres per unit gives 1 unit.
            double tolerance = toleranceMetres / metresPerUnit;
            // The division can overflow to infinity or underflow to zero for extreme scales, so
            // the result is checked again before any geometry is compared.
            if (!NumericCompatibility.IsFinite(tolerance) || tolerance <= 0 ||
                !SourceBoundsMatch(source, sourceDescriptor, metresPerUnit, tolerance))
                return Failed(NativeCandidateFailure.InvalidState);
            // A door leaf is rebuilt by RhinoDoorLeafReader rather than transformed, and only Mesh
            // or Brep sources qualify. Capture failure on this path is reported as
            // NativeValidation, not ResourceLimit.
            if (finalState is ArchitecturalLeafTarget leaf)
            {
                if (sourceDescriptor.Kind is not (SourceGeometryKind.Mesh or SourceGeometryKind.Brep) ||
                    !budget.TryCapture(() => RhinoDoorLeafReader.Rebuild(source, leaf, metresPerUnit, tolerance),
                        Measure(source), Measure, out captured))
                    return Failed(NativeCandidateFailure.NativeValidation);
                var rebuilt = new NativeGeometryCandidate(captured, "Door leaf: source-owned rectangular light, exact native solid and volume");
                captured = null;
                return new NativeCandidateResult(rebuilt, NativeCandidateFailure.None);
            }
            // Fill parts apply the target's own map directly. A transform or capture failure
            // counts as ResourceLimit, and a mismatch against the mapped source counts as
            // NativeValidation.
            if (finalState is ArchitecturalFillPartTarget fill)
            {
                var transform = NativeTransform(fill.Map, metresPerUnit);
                if (!transform.IsValid || !budget.TryCapture(() => TransformOriginal(source, transform),
                        Measure(source), Measure, out captured))
                    return Failed(NativeCandidateFailure.ResourceLimit);
                if (!ValidateAffine(source, captured.Value, transform, tolerance, budget))
                    return Failed(NativeCandidateFailure.NativeValidation);
                var rebuilt = new NativeGeometryCandidate(captured, "Fill part: native positive source-frame transform, exact topology and trims");
                captured = null;
                return new NativeCandidateResult(rebuilt, NativeCandidateFailure.None);
            }
            // The affine path is only for sources without an analytic member.
            // SourceAffine.TryCreate derives the metre-space map from the descriptor and target,
            // using the metre tolerance.
            if (finalState is AffineTarget affine)
            {
                if (sourceDescriptor.Member is not null ||
                    !SourceAffine.TryCreate(sourceDescriptor, affine, toleranceMetres, out var sourceMap))
                    return Failed(NativeCandidateFailure.InvalidState);
                var transform = NativeTransform(sourceMap, metresPerUnit);
                if (!transform.IsValid ||
                    !budget.TryCapture(() => TransformOriginal(source, transform), Measure(source), Measure, out captured))
                    return Failed(NativeCandidateFailure.ResourceLimit);
                // If the duplicate fails validation, only Extrusion and Surface sources get a
                // second attempt. That attempt goes through their exact representation: a brep for
                // an extrusion, a NURBS surface for a surface.
                if (!ValidateAffine(source, captured.Value, transform, tolerance, budget))
                {
                    // The first capture is disposed and cleared before recapturing, so neither the
                    // finally block nor the new capture leaves it behind.
                    captured.Dispose(); captured = null;
                    if (source is not Extrusion and not Surface)
                        return Failed(NativeCandidateFailure.NativeValidation);
                    if (!budget.TryCapture(() => TransformOriginal(source, transform, exactRepresentation: true),
                            Measure(source), Measure, out captured))
                        return Failed(NativeCandidateFailure.ResourceLimit);
                    // If this second check fails, captured still holds the retry, and the finally
                    // block disposes it.
                    if (!ValidateAffine(source, captured.Value, transform, tolerance, budget))
                        return Failed(NativeCandidateFailure.NativeValidation);
                }
                var rebuilt = new NativeGeometryCandidate(captured,
                    "Affine: native validity, positive frame transform, bounds, topology, trims, orientation and samples");
                captured = null;
                return new NativeCandidateResult(rebuilt, NativeCandidateFailure.None);
            }

            // The panel's role and owner must equal the construction recorded on the source, and
            // only Brep or Extrusion sources qualify.
            if (finalState is ArchitecturalPanelTarget panelState)
            {
                var expected = sourceDescriptor.PanelConstruction;
                if (expected is null || expected.Role != panelState.Construction.Role ||
                    expected.OwnerId != panelState.Construction.OwnerId ||
                    sourceDescriptor.Kind is not (SourceGeometryKind.Brep or SourceGeometryKind.Extrusion))
                    return Failed(NativeCandidateFailure.InvalidState);
                // A null rebuild is turned into an exception inside the capture delegate, so it
                // cannot be wrapped as a candidate.
                if (!budget.TryCapture(() =>
                        RhinoArchitecturalPanelReader.RebuildPanel(
                            panelState.Construction, sourceDescriptor.Kind, metresPerUnit, toleranceMetres) ??
                        throw new InvalidOperationException("Native panel reconstruction failed."),
                    Measure(source), Measure, out captured))
                    return Failed(NativeCandidateFailure.ResourceLimit);
                var rebuilt = new NativeGeometryCandidate(captured,
                    "Panel: native representation, exact source cutouts and reference-face thickness");
                captured = null;
                return new NativeCandidateResult(rebuilt, NativeCandidateFailure.None);
            }

            // The wall construction must share the source's owner and match it for the target
            // member within the metre tolerance.
            if (finalState is ArchitecturalWallTarget wallState)
            {
                var expected = sourceDescriptor.WallConstruction;
                if (expected is null || wallState.Construction.OwnerId != expected.OwnerId ||
                    !wallState.Construction.Matches(expected.OwnerId, wallState.Member, toleranceMetres))
                    return Failed(NativeCandidateFailure.InvalidState);
                // Only Brep sources get a full wall body with openings from
                // RhinoArchitecturalOpeningReader. Other kinds fall through to the prismatic path
                // below.
                if (sourceDescriptor.Kind == SourceGeometryKind.Brep)
                {
                    if (!budget.TryCapture(() =>
                            RhinoArchitecturalOpeningReader.BuildBody(
                                wallState.Member, wallState.Construction, metresPerUnit, toleranceMetres) ??
                            throw new InvalidOperationException("Native wall reconstruction failed."),
                        Measure(source), Measure, out captured))
                        return Failed(NativeCandidateFailure.ResourceLimit);
                    var rebuilt = new NativeGeometryCandidate(captured,
                        "Wall: rectangular source frame, ordered layers and exact native owned cuts");
                    captured = null;
                    return new NativeCandidateResult(rebuilt, NativeCandidateFailure.None);
                }
                // Any non-null openings value blocks the prismatic fallback, even one that holds
                // no openings.
                if (expected.Openings is not null) return Failed(NativeCandidateFailure.UnsupportedGeometry);
                // Reassigning the target lets the shared prismatic code below handle a wall
                // without openings as a plain member.
                finalState = new PrismaticTarget(wallState.Member);
            }

            // Both the current and the target analytic member are required, and ValidRecipe must
            // accept the change from one to the other.
            if (finalState is not PrismaticTarget prismatic || prismatic.Member is not { } target ||
                sourceDescriptor.Member is not { } currentMember || !ValidRecipe(currentMember, target, metresPerUnit, toleranceMetres))
                return Failed(NativeCandidateFailure.InvalidState);
            // The exact prism is captured against a fixed cost, since no source-derived estimate
            // applies to new geometry.
            if (!budget.TryCapture(() => BuildPrism(target, metresPerUnit, tolerance),
                    new NativeGeometryCost(65536, 32, 128), Measure, out OwnedNativeGeometry<GeometryBase> prism))
                return Failed(NativeCandidateFailure.ResourceLimit);

            // The exact prism is only a reference and is disposed here. Only the reconstruction in
            // the source's kind leaves as the candidate.
            using (prism)
            {
                // The cast cannot fail because BuildPrism returns an Extrusion.
                if (!budget.TryCapture(() => ReconstructKind(source, (Extrusion)prism.Value, tolerance),
                        Measure(prism.Value), Measure, out captured))
                    return Failed(NativeCandidateFailure.ResourceLimit);
                // The reconstruction must be valid, must match the exact prism's tight bounds
                // within tolerance, and must pass the solid and volume checks in ValidatePrism.
                if (!captured.Value.IsValid || !BoundsEqual(prism.Value.GetBoundingBox(true), captured.Value.GetBoundingBox(true), tolerance) ||
                    !ValidatePrism(captured.Value, prism.Value, tolerance))
                    return Failed(NativeCandidateFailure.NativeValidation);
                var candidate = new NativeGeometryCandidate(captured,
                    "Prism: qualified category/frame, exact section including fillets, closed solid, bounds and volume");
                captured = null;
                return new NativeCandidateResult(candidate, NativeCandidateFailure.None);
            }
        }
        catch (NativeResourceLimitException)
        {
            return Failed(NativeCandidateFailure.ResourceLimit);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            // Any other failure during construction or checking, such as an OverflowException from
            // Measure, is reported as a validation failure.
            return Failed(NativeCandidateFailure.NativeValidation);
        }
        finally { captured?.Dispose(); }
    }

    /// <summary>
    /// Returns a cost triple of memory estimate, face count and vertex count. For breps, the
    /// control points of every NURBS surface are added to the vertex count. For example, 8 vertices
    /// plus six 2×2 NURBS surfaces gives 8 + 24 = 32. The checked arithmetic throws on overflow
    /// instead of wrapping.
    /// </summary>
    internal static NativeGeometryCost Measure(GeometryBase geometry)
    {
        var memory = geometry.MemoryEstimate();
        int faces = 0, vertices = 0;
        // Extrusion must be tested before the plain Surface case, and NurbsSurface before Surface,
        // because both derive from Surface in RhinoCommon. Geometry of any other type reports zero
        // faces and vertices.
        if (geometry is Mesh mesh) { faces = mesh.Faces.Count; vertices = mesh.Vertices.Count; }
        else if (geometry is Brep brep)
        {
            faces = brep.Faces.Count; vertices = brep.Vertices.Count;
            foreach (var surface in brep.Surfaces)
                if (surface is NurbsSurface nurbs) vertices = checked(vertices + nurbs.Points.CountU * nurbs.Points.CountV);
        }
        else if (geometry is Extrusion extrusion) { faces = extrusion.ProfileCount + 2; }
        else if (geometry is NurbsSurface nurbsSurface) { faces = 1; vertices = checked(nurbsSurface.Points.CountU * nurbsSurface.Points.CountV); }
        else if (geometry is Surface) faces = 1;
        // Memory is floored at 1, so a zero estimate still counts as a positive cost.
        return new NativeGeometryCost(Math.Max(memory, 1), faces, vertices);
    }

    /// <summary>
    /// Extrusion is matched before Surface because RhinoCommon's Extrusion derives from Surface.
    /// Curves, points and other geometry map to null, which never equals a descriptor kind.
    /// </summary>
    internal static SourceGeometryKind? Kind(GeometryBase geometry) => geometry switch
    {
        Mesh => SourceGeometryKind.Mesh,
        Extrusion => SourceGeometryKind.Extrusion,
        Brep => SourceGeometryKind.Brep,
        Surface => SourceGeometryKind.Surface,
        _ => null,
    };

    /// <summary>
    /// A brep is checked across every component collection, not just the top-level object. Any
    /// non-empty user data makes the whole source unsupported.
    /// </summary>
    private static bool HasUserData(GeometryBase geometry)
    {
        if (geometry.UserData.Count != 0) return true;
        if (geometry is not Brep brep) return false;
        return brep.Faces.Any(f => f.UserData.Count != 0) ||
               brep.Edges.Any(e => e.UserData.Count != 0) ||
               brep.Trims.Any(t => t.UserData.Count != 0) ||
               brep.Loops.Any(l => l.UserData.Count != 0) ||
               brep.Vertices.Any(v => v.UserData.Count != 0) ||
               brep.Surfaces.Any(s => s.UserData.Count != 0) ||
               brep.Curves2D.Any(c => c.UserData.Count != 0) ||
               brep.Curves3D.Any(c => c.UserData.Count != 0);
    }

    /// <summary>
    /// Returns true only when both inputs are outward-oriented closed solids and every piece of
    /// their boolean intersection is a valid solid with absolute volume at most tolerance cubed.
    /// For example, tolerance 0.01 allows 1e-6. An empty intersection array gives true, and a null
    /// result gives false.
    /// </summary>
    internal static bool HaveDisjointInteriors(GeometryBase first, GeometryBase second, double tolerance)
    {
        // Extrusions are converted to temporary breps that the using declarations dispose. A null
        // conversion falls back to a plain Brep cast.
        using var firstExtrusionBrep = (first as Extrusion)?.ToBrep(false);
        using var secondExtrusionBrep = (second as Extrusion)?.ToBrep(false);
        var a = firstExtrusionBrep ?? first as Brep;
        var b = secondExtrusionBrep ?? second as Brep;
        if (a is null || b is null || !a.IsSolid || !b.IsSolid ||
            a.SolidOrientation != BrepSolidOrientation.Outward || b.SolidOrientation != BrepSolidOrientation.Outward)
            return false;
        var pieces = Brep.CreateBooleanIntersection(a, b, tolerance, true);
        if (pieces is null) return false;
        var minimumVolume = tolerance * tolerance * tolerance;
        try
        {
            // A piece whose volume cannot be computed fails the pattern and makes the result
            // false. Inspect disposes each computed volume.
            return pieces.All(piece => piece.IsValid && piece.IsSolid &&
                VolumeMassProperties.Compute(piece) is { } volume && Inspect(volume, minimumVolume));
        }
        finally { foreach (var piece in pieces) piece.Dispose(); }
    }

    /// <summary>
    /// Measures the source in the descriptor's frame and requires the box to run from the frame
    /// origin to the recorded sizes in model units. For example, sizes (2, 0.2, 3) m at 0.001 m per
    /// unit give (0,0,0)–(2000, 200, 3000).
    /// </summary>
    private static bool SourceBoundsMatch(GeometryBase source, EditableSource descriptor, double scale, double tolerance)
    {
        if (!RhinoEditableSourceReader.TryPlane(descriptor.Frame, scale, out var frame)) return false;
        var nativeBox = RhinoEditableSourceReader.BoundsInPlane(source, frame);
        var sizes = descriptor.SizesMetres;
        var expectedBox = new BoundingBox(Point3d.Origin, new Point3d(sizes.X / scale, sizes.Y / scale, sizes.Z / scale));
        return BoundsEqual(nativeBox, expectedBox, tolerance);
    }

    /// <summary>
    /// The map's X, Y and Z vectors fill the first three rows of the linear part. Only the
    /// translation is divided by the scale, since the linear part has no units. For example, 1.5 m
    /// at 0.001 m per unit becomes 1500. The bottom row keeps its identity values.
    /// </summary>
    private static Transform NativeTransform(SourceAffine map, double scale)
    {
        var transform = Transform.Identity;
        transform.M00 = map.X.X; transform.M01 = map.X.Y; transform.M02 = map.X.Z; transform.M03 = map.Translation.X / scale;
        transform.M10 = map.Y.X; transform.M11 = map.Y.Y; transform.M12 = map.Y.Z; transform.M13 = map.Translation.Y / scale;
        transform.M20 = map.Z.X; transform.M21 = map.Z.Y; transform.M22 = map.Z.Z; transform.M23 = map.Translation.Z / scale;
        return transform;
    }

    /// <summary>
    /// Returns new geometry that the caller owns. Any exception disposes the partial output through
    /// the finally block.
    /// </summary>
    private static GeometryBase TransformOriginal(
        GeometryBase source, Transform transform, bool exactRepresentation = false)
    {
        var output = exactRepresentation ? ExactRepresentation(source) : source.Duplicate();
        try
        {
            if (output is null) throw new InvalidOperationException("Unsupported exact representation.");
            // Double-precision vertices keep the transformed coordinates from being rounded to
            // single precision before validation.
            if (output is Mesh displayedMesh) displayedMesh.Vertices.UseDoublePrecisionVertices = true;
            // A rejected or invalid result is retried once through the exact representation.
            // Meshes have none, so a mesh that fails here throws.
            if (!output.Transform(transform) || !output.IsValid)
            {
                output.Dispose(); output = null;
                // Retry once through the exact representation of the source.
                output = ExactRepresentation(source);
                if (output is null || !output.Transform(transform) || !output.IsValid)
                    throw new InvalidOperationException("Native transform rejected.");
            }

            // Normals are mapped with the inverse transpose so they stay perpendicular under
            // non-uniform scale. For example, scaling X by 2 maps the normal (1,1,0)/√2 to
            // (0.5,1,0), which unitizes to about (0.447, 0.894, 0).
            if (output is Mesh mesh && source is Mesh authoredMesh)
            {
                // Authored vertex normals are mapped with the inverse transpose; otherwise
                // vertex normals are recomputed.
                mesh.FaceNormals.ComputeFaceNormals();
                // Normals count as authored only when there is exactly one per vertex. The
                // duplicate keeps vertex order, so normal index i belongs to vertex i in both
                // meshes.
                if (authoredMesh.Normals.Count == authoredMesh.Vertices.Count)
                {
                    if (!transform.TryGetInverse(out var inverse))
                        throw new InvalidOperationException("Native normal transform rejected.");
                    var normalTransform = inverse.Transpose();
                    for (var index = 0; index < authoredMesh.Normals.Count; index++)
                    {
                        var authored = authoredMesh.Normals[index];
                        var transformed = new Vector3d(authored.X, authored.Y, authored.Z);
                        transformed.Transform(normalTransform);
                        // A normal that collapses to zero length cannot be unitized and aborts the
                        // whole transform.
                        if (!transformed.Unitize()) throw new InvalidOperationException("Invalid authored mesh normal.");
                        mesh.Normals.SetNormal(index, new Vector3f((float)transformed.X, (float)transformed.Y, (float)transformed.Z));
                    }
                }
                else mesh.Normals.ComputeNormals();
            }

            var result = output;
            output = null;
            return result;
        }
        finally { output?.Dispose(); }
    }

    /// <summary>
    /// Meshes and any type not listed yield null, which callers treat as having no exact
    /// representation.
    /// </summary>
    private static GeometryBase? ExactRepresentation(GeometryBase source) => source switch
    {
        Brep brep => DeformableBrep(brep),
        Extrusion extrusion => extrusion.ToBrep(false),
        Surface surface => surface.ToNurbsSurface(),
        _ => null,
    };

    /// <summary>
    /// Works on a duplicate and returns it only if MakeDeformable succeeds. Otherwise the duplicate
    /// is disposed and null is returned.
    /// </summary>
    private static GeometryBase? DeformableBrep(Brep source)
    {
        var brep = source.DuplicateBrep();
        try
        {
            if (!brep.MakeDeformable()) return null;
            var result = brep;
            brep = null;
            return result;
        }
        finally { brep?.Dispose(); }
    }

    /// <summary>
    /// Compares the candidate with the source mapped by the transform. Meshes are compared vertex
    /// by vertex, breps and extrusions through ValidateBrep, and surfaces by sampling. Any other
    /// pairing of source and candidate types returns false.
    /// </summary>
    private static bool ValidateAffine(
        GeometryBase source, GeometryBase candidate, Transform transform, double tolerance, NativeGeometryBudget budget)
    {
        if (!candidate.IsValid) return false;
        // MeshFace equality compares vertex indices, so SequenceEqual rejects any reordering or
        // rewinding of faces.
        if (source is Mesh sourceMesh && candidate is Mesh candidateMesh)
        {
            // Face order and winding must be unchanged.
            if (sourceMesh.IsClosed != candidateMesh.IsClosed ||
                !sourceMesh.Faces.SequenceEqual(candidateMesh.Faces) ||
                sourceMesh.Vertices.Count != candidateMesh.Vertices.Count)
                return false;
            var expectedBounds = BoundingBox.Empty;
            var actualBounds = BoundingBox.Empty;
            for (var index = 0; index < sourceMesh.Vertices.Count; index++)
            {
                var expected = Mapped(sourceMesh.Vertices.Point3dAt(index), transform);
                var actual = candidateMesh.Vertices.Point3dAt(index);
                if (expected.DistanceTo(actual) > tolerance) return false;
                expectedBounds.Union(expected);
                actualBounds.Union(actual);
            }
            return BoundsEqual(expectedBounds, actualBounds, tolerance);
        }

        // The source's bounds under the transform must match the candidate's tight bounds before
        // any finer check runs.
        if (!BoundsEqual(source.GetBoundingBox(transform), candidate.GetBoundingBox(true), tolerance))
            return false;
        if (source is Brep sourceBrep && candidate is Brep candidateBrep)
            return ValidateBrep(sourceBrep, candidateBrep, transform, tolerance);
        // The source extrusion is converted to an untransformed brep, because ValidateBrep applies
        // the transform itself. The candidate may already be a Brep from the exact-representation
        // retry, or may still be an Extrusion that is converted as well.
        if (source is Extrusion extrusion)
        {
            if (!budget.TryCapture(() => extrusion.ToBrep(false), Measure(source), Measure,
                    out OwnedNativeGeometry<GeometryBase> expectedExtrusion))
                return false;
            using (expectedExtrusion)
            {
                if (candidate is Brep candidateExtrusion)
                    return ValidateBrep((Brep)expectedExtrusion.Value, candidateExtrusion, transform, tolerance);
                if (candidate is not Extrusion extrusionOutput ||
                    !budget.TryCapture(() => extrusionOutput.ToBrep(false), Measure(candidate), Measure,
                        out OwnedNativeGeometry<GeometryBase> actualExtrusion))
                    return false;
                using (actualExtrusion)
                    return ValidateBrep((Brep)expectedExtrusion.Value, (Brep)actualExtrusion.Value, transform, tolerance);
            }
        }
        if (source is Surface surface && candidate is Surface candidateSurface)
        {
            // Samples a 3×3 grid at the start, middle and end of each parameter domain. Each
            // mapped point must project onto the candidate within tolerance.
            for (var u = 0; u < 3; u++) for (var v = 0; v < 3; v++)
            {
                var point = Mapped(surface.PointAt(surface.Domain(0).ParameterAt(u / 2.0), surface.Domain(1).ParameterAt(v / 2.0)), transform);
                if (!candidateSurface.ClosestPoint(point, out var surfaceU, out var surfaceV) ||
                    point.DistanceTo(candidateSurface.PointAt(surfaceU, surfaceV)) > tolerance) return false;
            }
            // After sampling, the surfaces must also agree on whether they are closed solids.
            return surface.IsSolid == candidateSurface.IsSolid;
        }
        return false;
    }

    private static bool ValidateBrep(Brep source, Brep candidate, Transform transform, double tolerance)
    {
        // The solid flags, orientation, manifoldness and every component count must match before
        // any point is sampled.
        if (source.IsSolid != candidate.IsSolid || source.SolidOrientation != candidate.SolidOrientation ||
            source.IsManifold != candidate.IsManifold || source.Faces.Count != candidate.Faces.Count ||
            source.Edges.Count != candidate.Edges.Count || source.Trims.Count != candidate.Trims.Count ||
            source.Loops.Count != candidate.Loops.Count || source.Vertices.Count != candidate.Vertices.Count)
            return false;
        // Vertices are compared by index, which relies on the transform keeping brep component
        // order.
        for (var index = 0; index < source.Vertices.Count; index++)
        {
            var expected = Mapped(source.Vertices[index].Location, transform);
            if (expected.DistanceTo(candidate.Vertices[index].Location) > tolerance) return false;
        }
        // At most 128 edges are sampled, each at half its arc length. The sample is compared with
        // the closest point anywhere on the candidate, not on the corresponding edge.
        foreach (var edge in source.Edges.Take(128))
        {
            var expected = Mapped(edge.PointAtNormalizedLength(0.5), transform);
            var actual = candidate.ClosestPoint(expected);
            if (actual.DistanceTo(expected) > tolerance) return false;
        }
        // Sample each face at its domain midpoint when that point lies on the trimmed face.
        foreach (var face in source.Faces.Take(64))
        {
            var face_u = face.Domain(0).Mid;
            var face_v = face.Domain(1).Mid;
            // Only Exterior points are skipped, so points on a trim boundary are still sampled. At
            // most 64 faces are checked.
            if (face.IsPointOnFace(face_u, face_v) == PointFaceRelation.Exterior) continue;
            var expected = Mapped(face.PointAt(face_u, face_v), transform);
            var actual = candidate.ClosestPoint(expected);
            if (actual.DistanceTo(expected) > tolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// The placement axes must be exactly equal, with no tolerance, while the origin may move.
    /// Columns and beams are accepted only with a rectangular profile.
    /// </summary>
    private static bool ValidRecipe(AnalyticMember source, AnalyticMember target, double scale, double tolerance) =>
        target.Profile is { } profile &&
        Enum.IsDefined(typeof(ProfileFamily), profile.Family) &&
        Enum.IsDefined(typeof(MemberCategory), target.Category) &&
        source.Category == target.Category &&
        SourceAffine.ValidFrame(target.Placement) && source.Placement.XAxis == target.Placement.XAxis &&
        source.Placement.YAxis == target.Placement.YAxis && source.Placement.ZAxis == target.Placement.ZAxis &&
        RhinoEditableSourceReader.TryPlane(target.Placement, scale, out _) &&
        RhinoEditableSourceReader.ValidProfile(profile, tolerance) &&
        NumericCompatibility.IsFinite(target.SweepMetres) && target.SweepMetres > tolerance &&
        (target.Category is not (MemberCategory.Column or MemberCategory.Beam) ||
         target.Profile.Family == ProfileFamily.Rectangle);

    /// <summary>
    /// Section and extrusion are built in model units. For example, a 3 m sweep at 0.001 m per unit
    /// extrudes 3000 units. The temporary section curve is disposed once the extrusion exists.
    /// </summary>
    private static Extrusion BuildPrism(AnalyticMember target, double scale, double tolerance)
    {
        if (!RhinoEditableSourceReader.TryPlane(target.Placement, scale, out var plane))
            throw new InvalidOperationException("Invalid native frame.");
        using var section = RhinoEditableSourceReader.CreateSection(target.Profile!, plane, scale, tolerance);
        // The section must be closed, valid and counter-clockwise in the placement plane, or no
        // prism is built.
        if (!section.IsClosed || !section.IsValid || section.ClosedCurveOrientation(plane) != CurveOrientation.CounterClockwise)
            throw new InvalidOperationException("Invalid closed section.");
        return RhinoSdkCompatibility.CreateExtrusion(section, plane, target.SweepMetres / scale) ??
            throw new InvalidOperationException("Native prism rejected.");
    }

    /// <summary>
    /// Extrusion and Brep sources receive the exact prism in their own kind. Mesh sources receive a
    /// faceted prism: triangulated end caps plus one quad per section edge, checked against the
    /// exact brep.
    /// </summary>
    private static GeometryBase ReconstructKind(GeometryBase source, Extrusion prism, double tolerance)
    {
        if (source is Extrusion) return prism.Duplicate();
        if (source is Brep) return prism.ToBrep(false);
        if (source is not Mesh) throw new InvalidOperationException("Unsupported prismatic source.");

        // The profile is moved into WorldXY, so the section lies at Z = 0 and the sweep can be
        // rebuilt along +Z before mapping back.
        var local = prism.GetProfilePlane(0);
        using var curve = prism.Profile3d(0, 0);
        if (!curve.Transform(Transform.PlaneToPlane(local, Plane.WorldXY)))
            throw new InvalidOperationException("Invalid section plane.");
        var polyline = SampleSection(curve, tolerance);
        using var cap = Mesh.CreateFromClosedPolyline(polyline) ??
            throw new InvalidOperationException("Section triangulation rejected.");
        // The sampled polyline repeats its first point at the end, so distinct stations number
        // Count − 1. The triangulation must use exactly those points.
        var sectionVertices = polyline.Count - 1;
        if (cap.Vertices.Count != sectionVertices)
            throw new InvalidOperationException("Unexpected section triangulation topology.");
        // Map cap vertices back to section stations instead of assuming they share an order.
        var capIndex = MapCapVertices(cap, polyline, tolerance);
        // Quads are split so every cap face is a triangle. Otherwise the face loop below throws.
        cap.Faces.ConvertQuadsToTriangles();
        var capFace = cap.Faces[0];
        // The winding of the first cap triangle is measured in station coordinates. A negative Z
        // flips the cap so the faces turn counter-clockwise when seen from +Z.
        var planeNormal = Vector3d.CrossProduct(polyline[capIndex[capFace.B]] - polyline[capIndex[capFace.A]],
            polyline[capIndex[capFace.C]] - polyline[capIndex[capFace.A]]);
        if (planeNormal.Z < 0) cap.Flip(true, true, true);
        var mesh = new Mesh();
        try
        {
            mesh.Vertices.UseDoublePrecisionVertices = true;
            // Bottom ring vertices take indices 0..n−1 and the top ring n..2n−1. For a rectangle
            // (n = 4) that gives 8 vertices, four cap triangles and four side quads.
            for (var index = 0; index < sectionVertices; index++) mesh.Vertices.Add(polyline[index]);
            var start = prism.PathStart;
            var length = start.DistanceTo(prism.PathEnd);
            for (var index = 0; index < sectionVertices; index++) mesh.Vertices.Add(polyline[index] + Vector3d.ZAxis * length);
            foreach (var face in cap.Faces)
            {
                if (!face.IsTriangle) throw new InvalidOperationException("Unexpected section cap face.");
                // Bottom cap faces are added with reversed winding and top cap faces with the
                // cap's own winding, so the two caps face opposite ways.
                mesh.Faces.AddFace(capIndex[face.C], capIndex[face.B], capIndex[face.A]);
                mesh.Faces.AddFace(capIndex[face.A] + sectionVertices, capIndex[face.B] + sectionVertices,
                    capIndex[face.C] + sectionVertices);
            }
            for (var index = 0; index < sectionVertices; index++)
            {
                var next = (index + 1) % sectionVertices;
                // The modulo wraps the last side quad back to station 0, closing the side band.
                mesh.Faces.AddFace(index, next, next + sectionVertices, index + sectionVertices);
            }
            if (!mesh.Transform(Transform.PlaneToPlane(Plane.WorldXY, local)))
                throw new InvalidOperationException("Native mesh placement rejected.");
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
            using var solid = prism.ToBrep(false);
            // Each face's centroid must lie on the exact brep within tolerance. Quads are tested
            // as two triangles.
            foreach (var face in mesh.Faces)
                if (!TriangleOnBrep(mesh, face.A, face.B, face.C, solid, tolerance) ||
                    (face.IsQuad && !TriangleOnBrep(mesh, face.A, face.C, face.D, solid, tolerance)))
                    throw new InvalidOperationException("Native mesh deviates from the exact section.");
            return mesh;
        }
        catch
        {
            mesh.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Both boxes must be valid, so an empty box never compares equal. The min and max corners are
    /// each compared by Euclidean distance.
    /// </summary>
    private static bool BoundsEqual(BoundingBox a, BoundingBox b, double tolerance) =>
        a.IsValid && b.IsValid && a.Min.DistanceTo(b.Min) <= tolerance && a.Max.DistanceTo(b.Max) <= tolerance;

    /// <summary>
    /// Hashes the distinct stations into XY cells of size tolerance, ignoring Z because the section
    /// lies in WorldXY. Each cap vertex is then assigned the nearest unused station within
    /// tolerance. A point within tolerance is at most one cell away on each axis, so searching the
    /// 3×3 neighbourhood is enough.
    /// </summary>
    private static int[] MapCapVertices(Mesh cap, Polyline boundary, double tolerance)
    {
        var index = new Dictionary<(long, long), List<int>>();
        for (var boundaryIndex = 0; boundaryIndex < boundary.Count - 1; boundaryIndex++)
        {
            var key = Cell(boundary[boundaryIndex], tolerance);
            if (!index.TryGetValue(key, out var entries)) index.Add(key, entries = []);
            entries.Add(boundaryIndex);
        }
        var mapped = new int[cap.Vertices.Count];
        var used = new HashSet<int>();
        for (var capIndex = 0; capIndex < mapped.Length; capIndex++)
        {
            var point = cap.Vertices.Point3dAt(capIndex);
            var key = Cell(point, tolerance);
            var found = -1;
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                    if (index.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var entries))
                        foreach (var boundaryIndex in entries)
                            // Closed section markers can be two boundary vertices at exactly
                            // the same coordinate. Selecting the nearest unused marker keeps
                            // every cap vertex bijective instead of assigning both cap duplicates
                            // to the first marker in enumeration order.
                            if (!used.Contains(boundaryIndex) && point.DistanceTo(boundary[boundaryIndex]) <= tolerance &&
                                (found < 0 || point.DistanceTo(boundary[boundaryIndex]) <
                                    point.DistanceTo(boundary[found]))) found = boundaryIndex;
            // Every cap vertex must find its own station, or the triangulation is rejected.
            if (found < 0) throw new InvalidOperationException("Native cap vertex does not match the section.");
            mapped[capIndex] = found; used.Add(found);
        }
        return mapped;
    }

    /// <summary>
    /// Floors coordinates to cell indices. For example, with tolerance 0.5 the point (1.2, −0.3)
    /// maps to cell (2, −1). Non-finite values, or values at or beyond the fixed magnitude, raise a
    /// resource-limit exception instead of being cast.
    /// </summary>
    private static (long, long) Cell(Point3d point, double tolerance)
    {
        var x = Math.Floor(point.X / tolerance);
        var y = Math.Floor(point.Y / tolerance);
        if (!NumericCompatibility.IsFinite(x) || !NumericCompatibility.IsFinite(y) ||
            Math.Abs(x) >= 4.611686018427388e18 || Math.Abs(y) >= 4.611686018427388e18)
            throw new NativeResourceLimitException();
        return ((long)x, (long)y);
    }

    /// <summary>
    /// Only line and arc segments are accepted. A line adds one station, its end point. An arc adds
    /// enough equal-length steps to keep chord error within a quarter of the tolerance. The sampled
    /// list is capped at 8192 stations.
    /// </summary>
    private static Polyline SampleSection(Curve profile, double tolerance)
    {
        var segments = profile.DuplicateSegments();
        var stations = new List<Point3d> { profile.PointAtStart };
        try
        {
            foreach (var segment in segments)
            {
                var count = 1;
                if (!segment.IsLinear(tolerance / 4))
                {
                    if (!segment.TryGetArc(out var arc, tolerance / 4)) throw new InvalidOperationException("Unsupported section curve.");
                    // Bound the chord error directly rather than dividing by a fixed angle.
                    var ratio = Math.Min(tolerance / (4 * arc.Radius), 1);
                    // This is the largest angle whose sagitta r(1 − cos(θ/2)) stays within
                    // tolerance/4. For example, r = 10 and tolerance 0.4 give ratio 0.01 and θ ≈
                    // 0.283 rad, so a quarter arc needs 6 steps. Capping the ratio at 1 limits θ
                    // to π.
                    var maximumAngle = 2 * Math.Asin(Math.Sqrt(ratio * (2 - ratio)));
                    var neededSegments = Math.Ceiling(arc.Angle / maximumAngle);
                    if (!NumericCompatibility.IsFinite(neededSegments) || neededSegments > 8192)
                        throw new NativeResourceLimitException();
                    count = Math.Max(1, (int)neededSegments);
                }
                // Stops before adding this segment's stations would push the total past 8192.
                if (stations.Count > 8192 - count) throw new NativeResourceLimitException();
                for (var index = 1; index <= count; index++) stations.Add(segment.PointAtNormalizedLength((double)index / count));
            }
            if (stations[^1].DistanceTo(stations[0]) > tolerance / 4)
                throw new InvalidOperationException("Section is not closed.");
            // The end must already lie within tolerance/4 of the start. It is then snapped to the
            // start exactly, so the polyline closes exactly.
            stations[^1] = stations[0];
            return new Polyline(stations);
        }
        finally { foreach (var segment in segments) segment.Dispose(); }
    }

    /// <summary>
    /// Tests only the triangle's centroid against its closest point on the brep.
    /// </summary>
    private static bool TriangleOnBrep(Mesh mesh, int a, int b, int c, Brep brep, double tolerance)
    {
        var pa = mesh.Vertices.Point3dAt(a); var pb = mesh.Vertices.Point3dAt(b); var pc = mesh.Vertices.Point3dAt(c);
        var point = new Point3d((pa.X + pb.X + pc.X) / 3, (pa.Y + pb.Y + pc.Y) / 3, (pa.Z + pb.Z + pc.Z) / 3);
        return brep.ClosestPoint(point).DistanceTo(point) <= tolerance;
    }

    private static bool ValidatePrism(GeometryBase candidate, GeometryBase prism, double tolerance)
    {
        // A mesh must be closed, manifold and oriented, with no naked border edges. Breps and
        // extrusions only need to be solids.
        if (candidate is Mesh mesh && (!mesh.IsClosed || !mesh.IsManifold(true, out var oriented, out var border) || !oriented || border)) return false;
        if (candidate is Brep brep && !brep.IsSolid || candidate is Extrusion extrusion && !extrusion.IsSolid) return false;
        using var expected = VolumeMassProperties.Compute(new[] { prism });
        using var actual = VolumeMassProperties.Compute(new[] { candidate });
        // Both volumes must be computed and be positive.
        if (expected is null || actual is null || expected.Volume <= 0 || actual.Volume <= 0) return false;
        var bounds = prism.GetBoundingBox(true);
        // The allowed volume difference grows with the squared bounding diagonal. For example, a
        // 1×2×2 box (diagonal 3) with tolerance 0.001 allows 0.001 × 9 × 8 = 0.072.
        var volumeTolerance = tolerance * (bounds.Diagonal.Length * bounds.Diagonal.Length) * 8;
        return Math.Abs(expected.Volume - actual.Volume) <= volumeTolerance;
    }

    /// <summary>
    /// Point3d is a struct, so only the local copy is transformed and the caller's point is
    /// unchanged.
    /// </summary>
    private static Point3d Mapped(Point3d point, Transform transform) { point.Transform(transform); return point; }
    private static NativeCandidateResult Failed(NativeCandidateFailure failure) => new(null, failure);

    /// <summary>
    /// Disposes the volume object it is given, whatever the outcome. It then requires a finite
    /// volume whose magnitude does not exceed the given maximum.
    /// </summary>
    internal static bool Inspect(VolumeMassProperties volume, double maximum)
    {
        using (volume)
            return NumericCompatibility.IsFinite(volume.Volume) && Math.Abs(volume.Volume) <= maximum;
    }

    /// <summary>
    /// Marks limits hit while sampling or hashing sections. PrepareCandidate reports these as
    /// ResourceLimit rather than NativeValidation.
    /// </summary>
    private sealed class NativeResourceLimitException : Exception;
}
