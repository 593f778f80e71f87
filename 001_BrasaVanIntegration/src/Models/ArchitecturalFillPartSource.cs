/*
 * Turns a fill part's mesh into a serializable record of its bounds, point count, SHA-256 hex
 * digests of its bound-normalized coordinates and of its face index triples, and a flag saying
 * whether its faces tile the six sides of its bounding box. Capture computes the bounds first, and
 * the quantization and box test both depend on those bounds. A light is captured only when the
 * role is "Leaf". The smaller records describe the cut host and opening, a local frame, and an
 * appearance.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrasaVan.Integration.Compatibility;

namespace BrasaVan.Integration.Models
{
    /// <summary>
    ///   A fill part's geometry captured at admission: its bounds, digests of
    ///   its bound-normalized vertices and of its face topology, whether its
    ///   faces form an axis-aligned box, and the light of a leaf.
    /// </summary>
    public sealed record ArchitecturalFillPartSource(Guid Id, string Role,
        SourceAppearance Appearance, Vertex3 Min, Vertex3 Max,
        int VertexCount, string VertexDigest, string FaceDigest, bool IsBox)
    {
        /// <summary>
        ///   True when the part's outward faces exactly cover the six sides of
        ///   its bounding box.
        /// </summary>
        public bool IsBox { get; init; } = IsBox;

        /// <summary>
        /// Omitted from JSON when null, which is the case for every part whose role is not "Leaf".
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ArchitecturalFillLight? Light { get; init; }

        /// <summary>
        /// Enumerable.Min and Max throw on an empty point list, so a part must have at least one
        /// point.
        /// </summary>
        internal static ArchitecturalFillPartSource Capture(ArchitecturalFillPart part)
        {
            var minimum = new Vertex3(part.Points.Min(p => p.X), part.Points.Min(p => p.Y),
                part.Points.Min(p => p.Z));
            var maximum = new Vertex3(part.Points.Max(p => p.X), part.Points.Max(p => p.Y),
                part.Points.Max(p => p.Z));
            // Each coordinate is written as an integer from 0 to 100,000,000 relative to the
            // bounds, so the digest ignores translation and uniform scale. Invariant culture keeps
            // the text the same on every machine.
            var quantized = string.Join(",", part.Points.SelectMany(p => new[]
            {
                Quantize(p.X, minimum.X, maximum.X),
                Quantize(p.Y, minimum.Y, maximum.Y),
                Quantize(p.Z, minimum.Z, maximum.Z)
            }).Select(value => value.ToString("0", CultureInfo.InvariantCulture)));
            // Index order is hashed as given, so reordering faces or rotating a triangle's corners
            // changes the digest.
            var faces = string.Join(",", part.Faces.SelectMany(face => new[] { face.A, face.B, face.C }));
            return new ArchitecturalFillPartSource(part.Id, part.Role, part.Appearance,
                minimum, maximum, part.Points.Count,
                CryptographyCompatibility.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(quantized)),
                CryptographyCompatibility.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(faces)),
                Box(part.Points, part.Faces, minimum, maximum))
            { Light = part.Role == "Leaf"
                ? ArchitecturalFillLight.Capture(part.Points, part.Faces, minimum, maximum)
                : null };
        }

        /// <summary>
        /// Sorts each triangle into one of six buckets, numbered axis*2+side, and sums its area
        /// there. Any non-degenerate face that lies off every bounding plane, or faces inward,
        /// makes the test fail at once.
        /// </summary>
        private static bool Box(IReadOnlyList<Vertex3> points,
            IReadOnlyList<Triangle> faces, Vertex3 low, Vertex3 high)
        {
            var areas = new double[6];
            var mins = new[] { low.X, low.Y, low.Z };
            var maxs = new[] { high.X, high.Y, high.Z };
            foreach (var face in faces)
            {
                var a = points[face.A]; var b = points[face.B]; var c = points[face.C];
                var first = new Vertex3(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
                var second = new Vertex3(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
                var cross = new Vertex3(first.Y * second.Z - first.Z * second.Y,
                    first.Z * second.X - first.X * second.Z,
                    first.X * second.Y - first.Y * second.X);
                var area = Math.Sqrt(cross.X * cross.X + cross.Y * cross.Y + cross.Z * cross.Z) / 2;
                // Degenerate slivers add no area, so they are skipped rather than classified.
                if (area <= 1e-14) continue;
                var axis = -1;
                // The inner break leaves the side loop, and the axis<0 condition then stops the
                // outer loop. On the minimum plane the normal must be negative along the axis, and
                // on the maximum plane it must be positive.
                for (var candidate = 0; candidate < 3 && axis < 0; candidate++)
                    for (var side = 0; side < 2; side++)
                    {
                        var datum = side == 0 ? mins[candidate] : maxs[candidate];
                        if (new[] { a, b, c }.All(point =>
                            Math.Abs(AxisValue(point, candidate) - datum) <= 1e-8)
                            && AxisValue(cross, candidate) * (side == 0 ? -1 : 1) > 0)
                        { axis = candidate * 2 + side; break; }
                    }
                if (axis < 0) return false;
                areas[axis] += area;
            }
            for (var axis = 0; axis < 3; axis++)
            {
                // Each side's expected area is the product of the other two extents. For a 2×3×4
                // box, the two X sides each expect 3×4=12.
                var expected = (maxs[(axis + 1) % 3] - mins[(axis + 1) % 3])
                    * (maxs[(axis + 2) % 3] - mins[(axis + 2) % 3]);
                // The tolerance is the larger of 1e-10 absolute and 1e-7 relative, and both
                // opposite sides must match.
                if (Enumerable.Range(0, 2).Any(side => Math.Abs(areas[axis * 2 + side] - expected)
                    > Math.Max(1e-10, expected * 1e-7))) return false;
            }
            return true;
        }

        /// <summary>
        /// For example, 2.5 within bounds 0 to 10 gives 25,000,000.
        /// </summary>
        internal static double Quantize(double coordinate, double low, double high) =>
            Math.Round((coordinate - low) / (high - low) * 100_000_000, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Any axis other than 0 or 1 returns Z.
        /// </summary>
        internal static double AxisValue(Vertex3 p, int axis)
        {
            switch (axis) { case 0: return p.X; case 1: return p.Y; default: return p.Z; }
        }
    }

    /// <summary>
    ///   The host and opening a fill was cut from.
    /// </summary>
    public sealed record ArchitecturalFillCutSource(Guid HostId,
        ArchitecturalHostOpening Opening);

    /// <summary>
    ///   The local frame a fill produced: its origin in metres and its three axes.
    /// </summary>
    public sealed record SourceFrame(Vertex3 OriginMetres, Vertex3 XAxis,
        Vertex3 YAxis, Vertex3 ZAxis);

    /// <summary>
    /// The colour channels are bytes from 0 to 255.
    /// </summary>
    public sealed record SourceAppearance(byte Red, byte Green, byte Blue,
        double Transparency, string MaterialName, string MaterialClass,
        string Provenance)
    {
        /// <summary>
        /// Only a transparency of exactly zero counts as opaque. The value is derived, so it is not
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public bool IsOpaque => Transparency == 0;
    }
}
