using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

/// <summary>
/// The stored settings of a floor, ceiling, roof or ramp panel: its construction without the outline
/// and thickness, which are captured from the object's geometry on every read.
/// </summary>
internal sealed record RhinoPanelSettings(
    Guid OwnerId, Guid TypeId, Guid StoreyId, SourceFrame ReferenceFrame, SourceLevel Level,
    IReadOnlyList<ArchitecturalLayer> Layers)
{
    public ArchitecturalPanelRole Role { get; init; }
    public string? TypeName { get; init; }
    public IReadOnlyList<ArchitecturalPanelLevel>? RetainedLevels { get; init; }
    public IReadOnlyList<ArchitecturalLayerFinish>? LayerFinishes { get; init; }

    internal static RhinoPanelSettings From(ArchitecturalPanelConstruction panel) =>
        new(panel.OwnerId, panel.TypeId, panel.StoreyId, panel.ReferenceFrame, panel.Level, panel.Layers)
        {
            Role = panel.Role,
            TypeName = panel.TypeName,
            RetainedLevels = panel.RetainedLevels,
            LayerFinishes = panel.LayerFinishes
        };
}
