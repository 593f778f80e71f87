/*
 * Guards applied before Rhino objects are rewritten from a reverse-sync delta, each returning
 * false to reject the change set. They cover hosted walls, wall types, architectural type
 * identities and roof assemblies. The checks compare the requested targets on each Prepared row
 * with what is stored in object user strings, document strings, _mapping, _reservedIds and the
 * cached _roofOwners. OwnsCompleteRoofs ends by calling ClearRoofJunctions, so its geometric
 * checks only run when every roof ownership rule already holds.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using BrasaVan.Integration;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using System.Text.Json;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter : INativeReverseBinding, IDisposable
{
    /// <summary>
    /// Reports whether a wall with hosted openings would be relocated. A source with no analytic
    /// member counts as moving. Otherwise the wall counts as moving only when its origin shifts by
    /// more than _scale*_tolerance and some window or door in the document settings names the
    /// wall's owner as its host.
    /// </summary>
    bool MovesHostedWall(ArchitecturalWallTarget target, EditableSource source)
    {
        var analytic = source.Member;
        if (analytic == null) return true;
        var original = analytic.Placement.OriginMetres;
        var requested = target.Member.Placement.OriginMetres;
        var dx = original.X-requested.X; var dy = original.Y-requested.Y; var dz = original.Z-requested.Z;
        // Straight-line distance between the stored and requested origins; for example dx=0.003,
        // dy=0.004 and dz=0 give 0.005, which is then compared with _scale*_tolerance.
        if (Math.Sqrt(dx*dx+dy*dy+dz*dz) <= _scale*_tolerance) return false;
        var id = target.Construction.OwnerId;
        return RhinoWindowSettings.ReadEffective(_document, _document.Strings.GetValue("BrasaVan.Windows.v1")).Any(w=>w.HostId==id) ||
            RhinoDoorSettings.ReadEffective(_document, _document.Strings.GetValue("BrasaVan.Doors.v1")).Any(d=>d.HostId==id);
    }
    /// <summary>
    /// Returns null when the wall construction user string is absent or cannot be read as an
    /// ArchitecturalWallConstruction.
    /// </summary>
    static ArchitecturalWallConstruction? WallConstruction(ObjectAttributes attributes) =>
        RhinoEditableSourceReader.ReadConfiguration<ArchitecturalWallConstruction>(attributes.GetUserString("BrasaVan.ArchitecturalWall.v1"));
    /// <summary>
    /// Accepts the wall rows only if every requested wall type stays consistent across the whole
    /// model: one type id per case-insensitive name, and matching definitions for walls that share
    /// a type id.
    /// </summary>
    bool CoherentWallTypes(IReadOnlyList<Prepared> rows)
    {
        var changedTypes = new Dictionary<Guid, ArchitecturalWallConstruction>();
        var createdTypes = new HashSet<Guid>();
        foreach (var row in rows)
        {
            if (row.Target is not ArchitecturalWallTarget target) continue;
            var old = WallConstruction(row.Attributes);
            // Each wall row must already carry a construction that names the row itself as owner.
            if (old == null || old.OwnerId != row.Id) return false;
            var assigned = target.Construction;
            // The type id, type name and ordered layer list must all be equal for the row to count
            // as unchanged.
            if (old.TypeId == assigned.TypeId && old.TypeName == assigned.TypeName && old.Layers.SequenceEqual(assigned.Layers))
                continue;
            changedTypes.Add(row.Id, assigned);
            // A row that switches type id while its geometry carries a "type" object is creating
            // that type, and no two rows may create the same type id.
            if (old.TypeId != assigned.TypeId && row.State.GetProperty("geometry").TryGetProperty("type", out _) &&
                !createdTypes.Add(assigned.TypeId)) return false;
        }
        if (changedTypes.Count == 0) return true;
        // Type ids must not coincide with any mapped source object id.
        var reserved = new HashSet<Guid>(_mapping.Values.Select(mapping => mapping.SourceId));
        var byId = new Dictionary<Guid, ArchitecturalWallConstruction>();
        var typesByName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // A collective's assignment immediately governs equality on every later
        // row. Keep those requested assignments over the still-mapped old rows.
        foreach (var mapping in _mapping.Values.Where(item => item.Lane == "ArchitecturalWall"))
        {
            // Rows changed in this request take their requested construction; every other mapped
            // wall falls back to what its document object stores.
            if (!changedTypes.TryGetValue(mapping.SourceId, out var stored))
            {
                var owner = _document.Objects.FindId(mapping.SourceId);
                stored = owner == null ? null : WallConstruction(owner.Attributes);
            }
            if (stored == null || stored.OwnerId != mapping.SourceId || reserved.Contains(stored.TypeId)) return false;
            if (byId.TryGetValue(stored.TypeId, out var existing))
            {
                // A type created in this request may belong to only one mapped wall. Types that
                // already exist may be shared if SharesTypeWith agrees.
                if (createdTypes.Contains(stored.TypeId) || !stored.SharesTypeWith(existing)) return false;
            }
            else byId.Add(stored.TypeId, stored);
            if (stored.TypeName is { } name)
            {
                // Names compare ignoring case, so "Brick" and "brick" bound to two different type
                // ids fail.
                if (typesByName.TryGetValue(name, out var knownTypeId) && knownTypeId != stored.TypeId) return false;
                typesByName[name] = stored.TypeId;
            }
        }
        return true;
    }
    static RhinoPanelSettings? PanelSettings(ObjectAttributes attributes, ArchitecturalPanelRole role) =>
        RhinoEditableSourceReader.ReadConfiguration<RhinoPanelSettings>(
            attributes.GetUserString(RhinoEditableSourceReader.PanelConstructionKey(role)));
    /// <summary>
    /// Rejects rows that create a panel or wall type whose id is reserved, repeated in the request,
    /// or already used by a different mapped object.
    /// </summary>
    bool ExclusiveArchitecturalTypes(IReadOnlyList<Prepared> rows)
    {
        var createdTypes = new Dictionary<Guid, Guid>();
        foreach (var row in rows)
        {
            var typeId = row.Target switch {
                ArchitecturalPanelTarget panel => (Guid?)panel.Construction.TypeId,
                ArchitecturalWallTarget wall => wall.Construction.TypeId,
                _ => null
            };
            // Only rows whose geometry carries a "type" object are creating a type; other rows are
            // skipped.
            if (typeId is not { } id || !row.State.GetProperty("geometry").TryGetProperty("type", out _)) continue;
            // createdTypes maps each new type id to the row that creates it.
            if (_reservedIds.Contains(id) || createdTypes.ContainsKey(id)) return false;
            createdTypes.Add(id, row.Id);
        }
        if (createdTypes.Count == 0) return true;
        foreach (var mapping in _mapping.Values)
        {
            // A new type id may not equal the id of any mapped source object.
            if (createdTypes.ContainsKey(mapping.SourceId)) return false;
            if (mapping.Lane is not ("ArchitecturalFloor" or "ArchitecturalCeiling" or
                "ArchitecturalRoof" or "ArchitecturalWall" or "ArchitecturalRamp")) continue;
            var owner = _document.Objects.FindId(mapping.SourceId);
            if (owner == null) return false;
            Guid? stored = mapping.Lane switch {
                "ArchitecturalFloor" => PanelSettings(owner.Attributes, ArchitecturalPanelRole.Floor)?.TypeId,
                "ArchitecturalCeiling" => PanelSettings(owner.Attributes, ArchitecturalPanelRole.Ceiling)?.TypeId,
                "ArchitecturalRamp" => PanelSettings(owner.Attributes, ArchitecturalPanelRole.Ramp)?.TypeId,
                "ArchitecturalRoof" => PanelSettings(owner.Attributes, ArchitecturalPanelRole.Roof)?.TypeId,
                _ => WallConstruction(owner.Attributes)?.TypeId
            };
            // Every mapped architectural object must have a readable type id, and only the
            // requesting object itself may already hold a type id that is being created.
            if (stored is not { } typeId || createdTypes.TryGetValue(typeId, out var requester) && requester != mapping.SourceId) return false;
        }
        return true;
    }
    /// <summary>
    /// Accepts roof, roof slab and roofing panels only when their assembly membership matches the
    /// document. Any panel that delivers assembly data must arrive together with all the other
    /// panels of that assembly.
    /// </summary>
    bool OwnsCompleteRoofs(IReadOnlyList<Prepared> rows)
    {
        var messageRows = rows.Where(row => row.Target is ArchitecturalPanelTarget { Construction.Role: ArchitecturalPanelRole.Roof or ArchitecturalPanelRole.RoofSlab or ArchitecturalPanelRole.Roofing }).ToArray();
        if (messageRows.Length == 0) return true;
        // ToDictionary maps each panel id to its assembly; a panel id listed by two assemblies
        // makes this call throw.
        var expected = RhinoRoofAssemblySettings.Read(_document.Strings.GetValue("BrasaVan.RoofAssemblies.v1"))
            .SelectMany(assembly => assembly.PanelIds.Select(id => (id, assembly)))
            .ToDictionary(entry => entry.id, entry => entry.assembly);
        var requestOwners = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var row in messageRows)
        {
            _roofOwners.TryGetValue(row.Id, out var before);
            expected.TryGetValue(row.Id, out var assignment);
            // The cached owner in _roofOwners and the document's current assembly must agree on
            // id, type, name and ordered panel list.
            if (before?.Id != assignment?.Id ||
                before != null && assignment != null && (before.TypeId != assignment.TypeId ||
                    before.Name != assignment.Name || !before.PanelIds.SequenceEqual(assignment.PanelIds))) return false;
            if (!row.State.GetProperty("geometry").TryGetProperty("assembly", out var delivered)) continue;
            // Shared/stale identity is ambiguous after a protocol revision or
            // roof split. A changing child must arrive with its original parent.
            if (before == null || before.Id != ReverseDeltaProtocol.ReadIfcId(delivered.GetProperty("globalId")) ||
                before.TypeId != ReverseDeltaProtocol.ReadIfcId(delivered.GetProperty("typeGlobalId"))) return false;
            // Groups the delivered panels by their original assembly id.
            if (!requestOwners.TryGetValue(before.Id, out var owned)) requestOwners.Add(before.Id, owned = new());
            owned.Add(row.Id);
        }
        // For example, if assembly A lists p1, p2 and p3 but only p1 and p2 deliver assembly data,
        // SetEquals fails and the request is rejected.
        return messageRows.All(row => !_roofOwners.TryGetValue(row.Id, out var assembly) ||
            !requestOwners.TryGetValue(assembly.Id, out var owned) || owned.SetEquals(assembly.PanelIds)) &&
            ClearRoofJunctions(messageRows);
    }
    /// <summary>
    /// Rejects roof panels that change thickness away from their layer recipe if the change would
    /// make their interiors overlap a sibling panel in the same assembly.
    /// </summary>
    bool ClearRoofJunctions(IReadOnlyList<Prepared> roofRows)
    {
        var delivered = roofRows.ToDictionary(row => row.Id);
        var checkedPairs = new HashSet<(Guid, Guid)>();
        var bounds = new Dictionary<Guid, BoundingBox>();
        // Bounding boxes are cached per id, so each panel's box is computed once no matter how
        // many pairs include it.
        BoundingBox Bounds(Guid id, GeometryBase geometry) =>
            bounds.TryGetValue(id, out var box) ? box : bounds[id] = geometry.GetBoundingBox(true);
        // Caps the costly interior tests at 128; once more would be needed, the whole check fails.
        var junctionChecks = 128;
        foreach (var row in roofRows)
        {
            if (!_roofOwners.TryGetValue(row.Id, out var assembly) ||
                row.Target is not ArchitecturalPanelTarget panel ||
                row.Candidate == null)
                continue;
            var construction = PanelSettings(row.Attributes, panel.Construction.Role);
            if (construction == null) return false;
            var recipeThickness = construction.Layers.Sum(layer => layer.ThicknessMetres);
            // When the panel thickness matches the sum of its layer thicknesses within
            // _scale*_tolerance, its junctions are not tested.
            if (Math.Abs(panel.Construction.ThicknessMetres - recipeThickness) <= _scale * _tolerance)
                continue;
            foreach (var otherId in assembly.PanelIds)
            {
                if (otherId == row.Id) continue;
                // Ordering the pair by Guid means A–B and B–A are tested only once.
                var pair = row.Id.CompareTo(otherId) < 0 ? (row.Id, otherId) : (otherId, row.Id);
                if (!checkedPairs.Add(pair)) continue;
                // A sibling changed in the same request is tested with its candidate geometry;
                // otherwise the geometry currently in the document is used.
                GeometryBase? other = delivered.TryGetValue(otherId, out var changed) && changed.Candidate != null ? changed.Candidate.Geometry :
                    _document.Objects.FindId(otherId)?.Geometry;
                if (other == null) return false;
                var rowBox = Bounds(row.Id, row.Candidate.Geometry);
                var otherBox = Bounds(otherId, other);
                if (!rowBox.IsValid || !otherBox.IsValid) return false;
                // Boxes whose overlap on any axis is at most _tolerance cannot overlap inside. For
                // example, X ranges [0,5] and [4.99,8] overlap by 0.01, so with a tolerance of
                // 0.01 the pair is skipped.
                if (Math.Min(rowBox.Max.X,otherBox.Max.X)-Math.Max(rowBox.Min.X,otherBox.Min.X) <= _tolerance ||
                    Math.Min(rowBox.Max.Y,otherBox.Max.Y)-Math.Max(rowBox.Min.Y,otherBox.Min.Y) <= _tolerance ||
                    Math.Min(rowBox.Max.Z,otherBox.Max.Z)-Math.Max(rowBox.Min.Z,otherBox.Min.Z) <= _tolerance) continue;
                // Pairs whose boxes truly intersect must pass HaveDisjointInteriors, and each such
                // test uses up one unit of the budget.
                if (--junctionChecks < 0 || !RhinoGeometryAdapter.HaveDisjointInteriors(row.Candidate.Geometry, other, _tolerance)) return false;
            }
        }
        return true;
    }
}
