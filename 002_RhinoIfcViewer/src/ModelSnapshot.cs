/*
 * Pairs one document's runtime serial number with the geometry captured from it. The name, object
 * and exclusion properties read straight through to that geometry, so either constructor gives the
 * same shape.
 */
using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

/// <summary>
/// Geometry captured from one Rhino document, tagged with that document's runtime serial number.
/// </summary>
public sealed record ModelSnapshot {
    /// <summary>
    /// Null geometry is rejected up front because every read-through property below dereferences
    /// it.
    /// </summary>
    public ModelSnapshot(uint documentSerial, GeometrySnapshot geometry) {
        if (geometry is null) throw new ArgumentNullException(nameof(geometry));
        DocumentSerial = documentSerial;
        Geometry = geometry;
    }

    /// <summary>
    /// Builds the geometry from its parts; this overload adds no checks of its own.
    /// </summary>
    public ModelSnapshot(uint documentSerial, string documentName, IReadOnlyList<MeshObject> objects, IReadOnlyList<string> exclusions) {
        DocumentSerial = documentSerial;
        Geometry = new GeometrySnapshot(documentName, objects, exclusions);
    }

    public uint DocumentSerial { get; }

    public GeometrySnapshot Geometry { get; }

    public string DocumentName => Geometry.DocumentName;

    public IReadOnlyList<MeshObject> Objects => Geometry.Objects;

    public IReadOnlyList<string> Exclusions => Geometry.Exclusions;
}
