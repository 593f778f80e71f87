/*
 * Reads door ownership definitions stored as JSON text and applies per-object door state
 * overrides. Read checks the raw text against a length cap, a nesting depth, a door count limit,
 * each entry's IsValid and unique Ids, and any failure becomes one InvalidOperationException.
 * ReadEffective finds each door's object by Id. Where that object carries a DoorState whose digest
 * matches the current definition, it swaps in the overlay, provided the overlay keeps the same
 * identity and part lists.
 */
using Rhino.DocObjects;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using System.Text.Json;
using System.Text;

namespace RhinoIfcViewer;

internal static class RhinoDoorSettings {
    internal const string Key = "BrasaVan.Doors.v1";
    internal const int CharacterLimit = 262_144;
    internal const string OverrideKey = "BrasaVan.DoorState.v1";
    /// <summary>
    /// SHA-256 hex of the definition's UTF-8 JSON, so any serialized change to a definition makes
    /// older DoorState overrides stale.
    /// </summary>
    internal static string DefinitionDigest(ArchitecturalDoor definition) => CryptographyCompatibility.Sha256Hex(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(definition)));

    internal static IReadOnlyList<ArchitecturalDoor> ReadEffective(Rhino.RhinoDoc document, string? raw) => Array.AsReadOnly(Read(raw).Select(definition => {
        var part = document.Objects.FindId(definition.Id);
        var userRaw = part?.Attributes.GetUserString(OverrideKey);
        if (userRaw is null) return definition;
        if (userRaw.Length > 16_384) throw new InvalidOperationException("Door update metadata exceeds its limit.");
        var state = JsonSerializer.Deserialize<DoorState>(userRaw, new JsonSerializerOptions { MaxDepth = 8 });
        if (state is null) throw new InvalidOperationException("Invalid door update metadata.");
        // A digest mismatch means the override belongs to another definition, so the stored one is
        // kept without error.
        if (state.RegistryDigest != DefinitionDigest(definition)) return definition;
        var overlay = state.Definition;
        // The overlay may change other fields but not Id, opening, name, operation, or any part
        // list or its order. A difference here throws instead of falling back.
        if (overlay is null || !overlay.IsValid() || overlay.Id != definition.Id || overlay.OpeningId != definition.OpeningId || overlay.Name != definition.Name || overlay.Operation != definition.Operation ||
            !overlay.FramePartIds.SequenceEqual(definition.FramePartIds) || !overlay.GlazingPartIds.SequenceEqual(definition.GlazingPartIds) || !overlay.LeafPartIds.SequenceEqual(definition.LeafPartIds) || !overlay.HardwarePartIds.SequenceEqual(definition.HardwarePartIds))
            throw new InvalidOperationException("Door update metadata changed source ownership.");
        return overlay;
    }).ToArray());
    internal static IReadOnlyList<ArchitecturalDoor> Read(string? raw) {
        // No stored text means no doors, not an error.
        if (raw is null) return Array.Empty<ArchitecturalDoor>();
        if (raw.Length > CharacterLimit) throw new InvalidOperationException("Door ownership data exceeds the document limit.");
        try {
            var doors = JsonSerializer.Deserialize<ArchitecturalDoor[]>(raw, new JsonSerializerOptions { MaxDepth = 8 });
            // row?.IsValid() == true rejects null entries as well as invalid ones. Duplicate Ids
            // show up as a distinct count below the array length.
            if (doors is not null && doors.Length <= ArchitecturalDoor.MaximumDoors && doors.All(static row => row?.IsValid() == true) && doors.Select(static row => row.Id).Distinct().Count() == doors.Length) return Array.AsReadOnly(doors);
        } catch (JsonException) { }
        throw new InvalidOperationException("The document's door ownership definition is invalid.");
    }

    internal sealed record DoorState(string RegistryDigest, ArchitecturalDoor Definition);
}
