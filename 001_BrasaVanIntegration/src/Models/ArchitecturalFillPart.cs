/*
 * Builds a part from a mesh re-expressed in a source frame's local coordinates, keeping the mesh
 * id and triangle indices and attaching the given role and appearance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

internal sealed record ArchitecturalFillPart(
    Guid Id,
    string Role,
    SourceAppearance Appearance,
    IReadOnlyList<Vertex3> Points,
    IReadOnlyList<Triangle> Faces)
{
    internal static ArchitecturalFillPart Capture(
        MeshObject mesh,
        SourceAppearance appearance,
        string role,
        SourceFrame frame) => new(
        mesh.SourceId,
        role,
        appearance,
        mesh.VerticesMetres.Select(point => Local(point, frame)).ToArray(),
        mesh.Triangles);

    /// <summary>
    /// Subtracts the frame origin, then projects onto each frame axis; e.g. origin (1,0,0) with X
    /// axis (0,1,0) maps point (1,2,0) to local X = 2.
    /// </summary>
    private static Vertex3 Local(Vertex3 point, SourceFrame frame)
    {
        var relative = new Vertex3(
            point.X - frame.OriginMetres.X,
            point.Y - frame.OriginMetres.Y,
            point.Z - frame.OriginMetres.Z);
        return new Vertex3(
            Dot(relative, frame.XAxis),
            Dot(relative, frame.YAxis),
            Dot(relative, frame.ZAxis));
    }

    private static double Dot(Vertex3 left, Vertex3 right) =>
        left.X * right.X + left.Y * right.Y + left.Z * right.Z;
}
