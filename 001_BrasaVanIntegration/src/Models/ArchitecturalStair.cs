/*
 * Describes one stair assembly with its parts and storey levels, and checks them together. Parts
 * and Levels are copied into read-only arrays when initialised. IsValid combines the assembly's
 * own identity and frame checks with each part's IsValid. It also checks rules across the set:
 * parts and levels have unique ids, and the base storey, plus the top storey when given, must
 * resolve to a listed level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

/// <summary>One immutable component-scoped architectural stair assembly.</summary>
public sealed record ArchitecturalStair(Guid Id, Guid TypeId, string Name, SourceFrame Frame, Guid BaseStoreyId)
{
    /// <summary>
    /// This cap limits the counts of both Parts and Levels in IsValid.
    /// </summary>
    public const int MaximumParts = 128;
    public const int MaximumStairs = 128;
    private IReadOnlyList<ArchitecturalStairPart> _parts = [];
    private IReadOnlyList<ArchitecturalPanelLevel> _levels = [];

    public IReadOnlyList<ArchitecturalStairPart> Parts
    {
        get => _parts;
        // ToArray copies the caller's sequence, so later edits to that list leave the record
        // unchanged; null becomes an empty list.
        init => _parts = Array.AsReadOnly((value ?? []).ToArray());
    }

    public IReadOnlyList<ArchitecturalPanelLevel> Levels
    {
        get => _levels;
        init => _levels = Array.AsReadOnly((value ?? []).ToArray());
    }

    public Guid? TopStoreyId { get; init; }

    public bool IsValid()
        => Id != Guid.Empty
           && TypeId != Guid.Empty
           && Id != TypeId
           && !string.IsNullOrWhiteSpace(Name) && Name.Length <= 256
           && Frame is not null
           && ReverseSync.SourceAffine.ValidFrame(Frame)
           && Math.Abs(Frame.ZAxis.Z - 1d) < 1e-8
           && Parts.Count is > 0 and <= MaximumParts
           && Parts.All(part =>
               part is not null
               && part.IsValid()
               && part.Id != Id && part.Id != TypeId
               && part.TypeId != Id && part.TypeId != TypeId)
           && Parts.Select(part => part.Id).Distinct().Count() == Parts.Count
           && Parts.Count(part => part.Role == ArchitecturalStairRole.Flight) is 1 or 2
           && Levels.Count is > 0 and <= MaximumParts
           && Levels.All(level =>
               level is not null
               && level.Id != Guid.Empty
               && level.Level is not null
               && !string.IsNullOrWhiteSpace(level.Level.Name) && level.Level.Name.Length <= 256
               && Compatibility.NumericCompatibility.IsFinite(level.Level.ElevationMetres))
           && Levels.Select(level => level.Id).Distinct().Count() == Levels.Count
           && Levels.Select(level => level.Level.Name).Distinct(StringComparer.Ordinal).Count() == Levels.Count
           && Levels.Any(level => level.Id == BaseStoreyId)
           && (TopStoreyId is null || Levels.Any(level => level.Id == TopStoreyId));
}
