/*
 * Describes one stair part and validates it on its own. The reference box must be finite and have
 * positive extent on every axis. Step data depends on the role: flights must carry riser and tread
 * counts and sizes, and any other role must leave all four null.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using BrasaVan.Integration.Compatibility;

namespace BrasaVan.Integration.Models;

/// <summary>One immutable part within a component-scoped architectural stair assembly.
/// Reference Min/Max are preserved as source evidence only and never grant Stair,
/// landing, Level, or Level-anchor authority.</summary>
public sealed record ArchitecturalStairPart(
    Guid Id, ArchitecturalStairRole Role, Guid TypeId, string TypeName,
    Vertex3 ReferenceMin, Vertex3 ReferenceMax,
    int? RiserCount = null, int? TreadCount = null,
    double? RiserM = null, double? TreadM = null)
{
    /// <summary>
    /// Flights allow RiserCount equal to TreadCount or one more. For example, 13 risers with 12
    /// treads passes, 13 with 13 passes, and 14 with 12 fails. This is why risers may reach 513
    /// while treads stop at 512.
    /// </summary>
    public bool IsValid()
        => Id != Guid.Empty
           && TypeId != Guid.Empty
           && Id != TypeId
           && Enum.IsDefined(typeof(ArchitecturalStairRole), Role)
           && !string.IsNullOrWhiteSpace(TypeName) && TypeName.Length <= 128
           && new[] { ReferenceMin.X, ReferenceMin.Y, ReferenceMin.Z, ReferenceMax.X, ReferenceMax.Y, ReferenceMax.Z }
               .All(NumericCompatibility.IsFinite)
           && ReferenceMax.X > ReferenceMin.X
           && ReferenceMax.Y > ReferenceMin.Y
           && ReferenceMax.Z > ReferenceMin.Z
           && (Role == ArchitecturalStairRole.Flight
               ? RiserCount is >= 2 and <= 513 && TreadCount is >= 2 and <= 512
                 && RiserCount is not null && TreadCount is not null
                 && (RiserCount == TreadCount || RiserCount == TreadCount + 1)
                 && RiserM is > 0d && TreadM is > 0d
                 && NumericCompatibility.IsFinite(RiserM.Value)
                 && NumericCompatibility.IsFinite(TreadM.Value)
               : RiserCount is null && TreadCount is null && RiserM is null && TreadM is null);

    // Candidate-only presentation evidence: omitted from JSON when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceAppearance? TypeAppearance { get; init; }
    /// <summary>
    /// IsValid examines neither TypeAppearance nor Walking, so they have no effect on validity.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchitecturalStairRun? Walking { get; init; }
}
