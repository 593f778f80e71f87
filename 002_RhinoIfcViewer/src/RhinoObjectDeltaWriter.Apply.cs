/*
 * Applies batches of reverse-sync edits to objects in a Rhino document. The constructor captures
 * the document's identity, units and tolerance, along with the export receipt's lane mappings,
 * storeys, roof assemblies and window, door and stair sources. It then creates a hidden control
 * whose BeginInvoke serves as the UI dispatcher. ApplyAsync prepares rows on the UI thread in
 * small time-boxed chunks and runs one native write transaction over every prepared edit. If that
 * succeeds, it advances the revision stamp. Cleanup always dispatches afterwards to dispose
 * prepared edits and clear per-batch window, door and stair state, and the bits of _busy
 * coordinate re-entry and deferred release.
 */
using BrasaVan.Integration.ReverseSync;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter :
    INativeReverseBinding,
    IDisposable
{
    /// <summary>
    /// Per-batch door state, keyed by Guid; cleanup clears it after every ApplyAsync call, whatever
    /// the outcome.
    /// </summary>
    private readonly Dictionary<Guid, (ArchitecturalDoor Door, JsonElement Geometry)> _doorUpdates = [];
    private readonly Dictionary<Guid, (ArchitecturalWindow Window, JsonElement Geometry)> _windowUpdates = [];
    private readonly Dictionary<Guid, FillCutOwner> _fillCutOwners = [];
    private readonly Dictionary<Guid, Guid> _fillCutHosts = [];
    /// <summary>
    /// Holds fill-cut hosts staged during a batch; AcceptFillCutHosts runs only after a commit
    /// whose status is "applied".
    /// </summary>
    private readonly Dictionary<Guid, Guid> _pendingFillCutHosts = [];
    private readonly HashSet<int> _ownedMaterials = [];
    /// <summary>
    /// Shared geometry budget of 128 MiB (134,217,728 bytes), 4,096 objects, 100,000 faces and
    /// 2,000,000 vertices. The original snapshots, per-row captures in Prepare and candidate
    /// preparation all draw on it.
    /// </summary>
    private readonly NativeGeometryBudget _budget = new(maxBytes: 128L * 1024 * 1024, maxObjects: 4096, maxFaces: 100_000, maxVertices: 2_000_000);
    private readonly HostEventSubscriptions _events = new(null);
    private readonly HashSet<Guid> _recoveryTargets = [], _recoveryAttributes = [];
    private readonly HashSet<int> _recoveryMaterials = [];
    private readonly Dictionary<string, int> _recoveryEvents = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches source descriptors that passed the digest check once, so later rows for the same
    /// source skip re-reading. Cleanup does not clear it, so it persists across batches.
    /// </summary>
    private readonly Dictionary<Guid, EditableSource> _descriptors = [];
    private readonly Dictionary<Guid, ArchitecturalStair> _currentStairs = [];
    /// <summary>
    /// Per-batch stair updates, keyed by Guid; cleared together with _currentStairs in cleanup.
    /// </summary>
    private readonly Dictionary<Guid, (Guid AssemblyId, ArchitecturalStairPart Part, SourceFrame Frame, Guid EditStoreyId)> _stairUpdates = [];
    private readonly Dictionary<Guid, ArchitecturalStairPart> _stairTypeState = [];
    private readonly Dictionary<Guid, HashSet<Guid>> _stairTypeMembers = [];

    internal RhinoObjectDeltaWriter(
        RhinoDoc document,
        ExportIdentityReceipt receipt,
        ExportRevisionStamp stamp,
        DocumentRevisionState revisions,
        Func<bool> context,
        Action<NativeWriteStep>? fault = null)
    {
        _document = document;
        _serial = document.RuntimeSerialNumber;
        _units = document.ModelUnitSystem;
        // Factor from model units to metres: millimetre models give 0.001, metre models give 1.
        // Ready rejects non-positive or non-finite values.
        _scale = RhinoMath.UnitScale(_units, UnitSystem.Meters);
        _tolerance = document.ModelAbsoluteTolerance;
        _stamp = stamp;
        _revisions = revisions;
        _context = context;
        _fault = fault;
        // Only occurrences in the listed lanes are mapped, keyed ordinally by GlobalId; a
        // duplicate GlobalId makes ToDictionary throw and construction fails.
        _mapping = receipt.Occurrences
            .Where(row => row.Lane is "Affine" or "Analytic" or "ArchitecturalWall" or "ArchitecturalRoof" or "ArchitecturalDoor" or "ArchitecturalRamp" or "ArchitecturalFloor" or "ArchitecturalCeiling" or "ArchitecturalWindow" or "ArchitecturalStairPart")
            .ToDictionary(row => row.GlobalId, StringComparer.Ordinal);
        _panelStoreys = receipt.Storeys.ToDictionary(storey => storey.GlobalId, StringComparer.Ordinal);
        // Maps each roof panel id to its owning assembly; a panel listed under two assemblies
        // throws a duplicate-key error.
        _roofOwners = receipt.RoofAssemblies.SelectMany(assembly =>
            assembly.PanelIds.Select(id => (Id: id, Assembly: assembly))).ToDictionary(entry => entry.Id, entry => entry.Assembly);
        _reservedIds = [.. receipt.ReservedIds];
        _protectedOpeningIds = [.. receipt.ProtectedOpeningIds];
        _windows = receipt.Occurrences
            .Where(row => row.WindowSource?.WindowSource is not null)
            .ToDictionary(row => row.SourceId, row => row.WindowSource!);
        _doors = receipt.Occurrences
            .Where(row => row.DoorSource?.DoorSource is not null)
            .ToDictionary(row => row.SourceId, row => row.DoorSource!);
        InitializeFillCuts();
        _stairSources = receipt.Occurrences
            .Where(row => row.StairSource?.StairSource is not null)
            .ToDictionary(row => row.SourceId, row => row.StairSource!);
        InitializeStairTypes();
        // Snapshots originals for every mapped source id plus every window and door part id,
        // de-duplicated, so Prepare can later compare current geometry against the exported state.
        _originals = new(
            stamp,
            _mapping.Values.Select(row => row.SourceId)
                .Concat(_windows.Values.SelectMany(source => source.WindowSource!.Parts.Select(part => part.Id)))
                .Concat(_doors.Values.SelectMany(source => source.DoorSource!.Parts.Select(part => part.Id)))
                .Distinct(),
            _budget,
            geometry => geometry.Duplicate(),
            RhinoGeometryAdapter.Measure);
        // The control's handle binds to the thread creating it, so BeginInvoke marshals every
        // dispatched action back to that thread.
        _ui = new System.Windows.Forms.Control();
        _dispatch = action => _ui.BeginInvoke(action);
        try
        {
            // Reading Handle forces the window handle into existence; BeginInvoke throws on a
            // control that has no handle.
            _ = _ui.Handle;
            RegisterEvents();
        }
        catch
        {
            // Releases whatever was already set up before rethrowing, so a failed constructor
            // leaves no registered events behind.
            Release();
            throw;
        }
    }

    /// <summary>
    /// Current while not disposed or foreign and the context callback agrees, and either a write is
    /// active or the captured stamp is still the document's revision.
    /// </summary>
    public bool IsCurrent => !_disposed && !_foreign && _context() && (_active || _revisions.IsCurrent(_stamp));
    public string HostStamp => Stamp(_stamp);
    public bool OwnsRevision(uint serial) => serial == _serial && _active && _action is not null && !_foreign;
    public async Task<ReverseWriteOutcome> ApplyAsync(ReverseDeltaBatch batch, ReverseCommitGuard guard)
    {
        // Bit 0 of _busy marks a batch in progress. A concurrent call gets "rejected" without
        // touching any per-batch state.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return new("rejected", Array.Empty<string>(), HostStamp);
        _windowUpdates.Clear();
        var prepared = new List<Prepared>();
        string status = "rejected";
        try
        {
            int offset = 0, attributeBytes = 0;
            // Each dispatch handles at most 16 rows or roughly 8 ms, so the UI thread is not
            // blocked. Offset and the byte total carry across dispatches, and a false result
            // rejects the whole batch.
            while (offset < batch.Occurrences.Count)
            {
                if (!await UiDispatchOperation.DispatchAsync(
                        _dispatch,
                        () => IsCurrent && !guard.Token.IsCancellationRequested,
                        () =>
                        {
                            // A batch built against a different host stamp is refused before any
                            // row is prepared.
                            if (!Ready() || batch.Binding.HostStamp != HostStamp) return false;
                            var phase = Stopwatch.GetTimestamp();
                            int chunk = 0;
                            do
                            {
                                var rowStart = Stopwatch.GetTimestamp();
                                var row = batch.Occurrences[offset];
                                // Window, door and stair rows go to dedicated preparers that may
                                // yield several parts; a null list sends the row to the generic
                                // Prepare instead.
                                var parts = row.State.GetProperty("lane").GetString() switch
                                {
                                    "architectural-window" => PrepareWindow(row),
                                    "architectural-door" => PrepareDoor(row),
                                    "architectural-stair-part" => PrepareStair(row),
                                    _ => null,
                                };
                                if (parts is not null)
                                {
                                    foreach (var part in parts)
                                    {
                                        prepared.Add(part);
                                        // Counts two bytes per char of before-JSON. The whole
                                        // batch fails once the total exceeds 8 MiB: 128 edits of
                                        // 32,768 chars each make exactly 8,388,608 bytes and pass,
                                        // while one more char fails. The checked multiply throws
                                        // on overflow.
                                        attributeBytes += checked(part.BeforeJson.Length * 2);
                                    }
                                    _longestPreparationMs = Math.Max(_longestPreparationMs, MonotonicClock.GetElapsedTime(rowStart).TotalMilliseconds);
                                    offset++;
                                    chunk++;
                                    if (attributeBytes > 8 * 1024 * 1024) return false;
                                    continue;
                                }
                                var edit = Prepare(row);
                                _longestPreparationMs = Math.Max(_longestPreparationMs, MonotonicClock.GetElapsedTime(rowStart).TotalMilliseconds);
                                // One row that cannot be prepared rejects the entire batch rather
                                // than skipping it.
                                if (edit is null) return false;
                                prepared.Add(edit);
                                offset++;
                                chunk++;
                                attributeBytes += checked(edit.BeforeJson.Length * 2);
                                if (attributeBytes > 8 * 1024 * 1024) return false;
                            }
                            while (offset < batch.Occurrences.Count && chunk < 16 && MonotonicClock.GetElapsedTime(phase).TotalMilliseconds < 8);
                            return true;
                        },
                        guard.Token))
                    return new("rejected", Array.Empty<string>(), HostStamp);
            }
            bool committed = await UiDispatchOperation.DispatchAsync(
                _dispatch,
                () => IsCurrent && !guard.Token.IsCancellationRequested,
                () =>
                {
                    // All prepared edits commit together in one transaction, and guard.TryCommit
                    // decides at commit time whether to proceed.
                    var transaction = new WriteBatch(this, prepared);
                    status = NativeWriteTransaction.Execute(transaction, guard.TryCommit);
                    ExportRevisionStamp observed;
                    // Recovery is forced when the transaction asks for it, the document turned
                    // foreign, the new revision cannot be captured, or the originals cannot
                    // advance. The writer then marks itself disposed so IsCurrent turns false.
                    if (status == "recovery-required" || _foreign ||
                        !_revisions.TryCapture(_serial, _stamp.CoordinatorGeneration, out observed) ||
                        !_originals.AdvanceOwned(_stamp, observed))
                    {
                        status = "recovery-required";
                        _disposed = true;
                    }
                    else
                    {
                        _stamp = observed;
                        // Materials are adopted with true only on "applied"; stair types and
                        // fill-cut hosts are accepted only in that case as well.
                        transaction.AdoptMaterials(status == "applied");
                        if (status == "applied")
                        {
                            AcceptStairTypes();
                            AcceptFillCutHosts();
                        }
                    }
                    return true;
                },
                guard.Token);
            // GlobalIds are reported only for a committed, applied batch; a failed dispatch
            // reports "rejected" regardless of status.
            return new(committed ? status : "rejected",
                committed && status == "applied" ? batch.Occurrences.Select(row => row.GlobalId).ToArray() : Array.Empty<string>(), HostStamp);
        }
        finally
        {
            bool cleanupFailed = false;
            // Cleanup uses an always-true predicate and no cancellation, so it still runs after a
            // cancelled or stale batch; if it cannot dispatch at all, an exception replaces the
            // result.
            if (!await UiDispatchOperation.DispatchAsync(
                    _dispatch,
                    () => true,
                    () =>
                    {
                        _windowUpdates.Clear();
                        _currentWindows = null;
                        _windowDefinitions = null;
                        _doorUpdates.Clear();
                        _currentDoors = null;
                        _doorDefinitions = null;
                        _stairUpdates.Clear();
                        _currentStairs.Clear();
                        _stairDefinitions = null;
                        // Each edit is disposed in its own try so one failure does not leave later
                        // edits undisposed.
                        foreach (var edit in prepared)
                            try
                            {
                                edit.Dispose();
                            }
                            catch
                            {
                                cleanupFailed = true;
                            }
                        // Setting bit 1 requests release once the in-progress bit is cleared.
                        if (_disposed || cleanupFailed)
                        {
                            _disposed = true;
                            AtomicCompatibility.Or(ref _busy, 2);
                        }
                        // Clears bit 0; if bit 1 is set, this call releases native resources.
                        if ((AtomicCompatibility.And(ref _busy, ~1) & 2) != 0) Release();
                        // Throws only after release so the failure surfaces without leaking
                        // resources.
                        if (cleanupFailed) throw new InvalidOperationException("Native resource cleanup failed.");
                        return true;
                    },
                    CancellationToken.None))
                throw new InvalidOperationException("Native cleanup dispatch failed.");
        }
    }

    /// <summary>
    /// Requires the same document, still active, with units and tolerance unchanged since
    /// construction and a usable scale. It must not be inside a command, undo, redo or undo
    /// recording.
    /// </summary>
    private bool Ready() => IsCurrent && _document.RuntimeSerialNumber == _serial &&
                            _serial == RhinoDoc.ActiveDoc?.RuntimeSerialNumber && _document.ModelUnitSystem == _units &&
                            _document.ModelAbsoluteTolerance == _tolerance && _scale > 0 && NumericCompatibility.IsFinite(_scale) &&
                            !RhinoSdkCompatibility.InCommand(_document) && !_document.UndoActive && !_document.RedoActive &&
                            !_document.UndoRecordingIsActive;

    /// <summary>
    /// Builds one generic edit, or null to reject. Ownership of the duplicated geometry, attributes
    /// and candidate passes to Prepared only on success.
    /// </summary>
    private Prepared? Prepare(ReverseOccurrence row)
    {
        // Rejects rows with no mapped identity, a missing object or an object that is not
        // editable.
        if (!_mapping.TryGetValue(row.GlobalId, out var identity) || _document.Objects.FindId(identity.SourceId) is not RhinoObject obj || !Editable(obj))
            return null;
        var lane = identity.Lane;
        // Panel-like lanes, and any row touching appearance, are refused when the object carries
        // sub-object materials or Brep face colours.
        if ((lane is "ArchitecturalWall" or "ArchitecturalFloor" or "ArchitecturalCeiling" or "ArchitecturalRoof" or "ArchitecturalRamp" ||
             row.State.GetProperty("impact").GetProperty("appearance").GetBoolean()) &&
            (obj.HasSubobjectMaterials || obj.Geometry is Brep sourceBrep && RhinoEditableSourceReader.HasFaceColors(sourceBrep)))
            return null;
        if (!_descriptors.TryGetValue(identity.SourceId, out var expectedSource))
        {
            expectedSource = RhinoEditableSourceReader.Read(obj, _document, true);
            // A digest mismatch means the object's source no longer matches what was exported, so
            // the row is rejected and nothing is cached.
            if (ReverseSyncProtocol.SourceDefinitionDigest(expectedSource) != identity.DefinitionSha256) return null;
            _descriptors.Add(identity.SourceId, expectedSource);
        }
        OwnedNativeGeometry<GeometryBase>? owned = null;
        NativeGeometryCandidate? candidate = null;
        ObjectAttributes? attributes = null;
        try
        {
            // Captures a duplicate of the current geometry against the shared budget; exceeding it
            // rejects the row.
            if (!_budget.TryCapture(() => obj.Geometry.Duplicate(), RhinoGeometryAdapter.Measure(obj.Geometry), RhinoGeometryAdapter.Measure, out owned)) return null;
            attributes = obj.Attributes.Duplicate();
            string attributesBefore = RhinoEditableSourceReader.AttributesJson(attributes);
            // Attribute JSON longer than 65,536 chars is rejected before any geometry work.
            if (attributesBefore.Length > 65536) return null;
            GeometryTarget? target = null;
            if (row.State.GetProperty("impact").GetProperty("geometry").GetBoolean())
            {
                // Geometry edits need the original snapshot for the current stamp.
                if (!_originals.TryGet(identity.SourceId, obj.Geometry, _stamp, out var original)) return null;
                target = Target(row.State.GetProperty("geometry"), expectedSource, attributes);
                // A wall target that would move hosted elements is refused.
                if (target is ArchitecturalWallTarget wall && MovesHostedWall(wall, expectedSource)) return null;
                // When the target matches the original layered body and the geometry still equals
                // its snapshot, no candidate is built and it stays null.
                if (!(MatchesOriginalLayeredBody(expectedSource, target) && GeometryBase.GeometryEquals(obj.Geometry, original)))
                {
                    // For a ramp whose current geometry already matches the target panel
                    // construction, no candidate is built.
                    bool rampBody = expectedSource.RampConstruction is not null && target is ArchitecturalPanelTarget panel &&
                                    MatchesRampBody(obj.Geometry, panel.Construction);
                    if (!rampBody)
                    {
                        // Tolerance is passed in metres: 0.01 in a millimetre model with scale
                        // 0.001 gives 1e-5 m.
                        candidate = RhinoGeometryAdapter
                            .PrepareCandidate(original, expectedSource, target, _scale, _tolerance * _scale, _budget)
                            .Candidate;
                        if (candidate is null) return null;
                    }
                }
            }
            var result = new Prepared(
                identity.SourceId,
                row.State,
                owned,
                attributes,
                attributesBefore,
                candidate,
                target,
                RhinoEditableSourceReader.ReadAppearance(obj, _document, ComponentIndex.Unset));
            // Nulling the locals hands ownership to result, so the finally block disposes only
            // what an early return or exception left behind.
            owned = null;
            attributes = null;
            candidate = null;
            return result;
        }
        finally
        {
            owned?.Dispose();
            attributes?.Dispose();
            candidate?.Dispose();
        }
    }

    /// <summary>
    /// Returns true when the target reproduces the exported wall or non-ramp panel construction.
    /// Origins and dimensions are checked to 1e-9 m, and construction matching uses the model
    /// tolerance in metres.
    /// </summary>
    private bool MatchesOriginalLayeredBody(EditableSource source, GeometryTarget target)
    {
        const double tolerance = 1e-9;
        static bool Near(double left, double right) => Math.Abs(left - right) <= tolerance;
        static bool SameOrigin(Vertex3 left, Vertex3 right) =>
            Near(left.X, right.X) && Near(left.Y, right.Y) && Near(left.Z, right.Z);
        double modelToleranceMetres = _scale * _tolerance;
        if (target is ArchitecturalWallTarget wall && source.WallConstruction is { } construction && source.Member is { } member &&
            wall.Construction.Matches(construction.OwnerId, wall.Member, modelToleranceMetres) &&
            SameOrigin(wall.Member.Placement.OriginMetres, member.Placement.OriginMetres) &&
            Near(wall.Member.Profile.WidthMetres, member.Profile.WidthMetres) &&
            Near(wall.Member.Profile.DepthMetres, member.Profile.DepthMetres) &&
            Near(wall.Member.SweepMetres, member.SweepMetres) &&
            (wall.Construction.Openings ?? []).SequenceEqual(construction.Openings ?? []))
            return true;
        // The panel branch excludes ramp constructions and compares only owner, reference origin
        // and thickness.
        return target is ArchitecturalPanelTarget panel && source.RampConstruction is null && source.PanelConstruction is { } panelConstruction &&
               panel.Construction.Matches(panelConstruction.OwnerId, modelToleranceMetres) &&
               SameOrigin(panel.Construction.ReferenceFrame.OriginMetres, panelConstruction.ReferenceFrame.OriginMetres) &&
               Near(panel.Construction.ThicknessMetres, panelConstruction.ThicknessMetres);
    }
}
