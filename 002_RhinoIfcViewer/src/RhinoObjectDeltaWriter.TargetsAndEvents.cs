/*
 * Turns a JSON target payload into a typed geometry target (affine, ramp, architectural panel,
 * architectural wall or prismatic member), checking it against the authored source and stored
 * panel settings. It also watches Rhino document events while a native mutation runs. Expect
 * brackets each mutation by recording the current action and target. Each event handler compares
 * what arrives against that action and sets _foreign for anything it does not expect. During an
 * undo, events pass only for recovery targets and only up to the per-key counts kept in
 * _recoveryEvents.
 */
using System.Diagnostics;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter : INativeReverseBinding, IDisposable
{
    /// <summary>
    /// Dispatches on the payload's "kind" string. Any kind not matched by an earlier branch, not
    /// just a prismatic one, falls through to the profile-based prismatic path at the end.
    /// </summary>
    private GeometryTarget Target(JsonElement value, EditableSource source, ObjectAttributes attributes)
    {
        var kind = value.GetProperty("kind").GetString();
        if (kind == "source-affine-v1") return new AffineTarget(Vector(value.GetProperty("sizes")), value.GetProperty("anchorWorldZ").GetDouble());
        if (kind == "architectural-ramp-v1") return RampTarget(value, source, attributes);
        if (kind is "architectural-floor-v1" or "architectural-ceiling-v1" or "architectural-roof-v1")
        {
            var roof = kind == "architectural-roof-v1";
            // A roof takes its role from RoofConstruction only when that exists. Otherwise it
            // falls to Floor, and the check below then rejects it because roof is true and
            // RoofConstruction is null.
            var role = kind switch {
                "architectural-roof-v1" when source.RoofConstruction is not null => source.RoofConstruction.Role,
                "architectural-ceiling-v1" => ArchitecturalPanelRole.Ceiling,
                _ => ArchitecturalPanelRole.Floor
            };
            var authored = source.PanelConstruction;
            // The && clauses bind tighter than the ||, so each line is its own rejection reason.
            // The destination storey must also be one of the exported panel storeys.
            if (authored is null || authored.Role != role || roof && source.RoofConstruction is null ||
                !_panelStoreys.TryGetValue(value.GetProperty("storeyGlobalId").GetString()!, out var storey))
                throw new InvalidOperationException("An owned panel and an exported destination storey are required.");
            var settings = PanelSettings(attributes, role);
            // The panel settings stored on the object's attributes must belong to the same owner
            // and role as the authored construction.
            if (settings is null || settings.OwnerId != authored.OwnerId || settings.Role != role)
                throw new InvalidOperationException("An owned panel and an exported destination storey are required.");
            var origin = Vector(value.GetProperty("origin"));
            var original = authored.ReferenceFrame.OriginMetres;
            // Only elevation may change for floors and ceilings. For example, if _scale *
            // _tolerance is 0.001, an X of 5.0005 against 5.0 passes, while 5.002 throws.
            if (Math.Abs(origin.X - original.X) > _scale * _tolerance || Math.Abs(origin.Y - original.Y) > _scale * _tolerance)
                throw new InvalidOperationException("Panel footprint moved outside the elevation edit.");
            // Roofs may not change Z at all. An owner listed in _roofOwners must also stay on its
            // authored storey.
            if (roof && (Math.Abs(origin.Z - original.Z) > _scale * _tolerance ||
                _roofOwners.ContainsKey(authored.OwnerId) && storey.Id != authored.StoreyId))
                throw new InvalidOperationException("Roof changes must preserve the exterior datum and assembled panel storey.");
            var layers = ReadLayers(value);
            if (value.TryGetProperty("type", out var typeProperty))
                authored = authored with { TypeId = ReverseDeltaProtocol.ReadTypeId(typeProperty), TypeName = typeProperty.GetProperty("name").GetString() };
            // Drops the destination storey from the retained levels and keeps the storey being
            // left. For example, moving from A to B with retained [B, C] gives [C, A]. An empty
            // list is stored as null.
            var levels = (settings.RetainedLevels ?? []).Where(level => level.Id != storey.Id).ToList();
            if (settings.StoreyId != storey.Id) levels.Add(new(settings.StoreyId, settings.Level));
            // Total thickness is the sum of the layers, so layers of 0.1 and 0.02 give 0.12.
            return new ArchitecturalPanelTarget(authored with {
                ReferenceFrame = authored.ReferenceFrame with { OriginMetres = origin }, Level = storey.Level, StoreyId = storey.Id,
                Layers = Array.AsReadOnly(layers), LayerFinishes = ReadLayerFinishes(value),
                RetainedLevels = levels.Count == 0 ? null : levels.AsReadOnly(), ThicknessMetres = layers.Sum(layer => layer.ThicknessMetres)
            });
        }
        if (kind is "architectural-wall-v1" or "architectural-wall-openings-v1" or "architectural-window-wall-v1" or "architectural-fill-wall-v1")
        {
            var wall = source.WallConstruction;
            // Both the wall construction and a member categorised as Wall are needed, because the
            // member's profile and placement are rewritten below.
            if (wall is null || source.Member?.Category != MemberCategory.Wall)
                throw new InvalidOperationException("Architectural wall source required.");
            var layers = ReadLayers(value);
            if (value.TryGetProperty("type", out var wallType))
                wall = wall with { TypeId = ReverseDeltaProtocol.ReadTypeId(wallType), TypeName = wallType.GetProperty("name").GetString() };
            wall = wall with { Layers = Array.AsReadOnly(layers), LayerFinishes = ReadLayerFinishes(value) };
            // Window and fill walls rebuild their openings from the payload. The openings kind
            // edits the existing owned cuts, and the other wall kinds keep their openings
            // unchanged.
            if (kind is "architectural-window-wall-v1" or "architectural-fill-wall-v1")
                wall = wall with { Openings = WindowWallOpenings(value, wall, kind == "architectural-fill-wall-v1") };
            if (kind == "architectural-wall-openings-v1")
                wall = wall with { Openings = OwnedOpenings(value.GetProperty("openings"), wall) };
            // The size limit is checked against the serialized wall before the member is built, so
            // an oversized configuration never reaches a target.
            if (JsonSerializer.Serialize(wall).Length > RhinoEditableSourceReader.ConfigurationCharacterLimit)
                throw new InvalidOperationException("The updated native wall configuration exceeds the size limit.");
            // The wall's length becomes the profile width, its layer total becomes the profile
            // depth, and its height becomes the sweep.
            var member = source.Member with {
                Profile = source.Member.Profile with { WidthMetres = value.GetProperty("lengthM").GetDouble(), DepthMetres = layers.Sum(layer => layer.ThicknessMetres) },
                Placement = source.Member.Placement with { OriginMetres = Vector(value.GetProperty("origin")) },
                SweepMetres = value.GetProperty("heightM").GetDouble()
            };
            return new ArchitecturalWallTarget(member, wall);
        }
        var profilePayload = value.GetProperty("profile");
        // A numeric profile property that is absent reads as 0, not as an error.
        double Number(string name) => profilePayload.TryGetProperty(name, out var number) ? number.GetDouble() : 0;
        var profileKind = profilePayload.GetProperty("kind").GetString();
        // Any profile kind other than rectangle, i-shape or u-channel, "c-channel" included, maps
        // to the C family. A c-channel supplies its web thickness from wallThicknessM.
        var profile = new SourceProfile(profileKind switch
        {
            "rectangle" => ProfileFamily.Rectangle,
            "i-shape" => ProfileFamily.I,
            "u-channel" => ProfileFamily.U,
            _ => ProfileFamily.C
        }, Number("widthM"), Number("depthM"), Number(profileKind == "c-channel" ? "wallThicknessM" : "webThicknessM"),
        Number("flangeThicknessM"), Number("filletRadiusM"), Number("lipLengthM"));
        // The outer fillet of a c-channel must equal the inner fillet plus the wall thickness,
        // within the source tolerance. For example, inner 0.004 and wall 0.003 require an outer
        // radius of 0.007.
        if (profileKind == "c-channel" &&
            Math.Abs(Number("outerFilletRadiusM") - Number("filletRadiusM") - Number("wallThicknessM")) > source.ToleranceMetres)
            throw new InvalidOperationException("Unsupported channel radius.");
        var axes = value.GetProperty("axes");
        var frame = new SourceFrame(Vector(value.GetProperty("origin")), Vector(axes[0]), Vector(axes[1]), Vector(axes[2]));
        // Strips the three-character "Ifc" prefix, so "IfcWall" parses as MemberCategory.Wall.
        // Enum.Parse throws on a name with no matching member.
        var category = Enum.Parse<MemberCategory>(value.GetProperty("category").GetString()!["Ifc".Length..]);
        // The base level is carried over from the existing member when there is one.
        return new PrismaticTarget(new(category, profile, frame, value.GetProperty("sweepM").GetDouble(), source.Member?.BaseLevel));
    }

    /// <summary>
    /// Reads the first three array elements as x, y and z.
    /// </summary>
    private static Vertex3 Vector(JsonElement value) => new(
        value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble());

    private IReadOnlyList<ArchitecturalHostOpening> OwnedOpenings(
        JsonElement value, ArchitecturalWallConstruction wall)
    {
        var expected = wall.Openings;
        // The request must list exactly as many cuts as the source owns. Cuts are then keyed by
        // IFC id, and ToDictionary throws on a duplicate id.
        if (expected is null || value.GetArrayLength() != expected.Count)
            throw new InvalidOperationException("An opening write must include every source-owned cut.");
        var request = value.EnumerateArray().ToDictionary(
            cut => ReverseDeltaProtocol.ReadIfcId(cut.GetProperty("globalId")));
        // Collects the ids of openings on this wall that are filled by a window or a door, using
        // the settings stored in the document strings.
        var fills = RhinoWindowSettings.ReadEffective(_document, _document.Strings.GetValue("BrasaVan.Windows.v1"))
            .Where(window => window.HostId == wall.OwnerId).Select(window => window.OpeningId)
            .Concat(RhinoDoorSettings.ReadEffective(_document, _document.Strings.GetValue("BrasaVan.Doors.v1"))
            .Where(door => door.HostId == wall.OwnerId).Select(door => door.OpeningId)).ToHashSet();
        // The result follows the source's opening order, not the request's order.
        return Array.AsReadOnly(expected.Select(original =>
        {
            if (!request.TryGetValue(original.Id, out var cut)) throw new InvalidOperationException("The opening does not belong to this native wall.");
            var width = cut.GetProperty("widthM").GetDouble();
            var height = cut.GetProperty("heightM").GetDouble();
            var sill = cut.GetProperty("sillM").GetDouble();
            // Exact equality on all three dimensions returns the original record untouched.
            if (width == original.WidthMetres && height == original.HeightMetres && sill == original.SillMetres) return original;
            // Resizing is refused for protected openings and for window- or door-filled openings.
            // It is also refused when it would lift a floor-level opening that has no recess depth
            // off the floor.
            if (_protectedOpeningIds.Contains(original.Id) || fills.Contains(original.Id) ||
                (original.RecessDepthMetres is null && original.SillMetres == 0 && sill != 0))
                throw new InvalidOperationException("Use the owning fill or keep the authored ground passage anchored.");
            // Crown rise scales with width. For example, a rise of 0.2 at width 1.0 becomes 0.3 at
            // width 1.5.
            return original with {
                WidthMetres = width, HeightMetres = height, SillMetres = sill,
                CrownRiseMetres = original.CrownRiseMetres / original.WidthMetres * width
            };
        }).ToArray());
    }

    /// <summary>
    /// Null entries stay null so that each finish still lines up with its layer. The colour string
    /// is read as "#RRGGBB", so "#FF8000" gives 255, 128, 0. An absent property yields null.
    /// </summary>
    private static IReadOnlyList<ArchitecturalLayerFinish?>? ReadLayerFinishes(JsonElement value) =>
        value.TryGetProperty("layerFinishes", out var finishes)
            ? Array.AsReadOnly(finishes.EnumerateArray().Select(finish => finish.ValueKind == JsonValueKind.Null ? null :
                new ArchitecturalLayerFinish(Convert.ToByte(finish.GetProperty("colorHex").GetString()![1..3], 16), Convert.ToByte(finish.GetProperty("colorHex").GetString()![3..5], 16),
                    Convert.ToByte(finish.GetProperty("colorHex").GetString()![5..7], 16), finish.GetProperty("transparency").GetDouble())).ToArray())
            : null;

    /// <summary>
    /// Layers keep payload order, and their thicknesses feed the panel and wall thickness sums.
    /// </summary>
    private static ArchitecturalLayer[] ReadLayers(JsonElement value) =>
        value.GetProperty("layers").EnumerateArray().Select(layer =>
            new ArchitecturalLayer(layer.GetProperty("materialName").GetString()!, layer.GetProperty("thicknessM").GetDouble())).ToArray();

    private static void SetOwnedString(ObjectAttributes attributes, string key, string value)
    {
        // Skips the write when the value is already present, which avoids raising an attribute
        // change for nothing.
        if (attributes.GetUserString(key) == value) return;
        // Reads the value back after writing, so a write that reports success but does not persist
        // still throws.
        if (!attributes.SetUserString(key, value) || attributes.GetUserString(key) != value)
            throw new InvalidOperationException("Native metadata write failed.");
    }
    /// <summary>
    /// Hashes the four stamp fields joined with colons into a SHA-256 hex string, so any change in
    /// any field changes the result.
    /// </summary>
    private static string Stamp(ExportRevisionStamp stamp) => CryptographyCompatibility.Sha256Hex(
        System.Text.Encoding.UTF8.GetBytes($"{stamp.DocumentSerial}:{stamp.DocumentLifetime}:{stamp.Revision}:{stamp.CoordinatorGeneration}"));

    private T Expect<T>(string action, Guid target, Func<T> call)
    {
        // A nested call marks the session foreign and throws, because the event handlers can only
        // track one expected action at a time.
        if (_action is not null) { _foreign = true; throw new InvalidOperationException("Nested native mutation."); }
        // Resets the event count so that each handler's per-action limit starts fresh for this
        // mutation.
        _action = action; _target = target; _eventCount = 0;
        var started = Stopwatch.GetTimestamp();
        try { return call(); }
        finally
        {
            // Clearing _action in finally means events after the call count as foreign even when
            // the call threw. _target is not cleared.
            _longestMutationMs = Math.Max(_longestMutationMs, MonotonicClock.GetElapsedTime(started).TotalMilliseconds);
            _action = null;
        }
    }
    /// <summary>
    /// Each entry pairs a subscription with its matching unsubscription.
    /// </summary>
    private void RegisterEvents()
    {
        _events.Add(() => RhinoDoc.AddRhinoObject += OnObject, () => RhinoDoc.AddRhinoObject -= OnObject);
        _events.Add(() => RhinoDoc.DeleteRhinoObject += OnObject, () => RhinoDoc.DeleteRhinoObject -= OnObject);
        _events.Add(() => RhinoDoc.UndeleteRhinoObject += OnObject, () => RhinoDoc.UndeleteRhinoObject -= OnObject);
        _events.Add(() => RhinoDoc.PurgeRhinoObject += OnPurge, () => RhinoDoc.PurgeRhinoObject -= OnPurge);
        _events.Add(() => RhinoDoc.ReplaceRhinoObject += OnReplace, () => RhinoDoc.ReplaceRhinoObject -= OnReplace);
        _events.Add(() => RhinoDoc.ModifyObjectAttributes += OnAttributes, () => RhinoDoc.ModifyObjectAttributes -= OnAttributes);
        _events.Add(() => RhinoDoc.MaterialTableEvent += OnMaterial, () => RhinoDoc.MaterialTableEvent -= OnMaterial);
        _events.Add(() => Rhino.Commands.Command.UndoRedo += OnUndo, () => Rhino.Commands.Command.UndoRedo -= OnUndo);
        _events.Add(() => RhinoDoc.DocumentPropertiesChanged += OnDocument, () => RhinoDoc.DocumentPropertiesChanged -= OnDocument);
        _events.Add(() => RhinoDoc.UnitsChangedWithScaling += OnUnits, () => RhinoDoc.UnitsChangedWithScaling -= OnUnits);
        _events.Add(() => RhinoDoc.LayerTableEvent += OnLayer, () => RhinoDoc.LayerTableEvent -= OnLayer);
        _events.Add(() => RhinoDoc.InstanceDefinitionTableEvent += OnDefinition, () => RhinoDoc.InstanceDefinitionTableEvent -= OnDefinition);
        _events.Add(() => RhinoDoc.AfterTransformObjects += OnTransform, () => RhinoDoc.AfterTransformObjects -= OnTransform);
    }

    /// <summary>
    /// Handles add, delete and undelete alike. Outside undo, only the replace action on its own
    /// target may produce these events, at most three of them. During undo, each recovery target
    /// gets up to three.
    /// </summary>
    private void OnObject(object? sender, Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (e.TheObject?.Document?.RuntimeSerialNumber == _serial && _active &&
            (_action == "undo" ? !RecoveryEvent("object", e.TheObject.Id, 3) :
            _action != "replace" || e.TheObject.Id != _target || ++_eventCount > 3)) _foreign = true;
    }
    private void OnPurge(object? sender, Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (!_active || e.TheObject?.Document?.RuntimeSerialNumber != _serial) return;
        // Serial number of the live object that currently has this id, or null if there is none.
        var live = _document.Objects.FindId(e.TheObject.Id)?.RuntimeSerialNumber;
        // A purge is acceptable as a retired object while the record action closes its record, or
        // as a recovery redo being cleared during undo, counted once per id.
        var retired = NativeWriteTransaction.IsRetiredPurge(
            _closingRecord && _action == "record", e.TheObject.IsDeleted,
            e.TheObject.RuntimeSerialNumber, _beginSerialLimit, live);
        var recoveryRedo = NativeWriteTransaction.IsRecoveryPurge(
            _clearingRecoveryRedo && _action == "undo", e.TheObject.IsDeleted,
            e.TheObject.RuntimeSerialNumber, _beginSerialLimit, live) && RecoveryEvent("purge", e.TheObject.Id, 1);
        if (!retired && !recoveryRedo) _foreign = true;
    }
    private void OnReplace(object? sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
    {
        // Outside undo, a replace is allowed only for the target of a replace action, with no
        // count limit. During undo, it is allowed once per recovery target.
        if (e.Document?.RuntimeSerialNumber == _serial && _active &&
            !(_action == "undo" ? RecoveryEvent("replace", e.OldRhinoObject.Id, 1) : _action == "replace" && e.OldRhinoObject.Id == _target)) _foreign = true;
    }
    private void OnAttributes(object? sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
    {
        // An attributes action may raise one attribute event for its target; a second one marks
        // the session foreign.
        if (e.Document?.RuntimeSerialNumber == _serial && _active &&
            !(_action == "undo" ? RecoveryEvent("attributes", e.RhinoObject.Id, 1) :
            _action == "attributes" && e.RhinoObject.Id == _target && ++_eventCount <= 1)) _foreign = true;
    }
    private void OnMaterial(object? sender, Rhino.DocObjects.Tables.MaterialTableEventArgs e)
    {
        // During undo, only delete or undelete events on recovery materials pass, twice per index.
        // Otherwise a material or delete-material action may raise one table event.
        if (e.Document?.RuntimeSerialNumber == _serial && _active &&
            !(_action == "undo" ? (_recoveryMaterials.Contains(e.Index) && e.EventType is Rhino.DocObjects.Tables.MaterialTableEventType.Deleted or Rhino.DocObjects.Tables.MaterialTableEventType.Undeleted) &&
                RecoveryCount($"material:{e.Index}", 2) :
            _action is "material" or "delete-material" && ++_eventCount <= 1)) _foreign = true;
    }
    private void OnUndo(object? sender, Rhino.Commands.UndoRedoEventArgs e)
    {
        if (!_active) return;
        // A record action accepts record events while _record is still 0 or once it matches. An
        // undo accepts the begin, end or purge of _record, and record or purge events of
        // _nextRecord.
        var manualOrNative = RhinoSdkCompatibility.IsRecordEvent(e);
        var ownRecord = _action == "record" && (_record == 0 || e.UndoSerialNumber == _record) && manualOrNative ||
            _action == "undo" && ((e.UndoSerialNumber == _record && (e.IsBeginUndo || e.IsEndUndo || e.IsPurgeRecord)) || (e.UndoSerialNumber == _nextRecord && (manualOrNative || e.IsPurgeRecord)));
        if (!ownRecord) _foreign = true;
    }
    private bool RecoveryEvent(string kind, Guid id, int limit) =>
        (kind == "attributes" ? _recoveryAttributes : _recoveryTargets).Contains(id) && RecoveryCount($"{kind}:{id}", limit);
    private bool RecoveryCount(string key, int limit)
    {
        var count = _recoveryEvents.TryGetValue(key, out var known) ? known : 0;
        // The count increases even past the limit, so every later event for the same key is also
        // rejected.
        _recoveryEvents[key] = ++count;
        return count <= limit;
    }
}
