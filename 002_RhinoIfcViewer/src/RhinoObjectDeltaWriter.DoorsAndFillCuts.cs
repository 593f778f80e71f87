/*
 * Checks whether a batch of prepared edits to doors, windows and walls can be written back as one
 * consistent set, and tracks which wall hosts each fill cut. OwnsCompleteFills reads the wall rows
 * in the batch, records the fill-cut openings they propose, and widens the set of affected windows
 * and doors. It then compares each referred opening's live and proposed state and stages host
 * moves in _pendingFillCutHosts, before running OwnsCompleteWindows and OwnsCompleteDoors with a
 * locator that prefers the batch's proposals. AcceptFillCutHosts commits the staged moves into
 * _fillCutHosts, so it must run only after a check that staged them.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using BrasaVan.Integration;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter : INativeReverseBinding, IDisposable
{
    /// <summary>
    /// Returns false at the first inconsistency. Every exported door whose type id or type name is
    /// touched by an edit is checked, because a type edit reaches all of its instances. The check
    /// covers the host opening, the geometry's fit in the wall, and agreement with other doors of
    /// the same type.
    /// </summary>
    private bool OwnsCompleteDoors(
        IReadOnlyList<Prepared> rows,
        Func<Guid, FillCutLocation?> locate)
    {
        // With no door edits there is nothing that could break door consistency.
        if (_doorUpdates.Count == 0)
        {
            return true;
        }

        var current = CurrentDoors();
        // Type ids and names (names compared case-insensitively) from the edits pick out which
        // doors, edited or not, must be checked.
        var changedTypeIds = new HashSet<Guid>(_doorUpdates.Values.Select(
            update => update.Door.TypeId));
        var changedTypeNames = new HashSet<string>(
            _doorUpdates.Values.Select(update => update.Door.TypeName),
            StringComparer.OrdinalIgnoreCase);
        // types holds the last accepted width, height, depth and appearances per type id; names
        // maps each type name to the single id allowed to use it.
        var types = new Dictionary<
            Guid,
            (ArchitecturalDoor Door, double Width, double Height, double Depth)>();
        var names = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in _doors.Values)
        {
            var exportedDoor = source.Door;
            var doorSource = source.DoorSource;
            // An exported door that no longer exists in the current state makes the batch
            // incomplete.
            if (!current.TryGetValue(exportedDoor.Id, out var currentDoor))
            {
                return false;
            }

            // Unchanged doors are checked in their current state, with no edited geometry.
            var update = _doorUpdates.TryGetValue(exportedDoor.Id, out var changed)
                ? changed
                : (Door: currentDoor, Geometry: default);
            var door = update.Door;
            if (changedTypeIds.Contains(door.TypeId)
                || changedTypeNames.Contains(door.TypeName))
            {
                // locate gives the opening as this batch leaves it; it must still sit in the
                // door's own host wall.
                var opening = locate(exportedDoor.OpeningId);
                if (opening is null || opening.Host != door.HostId)
                {
                    return false;
                }

                double depth;
                // An edited door is validated from its JSON geometry; an unedited one is measured
                // from its first leaf in the model below.
                if (_doorUpdates.TryGetValue(exportedDoor.Id, out var replacement))
                {
                    var changedGeometry = replacement.Geometry;
                    var width = changedGeometry.GetProperty("widthM").GetDouble();
                    var height = changedGeometry.GetProperty("heightM").GetDouble();
                    var doorOrigin = Vector(changedGeometry.GetProperty("origin"));
                    // The edited width and height must match the host opening.
                    if (!Near(width, opening.Opening!.WidthMetres)
                        || !Near(height, opening.Opening.HeightMetres))
                    {
                        return false;
                    }
                    // Each cut wall needs an X axis parallel or antiparallel to the door's (|dot|
                    // within 1e-8 of 1), matching size, no crown rise or recess, and the sill and
                    // centre implied by the door origin. For example, with normal -1, width 0.9
                    // and delta·X of 1.45, the centre is 1.45 - 0.45 = 1.0.
                    foreach (var cut in doorSource.Cuts)
                    {
                        var cutOpening = locate(cut.Opening.Id);
                        if (cutOpening is null)
                        {
                            return false;
                        }

                        var delta = Subtract(doorOrigin, cutOpening.Member.Placement.OriginMetres);
                        var normal = Dot(
                            doorSource.Placement.XAxis,
                            cutOpening.Member.Placement.XAxis);
                        if (Math.Abs(Math.Abs(normal) - 1) > 0.00000001
                            || !Near(cutOpening.Opening!.WidthMetres, width)
                            || !Near(cutOpening.Opening.HeightMetres, height)
                            || cutOpening.Opening.CrownRiseMetres != 0
                            || cutOpening.Opening.RecessDepthMetres is not null
                            || !Near(Dot(delta, cutOpening.Member.Placement.ZAxis), cutOpening.Opening.SillMetres)
                            || !Near(Dot(delta, cutOpening.Member.Placement.XAxis) + normal * width / 2, cutOpening.Opening.CenterMetres))
                        {
                            return false;
                        }
                    }
                    // Parts are keyed by the Guid parsed from each part's "id".
                    var parts = changedGeometry.GetProperty("parts").EnumerateArray()
                        .ToDictionary(
                            part => Guid.Parse(part.GetProperty("id").GetString()!));
                    // The batch must carry exactly as many rows for this door's parts as the door
                    // source has parts.
                    if (rows.Count(row => parts.ContainsKey(row.Id)) != doorSource.Parts.Count)
                    {
                        return false;
                    }

                    // Frame parts give the door's extents; index 1 of min/max is used as depth, 0
                    // as width and 2 as height.
                    var frames = doorSource.Parts.Where(part => part.Role == "Frame")
                        .Select(part => parts[part.Id].Clone()).ToArray();
                    var front = frames.Min(part => part.GetProperty("min")[1].GetDouble());
                    var back = frames.Max(part => part.GetProperty("max")[1].GetDouble());
                    // The door origin must lie on the wall's mid-plane with Y axes parallel. The
                    // frame's depth span, flipped by normalProduct, must overlap the wall on both
                    // sides. For a 0.3 wall and a 0.01 tolerance, the lower end must be below 0.14
                    // and the upper end above -0.14.
                    var normalOffset = Dot(Subtract(doorOrigin, opening.Member.Placement.OriginMetres),
                        opening.Member.Placement.YAxis);
                    var normalProduct = Dot(doorSource.Placement.YAxis,
                        opening.Member.Placement.YAxis);
                    if (!Near(normalOffset, 0)
                        || Math.Abs(Math.Abs(normalProduct) - 1) > 0.00000001
                        || normalOffset + Math.Min(
                            front * normalProduct,
                            back * normalProduct)
                            >= opening.Member.Profile.DepthMetres / 2
                            - source.ToleranceMetres
                        || normalOffset + Math.Max(
                            front * normalProduct,
                            back * normalProduct)
                            <= -opening.Member.Profile.DepthMetres / 2
                            + source.ToleranceMetres
                        || !Near(frames.Min(part => part.GetProperty("min")[0].GetDouble()), 0)
                        || !Near(frames.Max(part => part.GetProperty("max")[0].GetDouble()), width)
                        || !Near(frames.Min(part => part.GetProperty("min")[2].GetDouble()), 0)
                        || !Near(frames.Max(part => part.GetProperty("max")[2].GetDouble()), height)
                        || doorSource.Parts.Any(part => !part.Appearance.IsOpaque))
                    {
                        return false;
                    }

                    // Leaves are ordered by their left edge, so leaves[0] is the leftmost when
                    // there is a pair.
                    var leaves = update.Door.LeafPartIds.Select(id => parts[id].Clone())
                        .OrderBy(part => part.GetProperty("min")[0].GetDouble()).ToArray();
                    // Depth is the first leaf's extent along index 1. For example, min 0.02 and
                    // max 0.06 give 0.04.
                    depth = leaves[0].GetProperty("max")[1].GetDouble()
                        - leaves[0].GetProperty("min")[1].GetDouble();
                    // A pair of leaves may overlap by at most the tolerance and must share the
                    // same front face.
                    if (leaves.Length == 2
                        && ((leaves[0].GetProperty("max")[0].GetDouble()
                        > leaves[1].GetProperty("min")[0].GetDouble()
                        + source.ToleranceMetres)
                        || !Near(leaves[0].GetProperty("min")[1].GetDouble(),
                            leaves[1].GetProperty("min")[1].GetDouble())))
                    {
                        return false;
                    }
                }
                else
                {
                    // The door placement is converted from metres to model units by dividing by
                    // _scale, so the leaf bounds can be read in the door's own plane.
                    var doorPlane = new Plane(
                        new Point3d(
                            doorSource.Placement.OriginMetres.X / _scale,
                            doorSource.Placement.OriginMetres.Y / _scale,
                            doorSource.Placement.OriginMetres.Z / _scale),
                        new Vector3d(
                            doorSource.Placement.XAxis.X,
                            doorSource.Placement.XAxis.Y,
                            doorSource.Placement.XAxis.Z),
                        new Vector3d(
                            doorSource.Placement.YAxis.X,
                            doorSource.Placement.YAxis.Y,
                            doorSource.Placement.YAxis.Z));
                    // A missing or unbounded first leaf means the depth cannot be measured, so the
                    // check fails.
                    var leaf = _document.Objects.FindId(door.LeafPartIds[0]);
                    if (leaf is null)
                    {
                        return false;
                    }
                    var bounds = RhinoEditableSourceReader.BoundsInPlane(
                        leaf.Geometry,
                        doorPlane);
                    if (!bounds.IsValid)
                    {
                        return false;
                    }
                    // Multiplying by _scale turns the model-unit extent back into metres, to
                    // compare with the edited doors' depths.
                    depth = (bounds.Max.Y - bounds.Min.Y) * _scale;
                }

                // When the door has no type appearances, each role's first part appearance from
                // the door source stands in, so doors of a type compare on the same footing.
                var effective = update.Door with
                {
                    TypeAppearances = door.TypeAppearances ?? doorSource.Parts
                        .GroupBy(part => part.Role)
                        .ToDictionary(role => role.Key, role => role.First().Appearance)
                };
                // A later door of the same type must agree with the earlier one on name,
                // operation, opening size, depth and the exact set of role appearances.
                if (types.TryGetValue(door.TypeId, out var expected))
                {
                    if (expected.Door.TypeName != door.TypeName
                        || expected.Door.Operation != door.Operation
                        || !Near(expected.Width, opening.Opening!.WidthMetres)
                        || !Near(expected.Height, opening.Opening.HeightMetres)
                        || !Near(expected.Depth, depth)
                        || expected.Door.TypeAppearances.Count != effective.TypeAppearances.Count
                        || expected.Door.TypeAppearances.Any(pair =>
                            !effective.TypeAppearances.TryGetValue(pair.Key, out var appearance)
                            || !appearance.Equals(pair.Value)))
                    {
                        return false;
                    }
                }
                // The entry is overwritten with this door, so each following door is compared to
                // the latest accepted one.
                types[door.TypeId] = (effective, opening.Opening!.WidthMetres,
                    opening.Opening.HeightMetres, depth);
                // One type name, ignoring case, may not map to two different type ids.
                if (names.TryGetValue(door.TypeName, out var typeId) && typeId != door.TypeId)
                {
                    return false;
                }
                names[door.TypeName] = door.TypeId;
            }
        }
        return true;
    }
    /// <summary>
    /// Registers the cuts of every exported window and door; the boolean tells AddCuts whether the
    /// owner is a door.
    /// </summary>
    private void InitializeFillCuts()
    {
        foreach (var source in _windows.Values)
        {
            AddCuts(source.Window.Id, false, source.WindowSource.Cuts);
        }
        foreach (var source in _doors.Values)
        {
            AddCuts(source.Door.Id, true, source.DoorSource.Cuts);
        }
    }

    /// <summary>
    /// Commits the host moves staged by the last OwnsCompleteFills and clears them, so they are not
    /// applied twice.
    /// </summary>
    private void AcceptFillCutHosts()
    {
        foreach (var pair in _pendingFillCutHosts)
        {
            _fillCutHosts[pair.Key] = pair.Value;
        }
        _pendingFillCutHosts.Clear();
    }

    /// <summary>
    /// Returns true when no fill cuts exist or nothing in the batch touches them. Otherwise each
    /// opening cut by an affected window or door must be locatable both live and after the batch
    /// before the window and door checks run.
    /// </summary>
    private bool OwnsCompleteFills(IReadOnlyList<Prepared> rows)
    {
        // Staged hosts from an earlier rejected check are dropped, so only this batch's moves can
        // be accepted.
        _pendingFillCutHosts.Clear();
        if (_fillCutOwners.Count == 0)
        {
            return true;
        }

        // Edited windows and doors are affected from the start; walls that carry their cut
        // openings add more below.
        var affected = new HashSet<Guid>(_windowUpdates.Keys.Concat(_doorUpdates.Keys));
        var referredOpenings = new HashSet<Guid>();
        var changedWalls = new HashSet<Guid>();
        var liveCuts = new Dictionary<Guid, FillCutLocation>();
        var proposedCuts = new Dictionary<Guid, FillCutLocation>();
        foreach (var row in rows)
        {
            // Only wall rows can move or change fill-cut openings.
            if (row.Target is not ArchitecturalWallTarget wall)
            {
                continue;
            }
            changedWalls.Add(row.Id);
            // A changed wall whose stored construction differs from its descriptor fails the whole
            // batch.
            if (!WallAttributesMatch(row.Id, row.Attributes))
            {
                return false;
            }
            foreach (var opening in wall.Construction.Openings ?? Array.Empty<ArchitecturalHostOpening>())
            {
                if (!_fillCutOwners.TryGetValue(opening.Id, out var cutOwner))
                {
                    continue;
                }
                // Two walls in one batch proposing the same opening id is ambiguous and fails.
                if (proposedCuts.ContainsKey(opening.Id))
                {
                    return false;
                }
                proposedCuts.Add(
                    opening.Id,
                    new FillCutLocation(row.Id, opening, wall.Member));
                affected.Add(cutOwner.FillId);
            }
        }

        if (affected.Count == 0)
        {
            return true;
        }

        // Every opening cut by an affected fill is gathered, since moving one cut can upset the
        // others; an owner that is neither a known window nor a known door fails.
        foreach (var ownerId in affected)
        {
            IReadOnlyList<ArchitecturalFillCutSource>? cuts = null;
            if (_windows.TryGetValue(ownerId, out var window))
            {
                cuts = window.WindowSource.Cuts;
            }
            else if (_doors.TryGetValue(ownerId, out var door))
            {
                cuts = door.DoorSource.Cuts;
            }
            if (cuts is null)
            {
                return false;
            }
            foreach (var cut in cuts)
            {
                referredOpenings.Add(cut.Opening.Id);
            }
        }

        foreach (var openingId in referredOpenings)
        {
            // location is the opening in its live host; proposed is the opening as this batch
            // leaves it.
            var location = LocateFillCutOpening(openingId);
            var proposed = CutOpening(openingId);
            if (location is null || proposed is null)
            {
                return false;
            }
            var cutOwner = _fillCutOwners[openingId];
            var ownerAccepted = cutOwner.Door
                ? _doorUpdates.ContainsKey(cutOwner.FillId)
                : _windowUpdates.ContainsKey(cutOwner.FillId);
            // An opening whose fill is not being edited may not change host or opening data,
            // because nothing would keep the fill in step.
            if (!ownerAccepted && (location.Host != proposed.Host
                || location.Opening != proposed.Opening))
            {
                return false;
            }
            // Host moves are only staged here and take effect in AcceptFillCutHosts.
            if (location.Host != proposed.Host)
            {
                _pendingFillCutHosts.Add(openingId, proposed.Host);
            }
        }

        // Both checks receive CutOpening, so they judge fills against the post-batch openings.
        return OwnsCompleteWindows(rows, CutOpening) && OwnsCompleteDoors(rows, CutOpening);

        // The opening as it stands in its live host wall, read once per opening.
        FillCutLocation? LocateFillCutOpening(Guid openingId)
        {
            // Each opening is read from the model at most once per check.
            if (liveCuts.TryGetValue(openingId, out var cached)) return cached;
            // Null when the opening has no recorded host, the host object is gone, its
            // construction lacks the opening, or no member can be read from it.
            if (!_fillCutHosts.TryGetValue(openingId, out var hostId) || _document.Objects.FindId(hostId) is not RhinoObject host ||
                WallConstruction(host.Attributes)?.Openings?.FirstOrDefault(opening => opening.Id == openingId) is not { } opening ||
                RhinoEditableSourceReader.Read(host, _document, false).Member is not { } member) return null;
            return liveCuts[openingId] = new FillCutLocation(hostId, opening, member);
        }

        // The opening as this batch leaves it: a changed wall's proposal, else the live one unless its wall changed.
        FillCutLocation? CutOpening(Guid openingId) =>
            proposedCuts.TryGetValue(openingId, out var proposed) ? proposed
            : _fillCutHosts.TryGetValue(openingId, out var hostId) && changedWalls.Contains(hostId) ? null
            : LocateFillCutOpening(openingId);
    }

    /// <summary>
    /// Editability rests entirely on RhinoWindowSettings.IsOwned.
    /// </summary>
    private static bool Editable(RhinoObject obj) => RhinoWindowSettings.IsOwned(obj);

    /// <summary>
    /// The stored and expected constructions are compared by their JSON text. A missing descriptor,
    /// or a missing construction on either side, counts as a mismatch.
    /// </summary>
    private bool WallAttributesMatch(Guid id, ObjectAttributes before) =>
        _descriptors.TryGetValue(id, out var descriptor) && descriptor.WallConstruction is { } expected &&
        WallConstruction(before) is { } stored && JsonSerializer.Serialize(stored) == JsonSerializer.Serialize(expected);

    /// <summary>
    /// Reports the budget's byte, peak and object counts together with the longest mutation and
    /// preparation times seen.
    /// </summary>
    internal (long Bytes, long Peak, int Objects, double LongestMutationMs, double LongestPreparationMs) Metrics =>
        (_budget.Bytes, _budget.PeakBytes, _budget.Objects, _longestMutationMs, _longestPreparationMs);
}
