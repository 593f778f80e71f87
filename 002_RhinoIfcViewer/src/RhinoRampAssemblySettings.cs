/*
 * Reads a JSON ramp assembly registry and applies per-object edited ramp state stored in the user
 * strings of Rhino objects. Read parses the registry text and passes the array through
 * ArchitecturalRampAssembly.Paths. ReadEffective groups the registry by the object Id keys that
 * Paths returns and looks up each object in the document. It accepts an object's stored state only
 * when that state was written against the same registry text, as matched by digest. Accepted state
 * must leave fixed fields unchanged, and every object covering one assembly must store identical
 * JSON for it.
 */
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

internal static class RhinoRampAssemblySettings
{
    internal const string Key = "BrasaVan.RampAssemblies.v1";
    internal const string OverrideKey = "BrasaVan.RampAssemblyState.v1";
    /// <summary>
    /// Hex SHA-256 of the UTF-8 bytes of the exact registry text, so any change to that text makes
    /// previously stored state stale.
    /// </summary>
    internal static string Digest(string raw) => CryptographyCompatibility.Sha256Hex(Encoding.UTF8.GetBytes(raw));

    /// <summary>
    /// Shape of the JSON stored under OverrideKey on each part: the digest of the registry it was
    /// written against, plus that part's edited assemblies.
    /// </summary>
    internal sealed record State(string RegistryDigest, IReadOnlyList<ArchitecturalRampAssembly> Assemblies);

    internal static IReadOnlyList<ArchitecturalRampAssembly> Read(string? raw)
    {
        if (raw is null) return Array.Empty<ArchitecturalRampAssembly>();
        // Length counts UTF-16 characters, so text longer than 1,048,576 characters is rejected
        // before parsing.
        if (raw.Length > 1024 * 1024) throw new InvalidOperationException("Ramp registry exceeds its limit.");
        var value = JsonSerializer.Deserialize<ArchitecturalRampAssembly[]>(raw, new JsonSerializerOptions { MaxDepth = 12 })
            ?? throw new InvalidOperationException("Invalid ramp registry.");
        ArchitecturalRampAssembly.Paths(value); return value;
    }

    internal static IReadOnlyList<ArchitecturalRampAssembly> ReadEffective(
        RhinoDoc document, string? raw, string? repairGroup = null, bool allowMissing = false)
    {
        var registry = Read(raw);
        // Without a registry there is nothing to overlay, so no document lookups happen.
        if (raw is null) return registry;
        var sourcePaths = ArchitecturalRampAssembly.Paths(registry);
        var expectedDigest = Digest(raw);
        // ToDictionary throws if two registry entries share an Id.
        var effective = registry.ToDictionary(a => a.Id);
        // Maps each assembly Id to the JSON of its first accepted edit, so later parts covering
        // the same assembly can be compared against it.
        var shared = new Dictionary<Guid, string>();
        foreach (var entry in sourcePaths)
        {
            var part = document.Objects.FindId(entry.Key);
            if (part is null)
            {
                // A missing part is tolerated when allowMissing is set, or when repairGroup
                // matches the Name of the first assembly on its path, ignoring case.
                if (allowMissing || string.Equals(
                    repairGroup, entry.Value[0].Name, StringComparison.OrdinalIgnoreCase)) continue;
                throw new InvalidOperationException("An owned ramp part is missing.");
            }
            var stateJson = part.Attributes.GetUserString(OverrideKey);
            if (stateJson is null) continue;
            if (stateJson.Length > 128 * 1024) throw new InvalidOperationException("Ramp state exceeds its limit.");
            var state = JsonSerializer.Deserialize<State>(
                stateJson, new JsonSerializerOptions { MaxDepth = 12 })
                ?? throw new InvalidOperationException("Invalid native ramp state.");
            // State written against different registry text is skipped silently, and the registry
            // values stand.
            if (state.RegistryDigest != expectedDigest) continue;
            if (state.Assemblies is null || state.Assemblies.Count != entry.Value.Count)
                throw new InvalidOperationException("Ramp path changed.");
            foreach (var source in entry.Value)
            {
                var edited = state.Assemblies.SingleOrDefault(a => a.Id == source.Id);
                // Origin Z and any fields not listed here may differ from the registry; everything
                // compared here must match exactly.
                if (edited is null || edited.TypeId != source.TypeId || edited.Name != source.Name
                    || !edited.PanelIds.SequenceEqual(source.PanelIds)
                    || !edited.ChildIds.SequenceEqual(source.ChildIds)
                    || edited.Frame.XAxis != source.Frame.XAxis || edited.Frame.YAxis != source.Frame.YAxis
                    || edited.Frame.ZAxis != source.Frame.ZAxis || edited.Frame.OriginMetres.X != source.Frame.OriginMetres.X
                    || edited.Frame.OriginMetres.Y != source.Frame.OriginMetres.Y)
                    throw new InvalidOperationException("Ramp state changed native ownership or fixed axes.");
                var serialised = JsonSerializer.Serialize(edited);
                // Example: if parts A and B both cover assembly X and store differing JSON for it,
                // the second one read throws.
                if (shared.TryGetValue(edited.Id, out var previous) && previous != serialised)
                    throw new InvalidOperationException("Ramp members disagree about their assembly datum.");
                shared[edited.Id] = serialised;
                effective[edited.Id] = edited;
            }
        }
        // Keeps registry order; every Id is present because effective was built from the registry.
        var result = registry.Select(a => effective[a.Id]).ToArray();
        ArchitecturalRampAssembly.Paths(result);
        return result;
    }
}
