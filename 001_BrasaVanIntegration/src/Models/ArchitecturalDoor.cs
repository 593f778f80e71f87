/*
 * Describes a door record whose component id lists are copied on init into read-only arrays, so
 * later changes to the caller's lists do not reach the record. Parts tags each id with its role in
 * group order, ComponentIds drops the roles, and IsValid checks the key ids, names, operation and
 * those parts together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrasaVan.Integration.Models;

/// <summary>
/// Component references are enumerated in a fixed order:
/// frame, leaf, optional second leaf, glazing, hardware.
/// </summary>
public sealed record ArchitecturalDoor(
    Guid Id,
    string Name,
    Guid TypeId,
    string TypeName,
    ArchitecturalDoorOperation Operation,
    Guid HostId,
    Guid OpeningId)
{
    public const int MaximumDoors = 256;
    /// <summary>
    /// Caps the total id count across all four groups, as checked in IsValid.
    /// </summary>
    public const int MaximumParts = 32;

    public IReadOnlyList<Guid> FramePartIds { get => _frame; init => _frame = Copy(value); }
    public IReadOnlyList<Guid> LeafPartIds { get => _leaves; init => _leaves = Copy(value); }
    public IReadOnlyList<Guid> GlazingPartIds { get => _glazing; init => _glazing = Copy(value); }
    public IReadOnlyList<Guid> HardwarePartIds { get => _hardware; init => _hardware = Copy(value); }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, SourceAppearance> TypeAppearances { get; init; }

    /// <summary>
    /// Default to empty so a group that is never initialized enumerates as nothing instead of null.
    /// </summary>
    private IReadOnlyList<Guid> _frame = Array.Empty<Guid>();
    private IReadOnlyList<Guid> _leaves = Array.Empty<Guid>();
    private IReadOnlyList<Guid> _glazing = Array.Empty<Guid>();
    private IReadOnlyList<Guid> _hardware = Array.Empty<Guid>();

    /// <summary>
    /// Null becomes an empty list; otherwise ToArray takes a snapshot, which is then wrapped
    /// read-only.
    /// </summary>
    private static IReadOnlyList<Guid> Copy(IReadOnlyList<Guid> ids)
        => ids is null ? Array.Empty<Guid>() : Array.AsReadOnly(ids.ToArray());

    internal IEnumerable<(Guid Id, string Role)> Parts()
        => FramePartIds.Select(id => (id, "Frame"))
            .Concat(LeafPartIds.Select(id => (id, "Leaf")))
            .Concat(GlazingPartIds.Select(id => (id, "Glazing")))
            .Concat(HardwarePartIds.Select(id => (id, "Hardware")));

    public IEnumerable<Guid> ComponentIds() => Parts().Select(part => part.Id);

    public bool IsValid()
    {
        // The set collapses equal ids, so a Count of 4 means the four key ids are pairwise
        // distinct.
        var unique = new HashSet<Guid> { Id, HostId, OpeningId, TypeId };
        // DoubleSwing needs exactly two leaves and every other operation needs one; the frame list
        // must also contain the door's own Id.
        if (Id == Guid.Empty || HostId == Guid.Empty || OpeningId == Guid.Empty || TypeId == Guid.Empty ||
            unique.Count != 4 ||
            string.IsNullOrWhiteSpace(Name) || Name.Length > 128 ||
            string.IsNullOrWhiteSpace(TypeName) || TypeName.Length > 128 ||
            !Enum.IsDefined(typeof(ArchitecturalDoorOperation), Operation) ||
            LeafPartIds.Count != (Operation == ArchitecturalDoorOperation.DoubleSwing ? 2 : 1) ||
            !FramePartIds.Contains(Id))
            return false;
        // For example, 3 frame, 1 leaf and 2 hardware ids give 6, which is within 32; if one id
        // appears in both frame and hardware, Distinct yields 5 and validation fails.
        var ids = ComponentIds().ToArray();
        return ids.Length <= MaximumParts &&
            ids.All(id => id != Guid.Empty && id != HostId && id != OpeningId && id != TypeId) &&
            ids.Distinct().Count() == ids.Length;
    }
}
