/*
 * Models an immutable snapshot of a document's meshes plus optional architectural lists: levels,
 * roofs, windows, doors, stairs and ramps. Each list property defaults to an empty array. When set
 * in an object initializer or a with expression, it copies its input into a read-only array and
 * rejects null with ArgumentNullException. MeshObject applies the same pattern to its per-triangle
 * appearances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

/// <summary>
/// The positional Objects and Exclusions lists are stored as passed, not copied, unlike the
/// init-only lists below.
/// </summary>
public sealed record GeometrySnapshot(string DocumentName, IReadOnlyList<MeshObject> Objects, IReadOnlyList<string> Exclusions)
{
    public IReadOnlyList<ArchitecturalRampAssembly> RampAssemblies
    {
        get => _ramps;
        // Copying on init means a caller who mutates its source list afterwards doesn't change the
        // snapshot. Passing null throws rather than falling back to the empty default.
        init => _ramps = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    public IReadOnlyList<ArchitecturalStair> Stairs
    {
        get => _stairs;
        init => _stairs = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    public IReadOnlyList<SourceLevel> Levels
    {
        get => _levels;
        init => _levels = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    public IReadOnlyList<ArchitecturalRoofAssembly> RoofAssemblies
    {
        get => _roofAssemblies;
        init => _roofAssemblies = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    public IReadOnlyList<ArchitecturalWindow> Windows
    {
        get => _windows;
        init => _windows = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    public IReadOnlyList<ArchitecturalDoor> Doors
    {
        get => _doors;
        init => _doors = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    /// <summary>
    /// Backing fields start empty, so a snapshot built without an initializer reports zero elements
    /// rather than null.
    /// </summary>
    private IReadOnlyList<SourceLevel> _levels = Array.Empty<SourceLevel>();
    private IReadOnlyList<ArchitecturalRoofAssembly> _roofAssemblies = Array.Empty<ArchitecturalRoofAssembly>();
    private IReadOnlyList<ArchitecturalWindow> _windows = Array.Empty<ArchitecturalWindow>();
    private IReadOnlyList<ArchitecturalDoor> _doors = Array.Empty<ArchitecturalDoor>();
    private IReadOnlyList<ArchitecturalStair> _stairs = Array.Empty<ArchitecturalStair>();
    private IReadOnlyList<ArchitecturalRampAssembly> _ramps = Array.Empty<ArchitecturalRampAssembly>();
}

public sealed record MeshObject(Guid SourceId, string Name, IReadOnlyList<Vertex3> VerticesMetres, IReadOnlyList<Triangle> Triangles, bool IsClosed)
{
    /// <summary>
    /// May be null; unlike the list properties, it is stored without copying.
    /// </summary>
    public EditableSource? EditableSource { get; init; }

    public IReadOnlyList<SourceAppearance> TriangleAppearances
    {
        get => _triangleAppearances;
        // Nothing here checks that the count matches Triangles.
        init => _triangleAppearances = Array.AsReadOnly((value ?? throw new ArgumentNullException(nameof(value))).ToArray());
    }

    private IReadOnlyList<SourceAppearance> _triangleAppearances = Array.Empty<SourceAppearance>();
}

/// <summary>
/// Record structs compare by value, so two vertices with equal coordinates are equal.
/// </summary>
public readonly record struct Vertex3(double X, double Y, double Z);
public readonly record struct Triangle(int A, int B, int C);
