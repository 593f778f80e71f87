/*
 * Keeps a registry of stair assemblies as JSON and rebuilds each assembly's effective definition
 * from the native Rhino objects it names. Read parses and checks a registry string.
 * ReadEffectiveMetadata lays per-part override state over each part; that state is a user string
 * under OverrideKey and is bound to a SHA-256 digest of the registry entry.
 * ReadEffectiveDefinition measures every part in the stair frame and moves the frame origin when
 * all parts moved together. ReadEffective runs this chain for each stair in a raw registry, and
 * every rejection raises InvalidOperationException.
 */
using System.Text.Json;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoIfcViewer;

internal static class RhinoStairSettings
{
    internal const string Key = "BrasaVan.Stairs.v1";
    internal const string OverrideKey = "BrasaVan.StairPartState.v1";
    /// <summary>
    /// Hashes the UTF-8 JSON of one definition. Override state saved against another serialization
    /// has a different digest, so ReadEffectiveMetadata skips it.
    /// </summary>
    internal static string Digest(ArchitecturalStair definition) =>
        CryptographyCompatibility.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(definition)));
    /// <summary>
    /// After the 128-entry check, the serialized text goes back through Read, so any string
    /// returned here passes every registry check.
    /// </summary>
    internal static string SerializeRegistry(IReadOnlyList<ArchitecturalStair> definitions)
    {
        if (definitions.Count > 128) throw new InvalidOperationException("Stair configuration exceeds the document's assembly limit.");
        var value = JsonSerializer.Serialize(definitions);
        Read(value);
        return value;
    }
    internal static IReadOnlyList<ArchitecturalStair> Read(string? raw)
    {
        if (raw is null) return [];
        // The raw length is limited before any parsing.
        if (raw.Length > 1_048_576) throw new InvalidOperationException("Stair configuration exceeds its document limit.");
        try
        {
            var stairs = JsonSerializer.Deserialize<ArchitecturalStair[]>(raw, new JsonSerializerOptions { MaxDepth = 14 });
            // The array must be non-null, no longer than MaximumStairs, and hold only valid stairs
            // with unique ids. Part ids must also be unique across all stairs: parts A,B in one
            // stair and A,C in another give 3 distinct ids against a sum of 4, so the registry is
            // rejected.
            if (stairs is { Length: <= ArchitecturalStair.MaximumStairs } &&
                stairs.All(value => value is not null && value.IsValid()) &&
                stairs.Select(value => value.Id).Distinct().Count() == stairs.Length &&
                stairs.SelectMany(value => value.Parts.Select(part => part.Id)).Distinct().Count() ==
                    stairs.Sum(value => value.Parts.Count))
                return Array.AsReadOnly(stairs);
        }
        catch (JsonException) { }
        // A null result, a failed check or a JsonException all end here. Only a null raw string
        // gives an empty list.
        throw new InvalidOperationException("The native stair ownership definition is invalid.");
    }
    internal static IReadOnlyList<ArchitecturalStair> ReadEffective(RhinoDoc document, string? raw) =>
        Array.AsReadOnly(Read(raw).Select(original => ReadEffectiveDefinition(document, original)).ToArray());
    /// <summary>
    /// With allowMissing, a part whose native object is gone keeps its registry values. Otherwise a
    /// missing or unowned object throws.
    /// </summary>
    internal static ArchitecturalStair ReadEffectiveMetadata(RhinoDoc document, ArchitecturalStair original, bool allowMissing = false)
    {
        var levels = original.Levels.ToList();
        var digest = Digest(original);
        var frame = original.Frame;
        var baseStorey = original.BaseStoreyId;
        // The first flight carries the assembly's frame, storey and datum overrides.
        var firstFlightId = original.Parts.First(part => part.Role == ArchitecturalStairRole.Flight).Id;
        var parts = new List<ArchitecturalStairPart>();
        foreach (var sourcePart in original.Parts)
        {
            var native = document.Objects.FindId(sourcePart.Id);
            if (native is null && allowMissing) { parts.Add(sourcePart); continue; }
            if (native is null || !RhinoWindowSettings.IsOwned(native))
                throw new InvalidOperationException("A native stair part is missing, locked or unowned.");
            var part = sourcePart;
            var raw = native.Attributes.GetUserString(OverrideKey);
            if (raw is not null)
            {
                if (raw.Length > 16_384) throw new InvalidOperationException("Stair state exceeds its part limit.");
                // JSON text "null" deserializes to null and is rejected.
                var state = JsonSerializer.Deserialize<PartState>(raw, new JsonSerializerOptions { MaxDepth = 12 }) ??
                    throw new InvalidOperationException("Invalid stair part state.");
                if (state.RegistryDigest == digest)
                {
                    // An override may not change a part's id, role, riser count or tread count.
                    // Only the first flight may carry a frame, base storey or datum; anything else
                    // throws.
                    if (state.Part is not null &&
                        state.Part.Id == sourcePart.Id && state.Part.Role == sourcePart.Role &&
                        state.Part.RiserCount == sourcePart.RiserCount && state.Part.TreadCount == sourcePart.TreadCount &&
                        (sourcePart.Id == firstFlightId ||
                         (state.AssemblyFrame is null && state.BaseStoreyId is null && state.Datum is null)))
                    {
                        part = state.Part;
                        if (sourcePart.Id == firstFlightId)
                        {
                            frame = state.AssemblyFrame ?? frame;
                            baseStorey = state.BaseStoreyId ?? baseStorey;
                            if (state.Datum is { } datum)
                            {
                                // The datum must name the effective base storey. It is rejected if
                                // a catalogued level shares its id but differs, or shares its
                                // level name under another id.
                                if (datum.Id != baseStorey || levels.Any(existing =>
                                        existing.Id == datum.Id && existing.Level != datum.Level ||
                                        existing.Level.Name == datum.Level.Name && existing.Id != datum.Id))
                                    throw new InvalidOperationException("A stair destination datum conflicts with its native catalogue.");
                                // A matching datum that is already catalogued is not added twice.
                                if (levels.All(existing => existing.Id != datum.Id)) levels.Add(datum);
                            }
                        }
                    }
                    else throw new InvalidOperationException("Stair state changed native source membership.");
                }
            }
            parts.Add(part);
        }
        var effective = original with
        {
            Frame = frame, BaseStoreyId = baseStorey, Parts = parts,
            Levels = levels
        };
        // The merged record is validated as a whole, because parts and levels were replaced
        // independently.
        if (!effective.IsValid()) throw new InvalidOperationException("Effective stair metadata is invalid.");
        return effective;
    }
    internal static ArchitecturalStair ReadEffectiveDefinition(RhinoDoc document, ArchitecturalStair original)
    {
        // Converts model units to metres; a millimetre document gives 0.001.
        var scaleToMetre = RhinoMath.UnitScale(document.ModelUnitSystem, UnitSystem.Meters);
        // Tolerance is in metres with a floor of 0.0001. For example, 0.01 mm in a millimetre
        // model is 0.00001 m and is raised to 0.0001.
        var tolerance = Math.Max(document.ModelAbsoluteTolerance * scaleToMetre, 0.0001);
        bool Same(double value, double expected) => Math.Abs(value - expected) <= tolerance;
        var effective = ReadEffectiveMetadata(document, original);
        var frame = effective.Frame;
        var parts = effective.Parts;
        // The frame is stored in metres, so the origin is divided back into model units. The axes
        // are direction vectors and need no scaling.
        var plane = new Plane(
            new Point3d(
                frame.OriginMetres.X / scaleToMetre,
                frame.OriginMetres.Y / scaleToMetre,
                frame.OriginMetres.Z / scaleToMetre),
            new Vector3d(
                frame.XAxis.X,
                frame.XAxis.Y,
                frame.XAxis.Z),
            new Vector3d(
                frame.YAxis.X,
                frame.YAxis.Y,
                frame.YAxis.Z));
        // Holds the first part's offset; every later part must match it.
        Vertex3? sharedShift = null;
        foreach (var part in parts)
        {
            // ReadEffectiveMetadata has already thrown for missing objects, so each lookup here
            // finds one.
            var bounds = RhinoEditableSourceReader.BoundsInPlane(
                document.Objects.FindId(part.Id).Geometry, plane);
            var actualMin = new Vertex3(
                bounds.Min.X * scaleToMetre, bounds.Min.Y * scaleToMetre, bounds.Min.Z * scaleToMetre);
            var actualMax = new Vertex3(
                bounds.Max.X * scaleToMetre, bounds.Max.Y * scaleToMetre, bounds.Max.Z * scaleToMetre);
            // Offset of the measured minimum corner from the stored reference, in frame-local
            // metres.
            var shift = new Vertex3(
                actualMin.X - part.ReferenceMin.X, actualMin.Y - part.ReferenceMin.Y,
                actualMin.Z - part.ReferenceMin.Z);
            // Each part's extent must equal its reference extent on all three axes, and its offset
            // must equal the first part's. Two parts both moved 0.5 m along local X pass. Moving
            // one of them alone, or stretching it, fails.
            if (!bounds.IsValid || !Same(actualMax.X - actualMin.X, part.ReferenceMax.X - part.ReferenceMin.X) ||
                !Same(actualMax.Y - actualMin.Y, part.ReferenceMax.Y - part.ReferenceMin.Y) ||
                !Same(actualMax.Z - actualMin.Z, part.ReferenceMax.Z - part.ReferenceMin.Z) ||
                (sharedShift is { } firstShift && (!Same(firstShift.X, shift.X) ||
                 !Same(firstShift.Y, shift.Y) || !Same(firstShift.Z, shift.Z))))
                throw new InvalidOperationException("Stair geometry changed outside its verified connected layout. Reconfigure it before exporting.");
            sharedShift ??= shift;
        }
        // A shared offset longer than the tolerance moves the origin along the frame axes. With
        // XAxis (0,1,0), an offset of (2,0,0) adds (0,2,0) to the origin.
        if (sharedShift is { } translation &&
            Math.Sqrt(translation.X * translation.X + translation.Y * translation.Y + translation.Z * translation.Z) > tolerance)
            effective = effective with { Frame = frame with
            {
                OriginMetres = new Vertex3(
                    frame.OriginMetres.X + frame.XAxis.X * translation.X + frame.YAxis.X * translation.Y + frame.ZAxis.X * translation.Z,
                    frame.OriginMetres.Y + frame.XAxis.Y * translation.X + frame.YAxis.Y * translation.Y + frame.ZAxis.Y * translation.Z,
                    frame.OriginMetres.Z + frame.XAxis.Z * translation.X + frame.YAxis.Z * translation.Y + frame.ZAxis.Z * translation.Z)
            } };
        return effective;
    }
    /// <summary>
    /// JSON shape of a part's override user string, tied to the registry entry by RegistryDigest.
    /// </summary>
    internal sealed record PartState(
        string RegistryDigest, ArchitecturalStairPart Part, SourceFrame? AssemblyFrame,
        Guid? BaseStoreyId, ArchitecturalPanelLevel? Datum = null);
}
