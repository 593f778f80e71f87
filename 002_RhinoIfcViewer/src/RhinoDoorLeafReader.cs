/*
 * Rebuilds a door leaf's Rhino geometry so that its outer bounds and light opening move from the
 * reviewed source control planes to the target ones, and wraps native geometry with its kind and
 * size. Each point goes from Rhino units into the source placement's local metre frame, through a
 * per-axis piecewise linear map between the two sets of planes, and back out through the target
 * placement. Meshes are mapped vertex by vertex, while Breps are rebuilt face by face from split,
 * mapped polylines and then joined. The result must be valid, closed and of the expected volume,
 * or it is disposed and an exception is thrown.
 */
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using Rhino.Geometry;

namespace RhinoIfcViewer;

internal static class RhinoDoorLeafReader
{
    internal static GeometryBase Rebuild(
        GeometryBase source,
        ArchitecturalLeafTarget target,
        double scale,
        double tolerance)
    {
        // Holds the control planes for each axis in the source local frame. X and Z hold an outer
        // bound, both light edges and the other outer bound. Y holds only the two faces, so depth
        // is scaled uniformly. Map indexes before and after in step, so they share one shape.
        var before = new double[][]
        {
            [target.SourceMin.X, target.SourceLight.Left, target.SourceLight.Right, target.SourceMax.X],
            [target.SourceMin.Y, target.SourceMax.Y],
            [target.SourceMin.Z, target.SourceLight.Bottom, target.SourceLight.Top, target.SourceMax.Z]
        };
        var after = new double[][]
        {
            [target.Min.X, target.Light.Left, target.Light.Right, target.Max.X],
            [target.Min.Y, target.Max.Y],
            [target.Min.Z, target.Light.Bottom, target.Light.Top, target.Max.Z]
        };

        // Rejects any neighbouring planes, in source or target, that do not increase by more than
        // tolerance*scale. This keeps every divisor in Map non-zero and stops a light edge from
        // reaching an outer bound. For example, tolerance 0.01 with scale 0.001 demands spans
        // above 1e-5 m.
        if (before.Concat(after).Any(axis => axis.Zip(axis.Skip(1), (left, right) => right - left).Any(span => span <= tolerance * scale)))
        {
            throw new InvalidOperationException("A native light cannot collapse.");
        }

        // Rhino normalises millimetric leaf Breps to its metre model space.  The
        // SourcePlacement is therefore the authority for converting the reviewed
        // BrasaVan target back into that hidden geometry; scalar translation is
        // neither enough for a rotated leaf nor robust against inherited placement.
        Vertex3 ToIfc(Point3d point)
        {
            // Multiplying by scale turns model units into the metres of OriginMetres. The three
            // dot products then give the offset's components along the source placement axes,
            // which inverts the placement when those axes are orthonormal.
            var origin = target.SourcePlacement.OriginMetres;
            var delta = new Vertex3(
                point.X * scale - origin.X,
                point.Y * scale - origin.Y,
                point.Z * scale - origin.Z);

            double Dot(Vertex3 axis) =>
                delta.X * axis.X +
                delta.Y * axis.Y +
                delta.Z * axis.Z;

            return new Vertex3(Dot(target.SourcePlacement.XAxis), Dot(target.SourcePlacement.YAxis), Dot(target.SourcePlacement.ZAxis));
        }

        // For example, with X planes [0, 0.1, 0.9, 1.0] mapped to [0, 0.15, 0.85, 1.0], value 0.5
        // falls in segment 1 and becomes 0.15 + 0.4 * 0.7 / 0.8 = 0.5.
        double Map(double value, int axis)
        {
            var old = before[axis];
            var next = after[axis];
            var segment = 0;
            // Stops at the first segment whose upper plane is not below the value. Values beyond
            // either end stay in the first or last segment and are extrapolated. For Y the
            // two-entry array keeps segment at 0, giving one linear scale.
            while (segment < old.Length - 2 && value > old[segment + 1])
            {
                segment++;
            }

            return next[segment] + (value - old[segment]) * (next[segment + 1] - next[segment]) / (old[segment + 1] - old[segment]);
        }

        Point3d FromIfc(Vertex3 point)
        {
            var placement = target.Placement;
            var x = Map(point.X, 0);
            var y = Map(point.Y, 1);
            var z = Map(point.Z, 2);
            // `Map` produces SI metres.  Rhino's native model remains millimetres,
            // so the finite inverse of the SourceFrame placement is applied last.
            return new Point3d(
                (placement.OriginMetres.X + placement.XAxis.X * x + placement.YAxis.X * y + placement.ZAxis.X * z) / scale,
                (placement.OriginMetres.Y + placement.XAxis.Y * x + placement.YAxis.Y * y + placement.ZAxis.Y * z) / scale,
                (placement.OriginMetres.Z + placement.XAxis.Z * x + placement.YAxis.Z * y + placement.ZAxis.Z * z) / scale);
        }

        // Reads a Vertex3 component by the same axis index that before and after use.
        static double Coordinate(Vertex3 point, int axis) => axis switch
        {
            0 => point.X,
            1 => point.Y,
            _ => point.Z
        };

        GeometryBase result;
        if (source is Mesh sourceMesh)
        {
            // Works on a duplicate so the source mesh is left unchanged. The duplicate is disposed
            // here only if mapping throws; otherwise it moves to result and the final check.
            var mesh = sourceMesh.DuplicateMesh();
            try
            {
                // This native bridge only transports reviewed multiblock light
                // geometry.  A semantic bay may be a three-sided light frame, so
                // the shared mesh boundary check is inapplicable here; every
                // vertex is still mapped by the measured control-plane model.
                for (var index = 0; index < mesh.Vertices.Count; index++)
                {
                    var mapped = FromIfc(ToIfc(mesh.Vertices.Point3dAt(index)));
                    mesh.Vertices.SetVertex(index, mapped.X, mapped.Y, mapped.Z);
                }
                // Stored normals would still describe the old shape, which the target placement
                // may also rotate.
                mesh.Normals.ComputeNormals();
                result = mesh;
            }
            catch
            {
                mesh.Dispose();
                throw;
            }
        }
        else if (source is not Brep brep)
        {
            throw new InvalidOperationException("Unsupported native leaf.");
        }
        else
        {
        // Collects one planar Brep per source face. The finally below disposes every entry, on
        // success or on failure.
        var rebuilt = new List<Brep>();
        try
        {
        foreach (var face in brep.Faces)
        {
            // Only planar faces can be carried over, because each face is rebuilt from its trim
            // polylines with CreatePlanarBreps.
            if (!face.TryGetPlane(out var _, tolerance))
            {
                throw new InvalidOperationException("A leaf face must remain planar.");
            }

            var curves = new List<Curve>();
            try
            {
                foreach (var loop in face.Loops)
                {
                    using var source3d = loop.To3dCurve();
                    var segments = source3d.DuplicateSegments();
                    if (segments is not { Length: > 0 })
                    {
                        throw new InvalidOperationException("Missing native leaf trims.");
                    }

                    var loopPoints = new List<Point3d>();
                    try
                    {
                        foreach (var segment in segments)
                        {
                            // Only a straight segment is fully described by its endpoints and
                            // split points, which are all that get mapped.
                            if (!segment.IsLinear(tolerance))
                            {
                                throw new InvalidOperationException("A leaf trim needs a verified linear adapter.");
                            }

                            var start = ToIfc(segment.PointAtStart);
                            var end = ToIfc(segment.PointAtEnd);
                            // Parameters 0 and 1 keep the segment ends. The interior parameters
                            // are where the segment crosses an interior source plane, and because
                            // Map changes slope there the edge must bend there. An edge from local
                            // x 0 to 1.0, with light planes at 0.1 and 0.9, becomes points at 0,
                            // 0.1, 0.9 and 1.
                            var parameters = new List<double> { 0, 1 };
                            for (var axis = 0; axis < 3; axis++)
                            {
                                var edge = Coordinate(end, axis) - Coordinate(start, axis);
                                // An axis along which the edge barely moves is skipped, avoiding
                                // division by a near-zero length.
                                if (Math.Abs(edge) <= tolerance * scale)
                                {
                                    continue;
                                }

                                foreach (var boundary in before[axis].Skip(1).Take(before[axis].Length - 2))
                                {
                                    var parameter = (boundary - Coordinate(start, axis)) / edge;
                                    // Crossings within 1e-10 of either end are dropped, since 0
                                    // and 1 are already listed.
                                    if (parameter > 1e-10 && parameter < 1 - 1e-10)
                                    {
                                        parameters.Add(parameter);
                                    }
                                }
                            }

                            foreach (var parameter in parameters.Distinct().OrderBy(static value => value))
                            {
                                var point = FromIfc(new Vertex3(
                                    start.X + (end.X - start.X) * parameter,
                                    start.Y + (end.Y - start.Y) * parameter,
                                    start.Z + (end.Z - start.Z) * parameter));
                                // Drops a point lying within tolerance of the previous one, such
                                // as the start of a segment that repeats the end of the one
                                // before.
                                if (loopPoints.Count == 0 || loopPoints[^1].DistanceTo(point) > tolerance)
                                {
                                    loopPoints.Add(point);
                                }
                            }
                        }
                    }
                    finally
                    {
                        foreach (var segment in segments)
                        {
                            segment.Dispose();
                        }
                    }

                    // A closed loop repeats its first point, so even a triangle needs four points.
                    // The last point is then set exactly to the first so the polyline closes.
                    if (loopPoints.Count < 4 || loopPoints[0].DistanceTo(loopPoints[^1]) > tolerance)
                    {
                        throw new InvalidOperationException("The mapped native trim must stay closed.");
                    }

                    loopPoints[^1] = loopPoints[0];
                    curves.Add(new PolylineCurve(loopPoints));
                }

                // All loops of one face must together give exactly one planar Brep. Any other
                // outcome disposes what was produced before failing.
                var planar = Brep.CreatePlanarBreps(curves, tolerance);
                if (planar is not { Length: 1 })
                {
                    if (planar is not null)
                    {
                        foreach (var candidate in planar)
                        {
                            candidate.Dispose();
                        }
                    }

                    throw new InvalidOperationException("Native leaf face transport failed.");
                }

                rebuilt.Add(planar[0]);
            }
            finally
            {
                foreach (var curve in curves)
                {
                    curve.Dispose();
                }
            }
        }

        // Joining must give a single Brep whose face and loop counts match the source, so faces
        // that split or merge are rejected.
        var joined = Brep.JoinBreps(rebuilt, tolerance);
        if (joined is not { Length: 1 })
        {
            if (joined is not null)
            {
                foreach (var candidate in joined)
                {
                    candidate.Dispose();
                }
            }

            throw new InvalidOperationException("Native leaf trim closure failed.");
        }

        var output = joined[0];
        if (output.Faces.Count != brep.Faces.Count || output.Loops.Count != brep.Loops.Count)
        {
            output.Dispose();
            throw new InvalidOperationException("Native leaf divisions changed.");
        }

        if (output.SolidOrientation == BrepSolidOrientation.Inward)
        {
            output.Flip();
        }

        result = output;
        }
        finally
        {
            foreach (var candidate in rebuilt)
            {
                candidate.Dispose();
            }
        }
        }

        try
        {
            // The expected volume is the outer rectangle minus the light opening in XZ, times the
            // Y depth, converted from cubic metres to model units. For example, 1.0 by 2.1 outer,
            // a 0.6 by 1.5 light and 0.05 depth give 0.06 m³, which at scale 0.001 is 6e7.
            var expectedVolume = (target.Max.X - target.Min.X) * (target.Max.Z - target.Min.Z) - (target.Light.Right - target.Light.Left) * (target.Light.Top - target.Light.Bottom);
            expectedVolume *= (target.Max.Y - target.Min.Y) / (scale * scale * scale);
            var closed = result is Brep volumeBrep ? volumeBrep.IsSolid : result is Mesh volumeMesh && volumeMesh.IsClosed;
            using VolumeMassProperties? mass = result is Brep massBrep ? VolumeMassProperties.Compute(massBrep) : VolumeMassProperties.Compute((Mesh)result);
            if (!result.IsValid || !closed || mass is null ||
                Math.Abs(mass.Volume - expectedVolume) > Math.Max(tolerance * tolerance * tolerance, expectedVolume * 1e-6))
            {
                throw new InvalidOperationException("Invalid transported leaf.");
            }

            return result;
        }
        catch
        {
            // Any failed check or throw disposes the mesh duplicate or the joined Brep, so a
            // result is returned only after it has passed.
            result.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Pairs an optional candidate with an optional failure. The record itself does not require exactly
/// one of them to be set.
/// </summary>
internal sealed record NativeCandidateResult(NativeGeometryCandidate? Candidate, NativeCandidateFailure? Failure);

/// <summary>
/// Owns the wrapped native geometry and releases it in Dispose. Kind and EstimatedBytes are
/// computed once, at construction.
/// </summary>
internal sealed class NativeGeometryCandidate(OwnedNativeGeometry<GeometryBase> owned, string evidence) : IDisposable
{
    internal GeometryBase Geometry => owned.Value;
    /// <summary>
    /// Construction depends on the adapter returning a kind for this geometry, because the
    /// null-forgiving operator adds no check of its own.
    /// </summary>
    internal SourceGeometryKind Kind { get; } = RhinoGeometryAdapter.Kind(owned.Value)!.Value;
    internal long EstimatedBytes { get; } = RhinoGeometryAdapter.Measure(owned.Value).Bytes;
    internal string Evidence { get; } = evidence;
    public void Dispose() => owned.Dispose();
}
