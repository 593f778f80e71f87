/*
 * Part of the reverse-sync writer: it watches Rhino document events, releases resources on
 * shutdown, and checks exported ramp and stair edits against what the document stores natively.
 * Each event handler acts only while `_active` is set. Handlers other than OnTransform also
 * require the event to come from the document whose serial is `_serial`, and they raise `_foreign`
 * to mark the session as touched by other work. OwnsCompleteRamps checks every prepared ramp row
 * against the baseline assembly string and stores per-row settings, then RetainsRampLandings
 * checks landings across every path that shares an affected root. RampTarget builds the final ramp
 * construction, and CurrentStair caches stair definitions read from the document string.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BrasaVan.Integration;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter : INativeReverseBinding, IDisposable
{
    /// <summary>
    /// A document event in the tracked document is accepted only during an undo that leaves units
    /// and absolute tolerance equal to the captured values, and only if RecoveryCount accepts one
    /// "document" recovery; anything else marks the session foreign.
    /// </summary>
    private void OnDocument(object? sender, DocumentEventArgs e)
    {
        if (!_active || e.DocumentSerialNumber != _serial)
            return;
        // Rhino records an undo of the initial baseline strings in the same undo record as the
        // geometry action. They are proven native-baseline restoration, not unrelated model work.
        if (_action != "undo" || _document.ModelUnitSystem != _units ||
            _document.ModelAbsoluteTolerance != _tolerance || !RecoveryCount("document", 1))
            _foreign = true;
    }

    /// <summary>
    /// Any unit change with scaling in the tracked document is treated as foreign, with no
    /// exception for undo.
    /// </summary>
    private void OnUnits(object? sender, UnitsChangedWithScalingEventArgs e)
    {
        if (_active && e.DocumentSerialNumber == _serial)
            _foreign = true;
    }

    private void OnLayer(object? sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
    {
        // A null document makes the null-conditional comparison false, so such layer events are
        // ignored.
        if (_active && e.Document?.RuntimeSerialNumber == _serial)
            _foreign = true;
    }

    private void OnDefinition(object? sender, Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs e)
    {
        if (_active && e.Document?.RuntimeSerialNumber == _serial)
            _foreign = true;
    }

    /// <summary>
    /// No document serial is checked here, so a transform in any document counts while the session
    /// is active.
    /// </summary>
    private void OnTransform(object? sender, Rhino.DocObjects.RhinoAfterTransformObjectsEventArgs e)
    {
        if (_active)
            _foreign = true;
    }

    public void Dispose()
    {
        // `_disposed` is set before the busy flag is touched, so a callback still running can
        // observe disposal.
        _disposed = true;
        // A COM callback can still be inside this method when Revit requests shutdown. Joining its
        // lock lets the callback either finish the committed Rhino operation or observe disposal.
        if (AtomicCompatibility.Or(ref _busy, 2) == 0)
            Release();
    }

    /// <summary>
    /// The nested finally blocks make each later cleanup run even if an earlier Dispose throws.
    /// </summary>
    private void Release()
    {
        try { _events.Dispose(); }
        finally
        {
            try { _originals.Dispose(); }
            finally
            {
                _descriptors.Clear();
                _ui.Dispose();
            }
        }
    }

    private bool OwnsCompleteRamps(IReadOnlyList<Prepared> rows)
    {
        // Keeps only panel targets whose construction role is a ramp flight, ramp landing or whole
        // ramp.
        Prepared[] ramps = rows.Where(row => row.Target is ArchitecturalPanelTarget
            { Construction.Role: ArchitecturalPanelRole.RampFlight or ArchitecturalPanelRole.RampLanding or ArchitecturalPanelRole.Ramp }).ToArray();
        if (ramps.Length == 0) return true;
        string? value = _document.Strings.GetValue("BrasaVan.RampAssemblies.v1");
        // Paths maps each ramp surface id to its ordered chain of assemblies, taken from the
        // stored baseline.
        IReadOnlyList<ArchitecturalRampAssembly> baseline = RhinoRampAssemblySettings.ReadEffective(
            _document, value, null, false);
        IReadOnlyDictionary<Guid, IReadOnlyList<ArchitecturalRampAssembly>> paths =
            ArchitecturalRampAssembly.Paths(baseline);
        Dictionary<Guid, ArchitecturalRampAssembly> edited = new();
        // Keyed by row id, this also records which surfaces belong to this transaction.
        Dictionary<Guid, ArchitecturalPanelConstruction> updated = ramps.ToDictionary(
            row => row.Id, row => ((ArchitecturalPanelTarget)row.Target!).Construction);
        foreach (Prepared prepared in ramps)
        {
            JsonElement geometry = prepared.State.GetProperty("geometry");
            ArchitecturalPanelConstruction construction = updated[prepared.Id];
            bool carried = geometry.TryGetProperty("assemblies", out JsonElement carriedAssemblies);
            // A surface on no path must not carry assemblies; if it carries none, there is nothing
            // to check.
            if (!paths.TryGetValue(prepared.Id, out IReadOnlyList<ArchitecturalRampAssembly>? original))
            {
                if (carried) return false;
                continue;
            }
            // Carried and baseline chains must have equal length, the stored string must exist,
            // and the row must still have panel settings.
            if (!carried || carriedAssemblies.GetArrayLength() != original.Count ||
                value is null ||
                PanelSettings(prepared.Attributes, construction.Role) is not { } current) return false;
            List<ArchitecturalRampAssembly> carriedAssembly = new();
            for (int index = 0; index < original.Count; index++)
            {
                ArchitecturalRampAssembly old = original[index];
                JsonElement part = carriedAssemblies[index];
                Vertex3 origin = Vector(part.GetProperty("origin"));
                // Ids, type ids and plan X/Y must match within `_scale * _tolerance`; only height
                // and storey may change, and the storey must be exported.
                if (ReverseDeltaProtocol.ReadIfcId(part.GetProperty("globalId")) != old.Id ||
                    ReverseDeltaProtocol.ReadIfcId(part.GetProperty("typeGlobalId")) != old.TypeId ||
                    Math.Abs(origin.X - old.Frame.OriginMetres.X) > _scale * _tolerance ||
                    Math.Abs(origin.Y - old.Frame.OriginMetres.Y) > _scale * _tolerance ||
                    !_panelStoreys.TryGetValue(part.GetProperty("storeyGlobalId").GetString()!, out ExportStoreyIdentity storey))
                    return false;
                // The rebuilt assembly keeps every baseline value except origin Z, storey id and
                // level.
                ArchitecturalRampAssembly assembly = old with
                {
                    Frame = old.Frame with
                    {
                        OriginMetres = old.Frame.OriginMetres with { Z = origin.Z }
                    },
                    StoreyId = storey.Id,
                    Level = storey.Level
                };
                // One assembly can lie on several paths; every row carrying it must produce the
                // same record, compared as serialized JSON.
                if (edited.TryGetValue(old.Id, out ArchitecturalRampAssembly? previous) &&
                    JsonSerializer.Serialize(previous) != JsonSerializer.Serialize(assembly)) return false;
                edited[old.Id] = assembly;
                carriedAssembly.Add(assembly);
            }
            // Revit 2027 maps the selected landing through the authored stack. Accept deliberate
            // object movement and the derived control change together; reject either side alone.
            if (carriedAssembly[0].StoreyId != construction.StoreyId) return false;
            // Example: if the first assembly's Z goes from 3.0 to 3.5, the delta is 0.5, so the
            // construction's reference Z must sit 0.5 above the current settings within tolerance.
            // A delta inside the band skips this check.
            double measuredDelta = carriedAssembly[0].Frame.OriginMetres.Z -
                original[0].Frame.OriginMetres.Z;
            if (Math.Abs(measuredDelta) > _scale * _tolerance &&
                Math.Abs(construction.ReferenceFrame.OriginMetres.Z -
                    current.ReferenceFrame.OriginMetres.Z - measuredDelta) > _scale * _tolerance) return false;
            // Settings store a digest of the stored string with the carried chain; text over 65536
            // characters rejects the edit.
            prepared.RampSettings = JsonSerializer.Serialize(
                new RhinoRampAssemblySettings.State(RhinoRampAssemblySettings.Digest(value),
                    carriedAssembly), JsonSerializerOptions.Default);
            if (prepared.RampSettings.Length > 65536) return false;
        }
        foreach (KeyValuePair<Guid, ArchitecturalRampAssembly> pair in edited)
        {
            // Single throws if the id is missing from the baseline or appears more than once.
            ArchitecturalRampAssembly old = baseline.Single(group => group.Id == pair.Key);
            ArchitecturalRampAssembly final = pair.Value;
            // For an assembly that really changed, every surface whose path uses it must be part
            // of this transaction.
            if (old.Frame != final.Frame || old.StoreyId != final.StoreyId || old.Level != final.Level)
            {
                // Path-local assembly editing is allowed.  A surface that depends on any edited
                // assembly makes the transaction generic, where Rhino has no routed arm semantics.
                if (paths.Any(path => path.Value.Any(group => group.Id == pair.Key)) &&
                    paths.Where(path => path.Value.Any(group => group.Id == pair.Key))
                        .Any(path => !updated.ContainsKey(path.Key))) return false;
            }
        }
        return RetainsRampLandings(paths, updated);
    }

    private bool RetainsRampLandings(IReadOnlyDictionary<Guid, IReadOnlyList<ArchitecturalRampAssembly>> paths,
        IReadOnlyDictionary<Guid, ArchitecturalPanelConstruction> updated)
    {
        // A root is the last assembly of a path; all paths sharing a root with an updated surface
        // are checked together, including unchanged ones.
        HashSet<Guid> affectedRoots = paths.Where(pair => updated.ContainsKey(pair.Key))
            .Select(pair => pair.Value.Last().Id).ToHashSet();
        foreach (IGrouping<Guid, KeyValuePair<Guid, IReadOnlyList<ArchitecturalRampAssembly>>> pathsByRoot
            in paths.Where(pair => affectedRoots.Contains(pair.Value.Last().Id)).GroupBy(pair => pair.Value.Last().Id))
        {
            Dictionary<Guid, ArchitecturalPanelConstruction> constructions = new();
            foreach (KeyValuePair<Guid, IReadOnlyList<ArchitecturalRampAssembly>> path in pathsByRoot)
            {
                // Constructions are read from the objects now in the document; a missing object or
                // non-ramp source rejects the edit.
                if (_document.Objects.FindId(path.Key) is not RhinoObject obj ||
                    RhinoEditableSourceReader.Read(obj, _document, false).RampConstruction is not { } construction)
                    return false;
                constructions.Add(path.Key, construction);
            }
            // Every flight or ramp is paired with every landing under the root; pairs where
            // neither owner changed are skipped.
            foreach (ArchitecturalPanelConstruction platform in constructions.Values.Where(panel =>
                         panel.Role is ArchitecturalPanelRole.RampFlight or ArchitecturalPanelRole.Ramp))
            {
                foreach (ArchitecturalPanelConstruction landing in constructions.Values.Where(panel =>
                             panel.Role == ArchitecturalPanelRole.RampLanding))
                {
                    if (!updated.ContainsKey(platform.OwnerId) && !updated.ContainsKey(landing.OwnerId))
                        continue;
                    ArchitecturalPanelConstruction platformAfter = updated.TryGetValue(platform.OwnerId,
                        out ArchitecturalPanelConstruction? changedPlatform) ? changedPlatform : platform;
                    ArchitecturalPanelConstruction landingAfter = updated.TryGetValue(landing.OwnerId,
                        out ArchitecturalPanelConstruction? changedLanding) ? changedLanding : landing;
                    if (!ArchitecturalRampGeometry.PreservesLanding(platform, landing,
                            platformAfter, landingAfter, _scale * _tolerance)) return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Measured values are scaled and must match metres within 1e-9. Example: outer max X 1.2 and
    /// thickness 0.2 require plane-local bounds of X 0 to 1.2 and Z −0.2 to 0.
    /// </summary>
    private bool MatchesRampBody(GeometryBase geometry, ArchitecturalPanelConstruction target)
    {
        bool Same(double measured, double metres) => Math.Abs((measured * _scale) - metres) <= 1e-9;
        // If no plane can be built from the reference frame, the body is treated as not matching.
        if (!RhinoEditableSourceReader.TryPlane(target.ReferenceFrame, _scale, out Plane plane)) return false;
        BoundingBox bounds = geometry.GetBoundingBox(plane);
        return bounds.IsValid && Same(bounds.Min.X, 0) && Same(bounds.Min.Y, 0) &&
               Same(bounds.Min.Z, -target.ThicknessMetres) && Same(bounds.Max.Z, 0) &&
               Same(bounds.Max.X, target.Outer.Max(point => point.X)) &&
               Same(bounds.Max.Y, target.Outer.Max(point => point.Y));
    }

    /// <summary>
    /// Unlike the checks above, failures here throw instead of returning false.
    /// </summary>
    private ArchitecturalPanelTarget RampTarget(JsonElement value, EditableSource source, ObjectAttributes attributes)
    {
        ArchitecturalPanelConstruction? baseline = source.RampConstruction;
        if (baseline is null || !ArchitecturalRampGeometry.Qualified(baseline, _scale * _tolerance) ||
            PanelSettings(attributes, baseline.Role) is not { } owned ||
            owned.OwnerId != baseline.OwnerId || owned.Role != baseline.Role ||
            !_panelStoreys.TryGetValue(value.GetProperty("storeyGlobalId").GetString()!, out ExportStoreyIdentity storey))
            throw new InvalidOperationException("A source-owned ramp and exported destination storey are required.");
        double width = value.GetProperty("widthM").GetDouble();
        double depth = baseline.Outer.Max(point => point.Y);
        double envelope = baseline.Outer.Max(point => point.X);
        Vertex3 origin = Vector(value.GetProperty("origin"));
        Vertex3 start = baseline.ReferenceFrame.OriginMetres;
        Vertex3 across = baseline.ReferenceFrame.XAxis;
        // Example: envelope 2.0 and width 1.5 give an inset of 0.25, so the origin must lie 0.25
        // along the across axis from the start, keeping the centre line.
        double inset = (envelope - width) / 2.0;
        double tolerance = _scale * _tolerance;
        if (Math.Abs(origin.X - start.X - across.X * inset) > tolerance ||
            Math.Abs(origin.Y - start.Y - across.Y * inset) > tolerance)
            throw new InvalidOperationException("Ramp width must preserve its authored walking line.");
        ArchitecturalLayer[] layers = ReadLayers(value);
        // A type object, when present, replaces the type id and name; otherwise the baseline type
        // is kept.
        if (value.TryGetProperty("type", out JsonElement type))
            baseline = baseline with { TypeId = ReverseDeltaProtocol.ReadTypeId(type),
                TypeName = type.GetProperty("name").GetString() };
        // The destination storey is dropped from the retained levels, and the old storey is added
        // if the ramp moved; an empty list becomes null.
        List<ArchitecturalPanelLevel> retained = (owned.RetainedLevels ?? Array.Empty<ArchitecturalPanelLevel>())
            .Where(level => level.Id != storey.Id).ToList();
        if (owned.StoreyId != storey.Id) retained.Add(new ArchitecturalPanelLevel(owned.StoreyId, owned.Level));
        // Outer becomes a width by depth rectangle using the baseline depth, and thickness is the
        // sum of the layer thicknesses.
        ArchitecturalPanelConstruction final = baseline with
        {
            ReferenceFrame = baseline.ReferenceFrame with { OriginMetres = origin },
            StoreyId = storey.Id, Level = storey.Level,
            Outer = [new PlanarPoint(0, 0), new PlanarPoint(width, 0),
                new PlanarPoint(width, depth), new PlanarPoint(0, depth)],
            Layers = Array.AsReadOnly(layers),
            ThicknessMetres = layers.Sum(layer => layer.ThicknessMetres),
            RetainedLevels = retained.Count == 0 ? null : retained.AsReadOnly()
        };
        if (!final.Matches(baseline.OwnerId, tolerance) || !ArchitecturalRampGeometry.Qualified(final, tolerance))
            throw new InvalidOperationException("The final ramp construction is invalid.");
        return new ArchitecturalPanelTarget(final);
    }

    /// <summary>
    /// Definitions are read once per writer and cached, and ToDictionary throws on duplicate ids.
    /// Effective definitions are cached per id, and an unknown id throws.
    /// </summary>
    private ArchitecturalStair CurrentStair(Guid id)
    {
        _stairDefinitions ??= RhinoStairSettings.Read(_document.Strings.GetValue("BrasaVan.Stairs.v1"))
            .ToDictionary(stair => stair.Id);
        if (!_currentStairs.TryGetValue(id, out ArchitecturalStair? current))
        {
            if (!_stairDefinitions.TryGetValue(id, out ArchitecturalStair? stored))
                throw new InvalidOperationException("Native stair ownership is missing.");
            current = RhinoStairSettings.ReadEffectiveDefinition(_document, stored);
            _currentStairs.Add(id, current);
        }
        return current;
    }
}
