using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrasaVan.Integration.Models;

/// <summary>
/// Editable source geometry that an exported element explicitly carries.
/// </summary>
/// <param name="Kind">The explicit "what is this" marker for the source grammar.</param>
/// <param name="Frame">Local frame origin and basis expressed in metres.</param>
/// <param name="SizesMetres">Nominal X/Y/Z sizes in metres relative to <paramref name="Frame"/>.</param>
/// <param name="ToleranceMetres">Linear tolerance in metres recorded for the source payload.</param>
/// <param name="Appearance">Optional appearance of the source geometry.</param>
public sealed record EditableSource(
    SourceGeometryKind Kind,
    SourceFrame Frame,
    Vertex3 SizesMetres,
    double ToleranceMetres,
    SourceAppearance? Appearance)
{
    /// <summary>Schema version, emitted unconditionally for this grammar.</summary>
    public int Version => 1;

    /// <summary>
    /// Versioned analytic member metadata, when present. The field is optional for
    /// compatibility with geometry-only sources.
    /// </summary>
    public AnalyticMember? Member { get; init; }

    /// <summary>
    /// Which representation lane this source payload routes through:
    /// an architectural lane when a stair part, door, window, ramp, roof, ceiling,
    /// floor or wall payload is carried (checked in that order),
    /// <c>Analytic</c> when only <see cref="Member"/> is populated, and
    /// <c>Affine</c> otherwise.
    /// </summary>
    public string Lane
    {
        // Lane is derived on every read and has no JsonIgnore, so System.Text.Json writes it out;
        // being get-only, it is skipped on deserialization and recomputed from the payloads.
        get
        {
            // The first non-null payload decides the lane, so this order is the tie-break. A stair
            // part wins over every other payload it might also carry.
            if (StairSource is not null)
            {
                return "ArchitecturalStairPart";
            }

            // Only Door routes here; a DoorSource set without Door does not change the lane.
            if (Door is not null)
            {
                return "ArchitecturalDoor";
            }

            // Likewise, WindowSource alone does not select this lane; Window must be set.
            if (Window is not null)
            {
                return "ArchitecturalWindow";
            }

            // Ramp is checked before roof, ceiling and floor. A source carrying both a ramp and a
            // floor panel routes as a ramp, while PanelConstruction and BaseLevel take the floor
            // panel first. RampAssemblies never affects the lane.
            if (RampConstruction is not null)
            {
                return "ArchitecturalRamp";
            }

            if (RoofConstruction is not null)
            {
                return "ArchitecturalRoof";
            }

            if (CeilingConstruction is not null)
            {
                return "ArchitecturalCeiling";
            }

            if (FloorConstruction is not null)
            {
                return "ArchitecturalFloor";
            }

            // Wall is the last architectural check, so a wall assembly is outranked by any door,
            // window, stair or panel payload on the same source.
            if (WallConstruction is not null)
            {
                return "ArchitecturalWall";
            }

            // Member decides only when no architectural payload is set; a source with both Member
            // and a wall assembly still routes as ArchitecturalWall.
            return Member is not null ? "Analytic" : "Affine";
        }
    }

    /// <summary>
    /// Versioned wall assembly carried only by the ArchitecturalWall lane.
    /// Null for every non-wall source.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalWallConstruction? WallConstruction { get; init; }

    /// <summary>Versioned panel assembly for floors.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalPanelConstruction? FloorConstruction { get; init; }

    /// <summary>Versioned panel assembly for ceilings.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalPanelConstruction? CeilingConstruction { get; init; }

    /// <summary>Versioned panel assembly for roofs.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalPanelConstruction? RoofConstruction { get; init; }

    /// <summary>Versioned panel assembly for ramps.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalPanelConstruction? RampConstruction { get; init; }

    /// <summary>Versioned ramp assemblies.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ArchitecturalRampAssembly>? RampAssemblies { get; init; }

    /// <summary>
    /// Versioned first-class window object, present iff this source is
    /// routed through the <c>ArchitecturalWindow</c> lane (<see cref="Lane"/>).
    /// Null for every non-window source.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalWindow? Window { get; internal init; }

    /// <summary>Authored source information for windows.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalWindowSource? WindowSource { get; internal init; }

    /// <summary>
    /// Versioned first-class door object (<c>ArchitecturalDoor</c> lane,
    /// <see cref="Lane"/>), mirroring <see cref="Window"/>; null for every non-door source.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalDoor? Door { get; internal init; }

    /// <summary>Authored source information for doors; mirrors <see cref="WindowSource"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalDoorSource? DoorSource { get; internal init; }

    /// <summary>
    /// Source information for a stair part; present iff this source is routed
    /// through the <c>ArchitecturalStairPart</c> lane.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalStairSource? StairSource { get; internal init; }

    /// <summary>Panel assembly for first-class panel lanes.</summary>
    [JsonIgnore]
    public ArchitecturalPanelConstruction? PanelConstruction => FloorConstruction ?? CeilingConstruction ?? RoofConstruction ?? RampConstruction;

    /// <summary>
    /// Base level of the source, taken from the panel assembly when present,
    /// otherwise from the analytic member.
    /// </summary>
    [JsonIgnore]
    public SourceLevel? BaseLevel =>
        PanelConstruction?.Level is { } panelLevel
            ? panelLevel
            : Member?.BaseLevel;

    /// <summary>
    /// True when the part's axis/box frames were derived from placement metadata,
    /// not inferred from bounding-box size alone.
    /// </summary>
    public bool LocalAxes { get; init; }
}
