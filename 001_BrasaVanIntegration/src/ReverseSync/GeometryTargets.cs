
/*
 * Declares immutable record types sharing one abstract base, each carrying the data for one kind
 * of geometry target; being records, two targets of the same type with equal fields compare equal.
 */
namespace BrasaVan.Integration.ReverseSync
{
    using BrasaVan.Integration.Models;

    /// <summary>
    /// Base of the geometry representations an element can be restamped into.
    /// </summary>
    public abstract record GeometryTarget { }

    public sealed record AffineTarget(Vertex3 SizesMetres, double AnchorWorldZ) : GeometryTarget;
    public sealed record PrismaticTarget(AnalyticMember Member) : GeometryTarget;

    public sealed record ArchitecturalWallTarget(
        AnalyticMember Member,
        ArchitecturalWallConstruction Construction) : GeometryTarget;
    public sealed record ArchitecturalPanelTarget(ArchitecturalPanelConstruction Construction) : GeometryTarget;
    public sealed record ArchitecturalFillPartTarget(SourceAffine Map) : GeometryTarget;
    /// <summary>
    /// Holds placement, bounds and light twice: once with the Source prefix and once without, so
    /// both sets travel together in one value.
    /// </summary>
    public sealed record ArchitecturalLeafTarget(
        SourceFrame SourcePlacement,
        SourceFrame Placement,
        Vertex3 SourceMin,
        Vertex3 SourceMax,
        ArchitecturalFillLight SourceLight,
        Vertex3 Min,
        Vertex3 Max,
        ArchitecturalFillLight Light) : GeometryTarget;
}
