/*
 * Parses the roof assembly registry through RhinoEditableSourceReader.ReadConfiguration, returns
 * an empty list for null text, and otherwise returns a read-only wrapper over the parsed array.
 */
using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

internal static class RhinoRoofAssemblySettings
{
    internal const string Key = "BrasaVan.RoofAssemblies.v1";
    internal static IReadOnlyList<ArchitecturalRoofAssembly> Read(string? raw)
    {
        if (raw is null) return Array.Empty<ArchitecturalRoofAssembly>();
        var value = RhinoEditableSourceReader.ReadConfiguration<ArchitecturalRoofAssembly[]>(raw);
        // Rejects null entries, invalid entries and names that repeat ignoring case, so "Flat" and
        // "flat" count as duplicates.
        if (value is null || value.Any(assembly => assembly is null || !assembly.IsValid()) ||
            value.Select(assembly => assembly.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Length)
            throw new InvalidOperationException("The document's authored roof assemblies are invalid. Restore their configuration before exporting.");
        return Array.AsReadOnly(value);
    }
}
