/*
 * Accepts a triangle mesh only if it is exactly the box from low to high, pierced along Y by one
 * rectangular opening, and returns that opening's X and Z extents, or null otherwise. A first pass
 * finds the interior X and Z planes that whole triangles lie on. A second pass assigns every
 * triangle to one of ten expected planes and checks the summed areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Compatibility;
namespace BrasaVan.Integration.Models;

public sealed record ArchitecturalFillLight(double Left, double Right, double Bottom, double Top)
{
    internal static ArchitecturalFillLight? Capture(
        IReadOnlyList<Vertex3> points,
        IReadOnlyList<Triangle> faces,
        Vertex3 low,
        Vertex3 high)
    {
        // A standalone casing face cannot be distinguished from wall material,
        // so a closed wall RemoveVoids solid is the only canonical light proof.
        var coordinates = new[] { new List<double>(), new List<double>() };
        foreach (var face in faces)
        {
            var triangle = new[] { points[face.A], points[face.B], points[face.C] };
            // Only X (pair 0) and Z (pair 1) are searched, because the opening runs along Y. A
            // triangle counts only if all its vertices share one ordinate strictly inside the box,
            // and that ordinate is not within 1e-8 of one already taken.
            for (var pair = 0; pair < 2; pair++)
            {
                var axis = pair == 0 ? 0 : 2;
                var datum = Ordinate(triangle[0], axis);
                if (datum <= Ordinate(low, axis) + 1e-8 || datum >= Ordinate(high, axis) - 1e-8
                    || triangle.Any(point => Math.Abs(Ordinate(point, axis) - datum) > 1e-8)
                    || coordinates[pair].Any(value => Math.Abs(value - datum) <= 1e-8)) continue;
                coordinates[pair].Add(datum);
            }
        }

        // Exactly two distinct planes are needed per axis; sorting them makes the result
        // independent of face order.
        if (coordinates.Any(axis => axis.Count != 2)) return null;
        coordinates[0].Sort();
        coordinates[1].Sort();
        var light = new ArchitecturalFillLight(
            coordinates[0][0],
            coordinates[0][1],
            coordinates[1][0],
            coordinates[1][1]);

        // Each plane of the pierced box: axis, position, outward normal sign
        // and the area it must be covered with.
        var planes = new[]
        {
            (0, low.X, -1, (high.Y - low.Y) * (high.Z - low.Z)),
            (0, high.X, 1, (high.Y - low.Y) * (high.Z - low.Z)),
            (1, low.Y, -1, (high.X - low.X) * (high.Z - low.Z) - (light.Right - light.Left) * (light.Top - light.Bottom)),
            (1, high.Y, 1, (high.X - low.X) * (high.Z - low.Z) - (light.Right - light.Left) * (light.Top - light.Bottom)),
            (2, low.Z, -1, (high.X - low.X) * (high.Y - low.Y)),
            (2, high.Z, 1, (high.X - low.X) * (high.Y - low.Y)),
            (0, light.Left, 1, (light.Top - light.Bottom) * (high.Y - low.Y)),
            (0, light.Right, -1, (light.Top - light.Bottom) * (high.Y - low.Y)),
            (2, light.Bottom, 1, (light.Right - light.Left) * (high.Y - low.Y)),
            (2, light.Top, -1, (light.Right - light.Left) * (high.Y - low.Y))
        };
        // Example: box X 0..4, Y 0..0.3, Z 0..3 with opening X 1..2, Z 0.5..2.5 expects 12 − 2 =
        // 10 on each Y face and 2 × 0.3 = 0.6 on each side reveal.
        var areas = new double[planes.Length];
        foreach (var face in faces)
        {
            var a = points[face.A];
            var b = points[face.B];
            var c = points[face.C];
            var u = new Vertex3(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
            var v = new Vertex3(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
            var normal = new Vertex3(
                u.Y * v.Z - u.Z * v.Y,
                u.Z * v.X - u.X * v.Z,
                u.X * v.Y - u.Y * v.X);
            // Half the cross-product length is the triangle's area; slivers at or below 1e-14 are
            // skipped rather than rejected.
            var magnitude = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z) / 2;
            if (magnitude <= 1e-14) continue;
            // The first plane that matches the normal's sign and holds all three vertices wins; a
            // triangle that fits none rejects the mesh.
            var index = Array.FindIndex(planes, plane => Ordinate(normal, plane.Item1) * plane.Item3 > 0
                && new[] { a, b, c }.All(point => Math.Abs(Ordinate(point, plane.Item1) - plane.Item2) <= 1e-8));
            if (index < 0) return null;
            // Reveal faces must also lie within the opening's X/Z rectangle.
            if (index >= 6 && new[] { a, b, c }.Any(point => point.X < light.Left - 1e-8 || point.X > light.Right + 1e-8
                || point.Z < light.Bottom - 1e-8 || point.Z > light.Top + 1e-8)) return null;
            areas[index] += magnitude;
        }
        // With an expected area of 10, the allowed slack is 1e-6, so a missing or doubled triangle
        // fails.
        return planes.Where((plane, i) => Math.Abs(areas[i] - plane.Item4) > Math.Max(1e-10, plane.Item4 * 1e-7)).Any()
            ? null : light;
    }

    internal static double Ordinate(Vertex3 point, int axis) =>
        axis == 0 ? point.X : axis == 1 ? point.Y : point.Z;
}
