/*
 * Describes a window placed in a host opening, with its type, partition layout, frame and glazing
 * part ids, and optional type appearances, and checks that these fit together. The part lists are
 * copied when set. IsValid checks that the ids are non-empty and distinct, that the names are set,
 * that the glazing count matches the partition, and that the part-count limits hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrasaVan.Integration.Models;

public sealed record ArchitecturalWindow(
    Guid Id,
    string Name,
    Guid TypeId,
    string TypeName,
    ArchitecturalWindowPartition Partition,
    Guid HostId,
    Guid OpeningId)
{
    public const int MaximumWindows = 256;
    public const int MaximumParts = 32;
    private IReadOnlyList<Guid> _frame = [];
    private IReadOnlyList<Guid> _glazing = [];

    public IReadOnlyList<Guid> FramePartIds
    {
        get => _frame;
        // Copies the given sequence into a new read-only array, so later changes to the caller's
        // collection do not reach the record; null becomes an empty list.
        init => _frame = value is null ? [] : Array.AsReadOnly(value.ToArray());
    }

    public IReadOnlyList<Guid> GlazingPartIds
    {
        get => _glazing;
        init => _glazing = value is null ? [] : Array.AsReadOnly(value.ToArray());
    }

    /// <summary>
    /// Defaults to null despite the non-nullable type; a null value is left out of the serialized
    /// JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceAppearance TypeFrameAppearance
    {
        get;
        init;
    } = null!;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SourceAppearance TypeGlazingAppearance
    {
        get;
        init;
    } = null!;

    public bool IsValid()
    {
        // Maps the partition to the exact number of glazing parts it needs; any other partition
        // gives 0 and fails validation.
        var expected = Partition switch
        {
            ArchitecturalWindowPartition.Single => 1,
            ArchitecturalWindowPartition.DoubleVertical or ArchitecturalWindowPartition.DoubleHorizontal => 2,
            ArchitecturalWindowPartition.DoubleHungDouble => 4,
            _ => 0,
        };
        if (Id == Guid.Empty || HostId == Guid.Empty || OpeningId == Guid.Empty || TypeId == Guid.Empty ||
            new HashSet<Guid> { Id, HostId, OpeningId, TypeId }.Count != 4 ||
            string.IsNullOrWhiteSpace(Name) || Name.Length > 128 ||
            string.IsNullOrWhiteSpace(TypeName) || TypeName.Length > 128 ||
            expected == 0 || GlazingPartIds.Count != expected)
            return false;
        var frameCount = FramePartIds.Count;
        // Frame and glazing parts share the 32-part cap; DoubleHungDouble's 4 glazing parts, for
        // example, leave room for at most 28 frame parts. The window's own Id must also be one of
        // the frame parts.
        if (frameCount is 0 or > MaximumParts || FramePartIds.Count + GlazingPartIds.Count > MaximumParts ||
            !FramePartIds.Contains(Id))
            return false;
        // Id is in the frame list, so the distinctness check also keeps it out of the glazing
        // list.
        var ids = FramePartIds.Concat(GlazingPartIds).ToArray();
        return ids.All(id => id != Guid.Empty && id != HostId && id != OpeningId && id != TypeId) &&
               ids.Distinct().Count() == ids.Length;
    }
}
