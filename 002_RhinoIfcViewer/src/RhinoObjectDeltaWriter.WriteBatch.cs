/*
 * Applies a batch of prepared edits to Rhino objects inside one undo record, and can take them
 * back out again. Each Prepared row holds an object's captured before-state (geometry, attributes,
 * attribute JSON and appearance) and receives the expected after-state during Write. WriteBatch
 * expects the call order Preflight, Begin, Write, VerifyApplied, End. After that it either rolls
 * back through Rhino history with Undo, or writes the before-state back with Restore, and both are
 * checked with VerifyRestored. It shares state with the owning writer: the active flag, the record
 * serials, the set of owned materials and the recovery sets.
 */
using System.Text.Json;
using BrasaVan.Integration;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter
{
    private sealed partial record FillCutOwner;

    private sealed record FillCutLocation(Guid Host, ArchitecturalHostOpening Opening, AnalyticMember Member);

    /// <summary>
    /// One row per target object; the before values are fixed at construction, while the mutable
    /// fields are filled in before and during Write.
    /// </summary>
    private sealed class Prepared(Guid id, JsonElement state, OwnedNativeGeometry<GeometryBase> before, ObjectAttributes attributes, string beforeJson, NativeGeometryCandidate? candidate, GeometryTarget target, SourceAppearance beforeAppearance) : IDisposable
    {
        internal readonly Guid Id = id;
        internal readonly JsonElement State = state;
        internal readonly OwnedNativeGeometry<GeometryBase> Before = before;
        internal readonly ObjectAttributes Attributes = attributes;
        internal readonly string BeforeJson = beforeJson;
        internal readonly NativeGeometryCandidate? Candidate = candidate;
        internal readonly GeometryTarget Target = target;
        internal readonly SourceAppearance BeforeAppearance = beforeAppearance;
        /// <summary>
        /// Stays null unless Write assigned a new material; VerifyApplied then falls back to
        /// BeforeAppearance.
        /// </summary>
        internal SourceAppearance? ExpectedAppearance;
        internal string? WindowSettings;
        internal string? WindowRole;
        internal string? DoorSettings;
        internal string? StairSettings;
        internal string? RampSettings;
        /// <summary>
        /// Write creates this as a duplicate of Attributes, so the original attributes stay
        /// untouched for Restore.
        /// </summary>
        internal ObjectAttributes? Expected;
        internal string? ExpectedJson;

        public void Dispose()
        {
            // The nested finally blocks make every owned resource get disposed even if an earlier
            // Dispose throws.
            try { Candidate?.Dispose(); }
            finally
            {
                try { Before.Dispose(); }
                finally
                {
                    try { Attributes.Dispose(); }
                    finally { Expected?.Dispose(); }
                }
            }
        }
    }

    private sealed class WriteBatch(RhinoObjectDeltaWriter owner, IReadOnlyList<Prepared> rows) : INativeWriteBatch
    {
        /// <summary>
        /// Material table indices that Write added; Restore deletes them, and AdoptMaterials hands
        /// them to the owner.
        /// </summary>
        private readonly List<int> _created = [];
        private readonly HashSet<Guid> _changed = [];
        private readonly HashSet<Guid> _geometryChanged = [];
        private readonly HashSet<Guid> _attributesChanged = [];
        /// <summary>
        /// Owned material indices that Write deleted because no object used them any more.
        /// </summary>
        private readonly List<int> _pruned = [];
        /// <summary>
        /// Counted once when the batch is built; both verify methods require the same count, so any
        /// object added or removed in between fails verification.
        /// </summary>
        private readonly int _objectCount = owner._document.Objects.GetObjectList(ObjectType.AnyObject).Count();
        /// <summary>
        /// Serial of the undo record this batch closed, or 0 if none; CanUndoOwned compares it with
        /// the serial passed in.
        /// </summary>
        private uint _ended;
        private bool _historyRestored;

        public bool ForeignChanges => owner._foreign;

        /// <summary>
        /// Succeeds only if every row's object still exists, is editable, and has the same geometry
        /// and attribute JSON that were captured, and if the owner's whole-assembly checks pass.
        /// </summary>
        public bool Preflight()
            => owner.Ready() && rows.All(row =>
            {
                var obj = owner._document.Objects.FindId(row.Id);
                return obj is not null && Editable(obj) && GeometryBase.GeometryEquals(obj.Geometry, row.Before.Value) && RhinoEditableSourceReader.AttributesJson(obj.Attributes) == row.BeforeJson;
            }) && owner.CoherentWallTypes(rows) && owner.ExclusiveArchitecturalTypes(rows) && owner.OwnsCompleteRoofs(rows) && owner.OwnsCompleteFills(rows) && owner.OwnsCompleteStairs() && owner.OwnsCompleteRamps(rows);

        public uint Begin()
        {
            owner._beginSerialLimit = RhinoObject.NextRuntimeSerialNumber;
            owner._active = true;
            // Cleared before the call, so a throwing or failing begin leaves 0 here rather than an
            // earlier record's serial.
            owner._record = 0;
            owner._record = owner.Expect("record", Guid.Empty, () => owner._document.BeginUndoRecord("Update Rhino"));
            return owner._record;
        }

        public bool Write()
        {
            foreach (var row in rows)
            {
                row.Expected = row.Attributes.Duplicate();
                var appearance = row.State.GetProperty("appearance");
                // A new material is needed when the state carries an appearance object. For
                // fill-part and leaf targets, it is needed only if the window appearance differs
                // from the captured one.
                var materialStateChanged = appearance.ValueKind == JsonValueKind.Object && (row.Target is not (ArchitecturalFillPartTarget or ArchitecturalLeafTarget) || !SameWindowAppearance(row.BeforeAppearance, appearance, row.WindowRole));
                if (materialStateChanged)
                {
                    var obj = owner._document.Objects.FindId(row.Id)!;
                    // A single object material cannot express per-subobject materials or brep face
                    // colours, so the whole write stops instead of overwriting them.
                    if (obj.HasSubobjectMaterials || obj.Geometry is Brep brep && RhinoEditableSourceReader.HasFaceColors(brep)) return false;
                    var color = System.Drawing.ColorTranslator.FromHtml(appearance.GetProperty("colorHex").GetString()!);
                    using var material = new Material
                    {
                        Name = appearance.GetProperty("materialName").GetString()!,
                        DiffuseColor = color,
                        Transparency = appearance.GetProperty("transparency").GetDouble(),
                    };
                    // The Rhino material table returns a negative index when the add fails.
                    int materialIndex = owner.Expect("material", Guid.Empty, () => owner._document.Materials.Add(material));
                    if (materialIndex < 0) return false;
                    // Recorded straight after the add, so Restore can still delete the material if
                    // a later step fails.
                    _created.Add(materialIndex);
                    owner._fault?.Invoke(NativeWriteStep.Material);
                    row.Expected.MaterialIndex = materialIndex;
                    row.Expected.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    row.Expected.ObjectColor = color;
                    row.Expected.ColorSource = ObjectColorSource.ColorFromObject;
                    SetOwnedString(row.Expected, "BrasaVan.MaterialClass.v1", appearance.GetProperty("materialClass").ValueKind == JsonValueKind.String ? appearance.GetProperty("materialClass").GetString() : null);
                    // Built from the same values that ReadAppearance later reads back, so
                    // VerifyApplied can compare records for equality.
                    row.ExpectedAppearance = new SourceAppearance(color.R, color.G, color.B, material.Transparency, material.Name, row.Expected.GetUserString("BrasaVan.MaterialClass.v1"), ObjectMaterialSource.MaterialFromObject.ToString());
                }
                if (row.WindowSettings is not null) SetOwnedString(row.Expected, "BrasaVan.WindowState.v1", row.WindowSettings);
                if (row.DoorSettings is not null) SetOwnedString(row.Expected, "BrasaVan.DoorState.v1", row.DoorSettings);
                if (row.RampSettings is not null) SetOwnedString(row.Expected, "BrasaVan.RampAssemblyState.v1", row.RampSettings);
                if (row.StairSettings is not null) SetOwnedString(row.Expected, "BrasaVan.StairPartState.v1", row.StairSettings);
                if (row.Target is PrismaticTarget prismatic)
                    SetOwnedString(row.Expected, "BrasaVan.Editable.v1", JsonSerializer.Serialize(prismatic.Member));
                if (row.Target is ArchitecturalWallTarget wall)
                {
                    SetOwnedString(row.Expected, "BrasaVan.Editable.v1", JsonSerializer.Serialize(wall.Member));
                    SetOwnedString(row.Expected, "BrasaVan.ArchitecturalWall.v1", JsonSerializer.Serialize(wall.Construction));
                }
                if (row.Target is ArchitecturalPanelTarget panel)
                {
                    var json = JsonSerializer.Serialize(RhinoPanelSettings.From(panel.Construction));
                    // A panel configuration longer than the reader's limit aborts the whole batch
                    // rather than being stored truncated.
                    if (json.Length > RhinoEditableSourceReader.ConfigurationCharacterLimit) return false;
                    SetOwnedString(row.Expected, RhinoEditableSourceReader.PanelConstructionKey(panel.Construction.Role), json);
                }
                var semantic = row.State.GetProperty("semantic");
                if (semantic.ValueKind == JsonValueKind.Object)
                {
                    SetOwnedString(row.Expected, "BrasaVan.IfcName.v1", semantic.GetProperty("name").GetString());
                    SetOwnedString(row.Expected, "BrasaVan.IfcTypes.v1",
                        semantic.GetProperty("typeGlobalIds").GetRawText());
                }
                // Geometry is replaced before attributes are modified, and both steps mark the row
                // as changed for Restore and Undo.
                if (row.Candidate is not null)
                {
                    if (!owner.Expect("replace", row.Id, () => Replace(row.Id, row.Candidate!.Geometry))) return false;
                    _changed.Add(row.Id);
                    _geometryChanged.Add(row.Id);
                    owner._fault?.Invoke(NativeWriteStep.Replace);
                }
                // Serialized from the expected attributes before they are applied; VerifyApplied
                // compares the object's resulting JSON with this string.
                row.ExpectedJson = RhinoEditableSourceReader.AttributesJson(row.Expected);
                if (!owner.Expect("attributes", row.Id, () =>
                {
                    return owner._document.Objects.ModifyAttributes(row.Id, row.Expected!, quiet: true);
                })) return false;
                _changed.Add(row.Id);
                _attributesChanged.Add(row.Id);
                owner._fault?.Invoke(NativeWriteStep.Attributes);
            }
            // Snapshotted with ToArray, then each owned material that no object references any
            // more is deleted and remembered in _pruned.
            foreach (var index in owner._ownedMaterials.Where(index => !Used(index)).ToArray())
            {
                if (!DeleteMaterial(index)) return false;
                _pruned.Add(index);
            }
            // Even when every step succeeded, a foreign change seen during the write makes the
            // batch fail.
            return !ForeignChanges;
        }

        /// <summary>
        /// Checks that the object count is unchanged, and that each row now has the candidate
        /// geometry (or its old geometry if there was none), the expected attribute JSON and the
        /// expected appearance.
        /// </summary>
        public bool VerifyApplied() => !ForeignChanges && owner._document.Objects.GetObjectList(ObjectType.AnyObject).Count() == _objectCount &&
            rows.All(row =>
            {
                var obj = owner._document.Objects.FindId(row.Id);
                return obj is not null && GeometryBase.GeometryEquals(obj.Geometry, row.Candidate?.Geometry ?? row.Before.Value) &&
                    row.Expected is not null && RhinoEditableSourceReader.AttributesJson(obj.Attributes) == row.ExpectedJson &&
                    AppearanceMatches(obj, row.ExpectedAppearance ?? row.BeforeAppearance);
            });

        public bool End(uint serial)
        {
            // Repeating End with a serial that was already closed succeeds without touching the
            // document.
            if (_ended == serial) return true;
            // Only the record that is currently open can be ended.
            if (owner._document.CurrentUndoRecordSerialNumber != serial) return false;
            // The flag marks the owner as closing its own record while EndUndoRecord runs, and
            // finally resets it even if the call throws.
            owner._closingRecord = true;
            bool ended;
            try { ended = owner.Expect("record", Guid.Empty, () => owner._document.EndUndoRecord(serial)); }
            finally { owner._closingRecord = false; }
            if (ended)
            {
                _ended = serial;
                // Saved for CanUndoOwned, which requires this to be exactly serial + 1.
                owner._nextRecord = owner._document.NextUndoRecordSerialNumber;
            }
            owner._fault?.Invoke(NativeWriteStep.End);
            return ended;
        }

        /// <summary>
        /// Example: after End(7), undo is allowed only if something changed, no record is open, the
        /// next record number is still 8, and no command is running.
        /// </summary>
        public bool CanUndoOwned(uint serial) => !ForeignChanges &&
            (_changed.Count > 0 || _created.Count > 0) && _ended == serial &&
            owner._document.CurrentUndoRecordSerialNumber == 0 &&
            owner._document.NextUndoRecordSerialNumber == owner._nextRecord &&
            owner._nextRecord == serial + 1 &&
            !RhinoSdkCompatibility.InCommand(owner._document);

        public bool Undo(uint serial)
        {
            if (!CanUndoOwned(serial)) return false;
            // The recovery sets are filled with exactly what this batch touched before Rhino's
            // undo runs.
            owner._recoveryTargets.Clear();
            owner._recoveryTargets.UnionWith(_geometryChanged);
            owner._recoveryAttributes.Clear();
            owner._recoveryAttributes.UnionWith(_attributesChanged);
            owner._recoveryMaterials.Clear();
            owner._recoveryMaterials.UnionWith(_created.Concat(_pruned));
            owner._recoveryEvents.Clear();
            return owner.Expect("undo", Guid.Empty, () =>
            {
                var undone = owner._document.Undo();
                var next = owner._document.CurrentUndoRecordSerialNumber;
                // After the undo, the record now open must be the one numbered _nextRecord, and
                // that record is closed here.
                var ended = next == owner._nextRecord && owner._document.EndUndoRecord(next);
                if (!undone || !ended || ForeignChanges) return false;
                // Set before VerifyRestored is called, because VerifyRestored requires it.
                _historyRestored = true;
                if (!VerifyRestored()) return false;
                // Redo history is cleared, so the undone batch cannot be reapplied, and the flag
                // brackets the call like _closingRecord does.
                owner._clearingRecoveryRedo = true;
                try { owner._document.ClearRedoRecords(); }
                finally { owner._clearingRecoveryRedo = false; }
                return !ForeignChanges;
            });
        }

        public bool Restore()
        {
            uint current;
            // Refuses on foreign changes, on a changed model unit system, or when an undo record
            // other than this batch's is open.
            if (ForeignChanges ||
                owner._document.ModelUnitSystem != owner._units ||
                ((current = owner._document.CurrentUndoRecordSerialNumber) != 0 && current != owner._record)) return false;
            // True only when this batch's own record is still open, so the restoring writes land
            // inside it.
            _historyRestored = current == owner._record;
            // A row whose original object material was deleted cannot be put back, so Restore
            // fails before writing anything.
            if (rows.Any(row => row.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject &&
                row.Attributes.MaterialIndex >= 0 && owner._document.Materials[row.Attributes.MaterialIndex].IsDeleted)) return false;
            // Only rows that Write actually changed get their captured geometry and attributes
            // written back.
            foreach (var row in rows.Where(row => _changed.Contains(row.Id)))
            {
                if (!owner.Expect("replace", row.Id, () => Replace(row.Id, row.Before.Value)) ||
                    !owner.Expect("attributes", row.Id, () => owner._document.Objects.ModifyAttributes(row.Id, row.Attributes, quiet: true)))
                    return false;
            }
            // DeleteMaterial skips indices already deleted and fails on any created material that
            // an object still uses.
            foreach (var index in _created)
                if (!DeleteMaterial(index)) return false;
            return !ForeignChanges;
        }

        /// <summary>
        /// Requires that history was restored and that every row matches its captured geometry,
        /// attribute JSON and appearance. It also requires every material this batch created to be
        /// deleted.
        /// </summary>
        public bool VerifyRestored() => _historyRestored && !ForeignChanges && owner._document.Objects.GetObjectList(ObjectType.AnyObject).Count() == _objectCount &&
            rows.All(row =>
            {
                var obj = owner._document.Objects.FindId(row.Id);
                return obj is not null && GeometryBase.GeometryEquals(obj.Geometry, row.Before.Value) &&
                    RhinoEditableSourceReader.AttributesJson(obj.Attributes) == row.BeforeJson &&
                    AppearanceMatches(obj, row.BeforeAppearance);
            }) && _created.All(index => owner._document.Materials[index].IsDeleted);

        /// <summary>
        /// An object material index that points at a deleted material never matches, even if the
        /// appearance read back happens to be equal.
        /// </summary>
        private bool AppearanceMatches(RhinoObject obj, SourceAppearance expected) =>
            (obj.Attributes.MaterialSource != ObjectMaterialSource.MaterialFromObject || obj.Attributes.MaterialIndex < 0 ||
                !owner._document.Materials[obj.Attributes.MaterialIndex].IsDeleted) &&
            RhinoEditableSourceReader.ReadAppearance(obj, owner._document, ComponentIndex.Unset) == expected;

        /// <summary>
        /// Ends the owner's active phase before redrawing the views.
        /// </summary>
        public void Redraw() { owner._active = false; owner._document.Views.Redraw(); }

        /// <summary>
        /// After a successful apply, indices of deleted materials are dropped from the owned set
        /// and the materials created by this batch are added.
        /// </summary>
        internal void AdoptMaterials(bool applied)
        {
            owner._active = false;
            if (applied)
            {
                owner._ownedMaterials.RemoveWhere(index => owner._document.Materials[index].IsDeleted);
                foreach (var index in _created) owner._ownedMaterials.Add(index);
            }
        }

        /// <summary>
        /// Scans every document object for an object-sourced material reference to this index.
        /// </summary>
        private bool Used(int index) => owner._document.Objects.GetObjectList(ObjectType.AnyObject).Any(obj => obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject && obj.Attributes.MaterialIndex == index);

        /// <summary>
        /// An already deleted material counts as done. A material still in use is never deleted and
        /// makes the call fail.
        /// </summary>
        private bool DeleteMaterial(int index) => owner._document.Materials[index].IsDeleted ||
            (!Used(index) && owner.Expect("delete-material", Guid.Empty, () => owner._document.Materials.DeleteAt(index)));

        /// <summary>
        /// Uses the Replace overload that fits the geometry's type; any other geometry type returns
        /// false.
        /// </summary>
        private bool Replace(Guid id, GeometryBase geometry) => geometry switch
        {
            Brep brep => owner._document.Objects.Replace(id, brep),
            Extrusion extrusion => owner._document.Objects.Replace(id, extrusion),
            Mesh mesh => owner._document.Objects.Replace(id, mesh),
            Surface surface => owner._document.Objects.Replace(id, surface),
            _ => false,
        };
    }
}
