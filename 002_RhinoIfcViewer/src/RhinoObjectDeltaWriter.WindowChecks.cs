/*
 * Checks edited window and wall-opening geometry against the fill-cut ownership that AddCuts
 * records in _fillCutOwners and _fillCutHosts. WindowWallOpenings rebuilds a wall's opening list
 * from JSON and enforces that ownership. OwnsCompleteWindows checks that every window of an edited
 * type still fits its host opening and that window types stay consistent. PartTransform derives a
 * per-axis stretch inside a source frame. Appearance helpers compare or build type appearances,
 * and Near, Dot, Subtract and Component are the shared metric helpers. Openings count as
 * fill-owned only once AddCuts has registered them.
 */
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter : INativeReverseBinding, IDisposable
{
    /// <summary>
    /// Builds an affine map that stretches a part along each axis of the frame, so that the source
    /// extent [sourceMin, sourceMax] along that axis lands on [low, high], expressed relative to
    /// the given origin.
    /// </summary>
    private static SourceAffine PartTransform(
        SourceFrame frame, Vertex3 origin, Vertex3 sourceMin, Vertex3 sourceMax, Vertex3 low, Vertex3 high, double tolerance)
    {
        var sMin = new[] { sourceMin.X, sourceMin.Y, sourceMin.Z };
        var sMax = new[] { sourceMax.X, sourceMax.Y, sourceMax.Z };
        var tMin = new[] { low.X, low.Y, low.Z };
        var tMax = new[] { high.X, high.Y, high.Z };
        var axes = new[] { frame.XAxis, frame.YAxis, frame.ZAxis };
        var columns = new Vertex3[3];
        var scale = new double[3];
        var shift = new double[3];
        for (var i = 0; i < 3; i++)
        {
            // Both the source and the target extent must exceed the tolerance on every axis,
            // because a zero-width source would divide by zero and a zero-width target would
            // flatten the part.
            if (sMax[i] - sMin[i] <= tolerance || tMax[i] - tMin[i] <= tolerance)
                throw new InvalidOperationException("A native window component cannot collapse.");
            // Example: source 0..2 and target 1..5 give scale (5-1)/(2-0)=2 and shift 1-0*2=1, so
            // 0 maps to 1 and 2 maps to 5.
            scale[i] = (tMax[i] - tMin[i]) / (sMax[i] - sMin[i]);
            shift[i] = tMin[i] - sMin[i] * scale[i];
        }
        // Accumulates the matrix sum of scale_a·axis_a·axis_aᵀ over the three frame axes. Each
        // term is symmetric, so each stored vector is at once a row and a column of that matrix.
        for (var output = 0; output < 3; output++)
        {
            var values = new double[3];
            for (var factor = 0; factor < 3; factor++)
                for (var axis = 0; axis < 3; axis++)
                    values[factor] += Component(axes[axis], output) * scale[axis] * Component(axes[axis], factor);
            columns[output] = new Vertex3(values[0], values[1], values[2]);
        }
        // The translation is origin plus the per-axis shifts taken along the frame axes, minus the
        // matrix applied to frame.OriginMetres, so the stretch is measured from the frame origin
        // rather than from the world origin.
        Vertex3 newOrigin = new(
            origin.X + axes.Select((axis, i) => axis.X * shift[i]).Sum() - Dot(columns[0], frame.OriginMetres),
            origin.Y + axes.Select((axis, i) => axis.Y * shift[i]).Sum() - Dot(columns[1], frame.OriginMetres),
            origin.Z + axes.Select((axis, i) => axis.Z * shift[i]).Sum() - Dot(columns[2], frame.OriginMetres));
        return new SourceAffine(columns[0], columns[1], columns[2], newOrigin);
    }

    /// <summary>
    /// Rebuilds the wall's openings from the edited JSON, taking width, height and sill from each
    /// entry. It throws when an opening belongs neither to the wall nor to a registered fill, and
    /// when ownership closure fails. It returns null when no openings remain.
    /// </summary>
    private IReadOnlyList<ArchitecturalHostOpening>? WindowWallOpenings(JsonElement geometry, ArchitecturalWallConstruction wall, bool doors = false)
    {
        // ToDictionary throws on duplicate ids, so repeated opening or cut ids in either source
        // abort the rebuild.
        var walls = (wall.Openings ?? []).ToDictionary(cut => cut.Id);
        var cuts = geometry.GetProperty(doors ? "fillCuts" : "windowCuts").EnumerateArray().ToDictionary(cut => ReverseDeltaProtocol.ReadIfcId(cut.GetProperty("globalId")));
        var result = new List<ArchitecturalHostOpening>();
        foreach (var cut in geometry.GetProperty("openings").EnumerateArray())
        {
            var id = ReverseDeltaProtocol.ReadIfcId(cut.GetProperty("globalId"));
            // A fill-owned opening starts from the opening recorded by its owning fill, not from
            // the wall's own list, so the fill's version stays authoritative.
            var isFill = _fillCutOwners.ContainsKey(id);
            var original = isFill ? _fillCutOwners[id].Source.Opening : null;
            if (!isFill && !walls.TryGetValue(id, out original))
                throw new InvalidOperationException("A native wall cannot acquire an unrelated opening.");
            var value = original! with
            {
                WidthMetres = cut.GetProperty("widthM").GetDouble(),
                HeightMetres = cut.GetProperty("heightM").GetDouble(),
                SillMetres = cut.GetProperty("sillM").GetDouble()
            };
            // Fill openings take their horizontal center from the matching lane cut, because the
            // opening entry carries only width, height and sill.
            if (isFill)
            {
                if (!cuts.TryGetValue(id, out var target))
                    throw new InvalidOperationException("A window aperture needs its exact center.");
                value = value with { CenterMetres = target.GetProperty("centerM").GetDouble() };
            }
            else if (value != original)
            {
                if (_protectedOpeningIds.Contains(id))
                    throw new InvalidOperationException("Use the owning fill.");
                // The crown rise scales with the width ratio: an original width of 1.0 with a rise
                // of 0.2 becomes a rise of 0.3 at width 1.5.
                value = value with { CrownRiseMetres = original!.CrownRiseMetres * value.WidthMetres / original.WidthMetres };
            }
            result.Add(value);
        }
        // Closure rule: no fill-owned opening of this wall may be dropped, and every fill cut of
        // the lane (each fill on a fill wall, each window on a window wall) must appear exactly
        // once among the results.
        if (walls.Keys.Except(result.Select(cut => cut.Id)).Any(id => _fillCutOwners.ContainsKey(id)) ||
            cuts.Count != result.Count(cut => _fillCutOwners.TryGetValue(cut.Id, out var owner) && (doors || !owner.Door)))
            throw new InvalidOperationException("The native wall opening ownership closure is incomplete.");
        // An empty result is reported as null rather than as an empty list.
        return result.Count != 0 ? Array.AsReadOnly(result.ToArray()) : null;
    }

    /// <summary>
    /// Returns true when no window updates are pending. Otherwise it checks every recorded window
    /// whose type id or type name (case-insensitive) matches an updated window. Each such window
    /// must still exist, must sit on its located host, and must fit its opening. All windows
    /// sharing a type id must agree on name, size, frame depth and appearances, and each name may
    /// map to only one type id.
    /// </summary>
    private bool OwnsCompleteWindows(IReadOnlyList<Prepared> rows, Func<Guid, FillCutLocation?> locate)
    {
        if (_windowUpdates.Count == 0) return true;
        var current = CurrentWindows();
        var updatedTypeIds = new HashSet<Guid>(_windowUpdates.Values.Select(update => update.Window.TypeId));
        var updatedTypeNames = new HashSet<string>(_windowUpdates.Values.Select(update => update.Window.TypeName), StringComparer.OrdinalIgnoreCase);
        var types = new Dictionary<Guid, (string Name, double Width, double Height, double Frame, SourceAppearance Outer, SourceAppearance Glazing)>();
        var names = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in _windows.Values)
        {
            if (!current.TryGetValue(source.Window.Id, out var currentWindow)) return false;
            var updated = _windowUpdates.TryGetValue(source.Window.Id, out var request);
            // A pending update replaces the current window, so checks see the edited type, host
            // and appearances.
            var window = updated ? request.Window : currentWindow;
            if (!updatedTypeIds.Contains(window.TypeId) && !updatedTypeNames.Contains(window.TypeName))
                continue;
            var windowSource = source.WindowSource;
            var location = locate(source.Window.OpeningId);
            if (location is null || location.Host != window.HostId) return false;
            double frameDepth;
            if (updated)
            {
                var geometry = request.Geometry;
                var translation = Vector(geometry.GetProperty("origin"));
                var width = geometry.GetProperty("widthM").GetDouble();
                var height = geometry.GetProperty("heightM").GetDouble();
                if (!Near(width, location.Opening.WidthMetres) || !Near(height, location.Opening.HeightMetres))
                    return false;
                // Each cut must be parallel to the window X axis in either direction, match the
                // window size, have no crown or recess, and line up with the edited origin. With
                // opposed axes (dot -1), the expected center is the local X offset minus half the
                // width.
                foreach (var cut in windowSource.Cuts)
                {
                    var partLocation = locate(cut.Opening.Id);
                    if (partLocation is null) return false;
                    var local = Subtract(translation, partLocation.Member.Placement.OriginMetres);
                    var dot = Dot(windowSource.Placement.XAxis, partLocation.Member.Placement.XAxis);
                    if (Math.Abs(Math.Abs(dot) - 1) > 1e-8 || !Near(partLocation.Opening.WidthMetres, width) ||
                        !Near(partLocation.Opening.HeightMetres, height) || partLocation.Opening.CrownRiseMetres != 0 ||
                        partLocation.Opening.RecessDepthMetres is not null || !Near(Dot(local, partLocation.Member.Placement.ZAxis), partLocation.Opening.SillMetres) ||
                        !Near(Dot(local, partLocation.Member.Placement.XAxis) + dot * width / 2, partLocation.Opening.CenterMetres))
                        return false;
                }
                // Every source part must be among the prepared rows, so a missing row fails the
                // check.
                var owned = rows.Where(row => windowSource.Parts.Any(part => part.Id == row.Id)).ToArray();
                if (owned.Length != windowSource.Parts.Count) return false;
                var parts = geometry.GetProperty("parts").EnumerateArray().ToDictionary(part => Guid.Parse(part.GetProperty("id").GetString()!));
                // Min and Max throw when the window source has no frame parts, and the indexer throws
                // when the edited geometry lacks a source part.
                var frames = windowSource.Parts.Where(part => part.Role == "Frame").Select(part => parts[part.Id]).ToArray();
                var minY = frames.Min(part => part.GetProperty("min")[1].GetDouble());
                var maxY = frames.Max(part => part.GetProperty("max")[1].GetDouble());
                // Frame depth is the Y span of all frame parts, measured in the window's local
                // coordinates.
                frameDepth = maxY - minY;
                var normalOffset = Dot(Subtract(translation, location.Member.Placement.OriginMetres), location.Member.Placement.YAxis);
                var localDot = Dot(windowSource.Placement.YAxis, location.Member.Placement.YAxis);
                // Both the normal offset and the Y-axis alignment are checked next; low and high
                // then form the frame's span across the wall thickness and must overlap the
                // interior of the wall profile.
                var low = normalOffset + Math.Min(minY * localDot, maxY * localDot);
                var high = normalOffset + Math.Max(minY * localDot, maxY * localDot);
                if (!Near(normalOffset, 0) || Math.Abs(Math.Abs(localDot) - 1) > 1e-8 || low >= location.Member.Profile.DepthMetres / 2 - source.ToleranceMetres ||
                    high <= -location.Member.Profile.DepthMetres / 2 + source.ToleranceMetres ||
                    parts.Values.Any(part => part.GetProperty("min")[0].GetDouble() < -source.ToleranceMetres || part.GetProperty("max")[0].GetDouble() > width + source.ToleranceMetres ||
                        part.GetProperty("min")[2].GetDouble() < -source.ToleranceMetres || part.GetProperty("max")[2].GetDouble() > height + source.ToleranceMetres ||
                        part.GetProperty("min")[1].GetDouble() < minY - source.ToleranceMetres || part.GetProperty("max")[1].GetDouble() > maxY + source.ToleranceMetres))
                    return false;
                // The frame parts must reach exactly both width edges and both height edges, so
                // the frame encloses the whole opening.
                if (!Near(frames.Min(part => part.GetProperty("min")[0].GetDouble()), 0) || !Near(frames.Max(part => part.GetProperty("max")[0].GetDouble()), width) ||
                    !Near(frames.Min(part => part.GetProperty("min")[2].GetDouble()), 0) || !Near(frames.Max(part => part.GetProperty("max")[2].GetDouble()), height))
                    return false;
            }
            else
            {
                // Dividing by _scale turns the window origin from metres into document
                // coordinates. The frame bounds are measured in this plane, and their Y span is
                // multiplied back by _scale to give metres.
                var plane = new Plane(new Point3d(windowSource.Placement.OriginMetres.X / _scale, windowSource.Placement.OriginMetres.Y / _scale, windowSource.Placement.OriginMetres.Z / _scale), new Vector3d(windowSource.Placement.XAxis.X, windowSource.Placement.XAxis.Y, windowSource.Placement.XAxis.Z), new Vector3d(windowSource.Placement.YAxis.X, windowSource.Placement.YAxis.Y, windowSource.Placement.YAxis.Z));
                var bounds = BoundingBox.Empty;
                foreach (var id in window.FramePartIds)
                {
                    var instance = _document.Objects.FindId(id);
                    if (instance is null) return false;
                    bounds.Union(RhinoEditableSourceReader.BoundsInPlane(instance.Geometry, plane));
                }
                if (!bounds.IsValid) return false;
                frameDepth = (bounds.Max.Y - bounds.Min.Y) * _scale;
            }
            // A type-level appearance overrides the first Frame or Glazing part's appearance.
            // First throws when no part has that role.
            var outer = window.TypeFrameAppearance ?? windowSource.Parts.First(part => part.Role == "Frame").Appearance;
            var glazing = window.TypeGlazingAppearance ?? windowSource.Parts.First(part => part.Role == "Glazing").Appearance;
            if (types.TryGetValue(window.TypeId, out var seen))
            {
                if (seen.Name != window.TypeName || !Near(seen.Width, location.Opening.WidthMetres) || !Near(seen.Height, location.Opening.HeightMetres) ||
                    !Near(seen.Frame, frameDepth) || !SameTypeAppearance(seen.Outer, outer, "Frame") || !SameTypeAppearance(seen.Glazing, glazing, "Glazing"))
                    return false;
            }
            // The latest window of a type overwrites the stored entry, which matches the previous
            // one whenever the comparison above passed.
            types[window.TypeId] = (window.TypeName, location.Opening.WidthMetres, location.Opening.HeightMetres, frameDepth, outer, glazing);
            if (names.TryGetValue(window.TypeName, out var existing) && existing != window.TypeId) return false;
            names[window.TypeName] = window.TypeId;
        }
        return true;
    }

    /// <summary>
    /// Copies the fallback appearance, replacing its colour, transparency and material from the
    /// target JSON. ColorTranslator.FromHtml accepts '#RRGGBB' strings as well as named colours.
    /// </summary>
    private static SourceAppearance WindowTypeAppearance(JsonElement target, SourceAppearance fallback)
    {
        var color = System.Drawing.ColorTranslator.FromHtml(target.GetProperty("colorHex").GetString()!);
        return fallback with
        {
            Red = color.R,
            Green = color.G,
            Blue = color.B,
            Transparency = target.GetProperty("transparency").GetDouble(),
            MaterialName = target.GetProperty("materialName").GetString()!,
            MaterialClass = target.GetProperty("materialClass").GetString()!
        };
    }

    /// <summary>
    /// Blank material names are treated as the role name, so an unnamed frame material equals one
    /// named 'Frame'.
    /// </summary>
    private static bool SameTypeAppearance(SourceAppearance left, SourceAppearance right, string role) =>
        left.Red == right.Red && left.Green == right.Green && left.Blue == right.Blue &&
        Math.Abs(left.Transparency - right.Transparency) < 1e-10 && left.MaterialClass == right.MaterialClass &&
        (string.IsNullOrWhiteSpace(left.MaterialName) ? role : left.MaterialName) == (string.IsNullOrWhiteSpace(right.MaterialName) ? role : right.MaterialName);

    /// <summary>
    /// The target colour is compared in uppercase against the source formatted as '#RRGGBB'. Only
    /// the source's blank material name falls back to the role, while the target name is compared
    /// as given.
    /// </summary>
    private static bool SameWindowAppearance(SourceAppearance source, JsonElement target, string role) =>
        target.GetProperty("colorHex").GetString()?.ToUpperInvariant() == $"#{source.Red:X2}{source.Green:X2}{source.Blue:X2}" &&
        target.GetProperty("materialName").GetString() == (string.IsNullOrWhiteSpace(source.MaterialName) ? role : source.MaterialName) &&
        target.GetProperty("materialClass").GetString() == source.MaterialClass &&
        Math.Abs(target.GetProperty("transparency").GetDouble() - source.Transparency) < 1e-10;

    /// <summary>
    /// The tolerance is _scale·_tolerance with a floor of 2e-5: a product of 1e-6 still allows
    /// differences up to 2e-5.
    /// </summary>
    private bool Near(double left, double right) => Math.Abs(left - right) <= Math.Max(2e-5, _scale * _tolerance);
    private static double Component(Vertex3 value, int axis) => axis switch { 0 => value.X, 1 => value.Y, _ => value.Z };
    private static double Dot(Vertex3 left, Vertex3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;
    private static Vertex3 Subtract(Vertex3 left, Vertex3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    /// <summary>
    /// Dictionary.Add throws on an opening id that is already registered, so each opening can have
    /// only one owning fill and one host.
    /// </summary>
    private void AddCuts(Guid fillId, bool door, IReadOnlyList<ArchitecturalFillCutSource> cuts)
    {
        foreach (var cut in cuts) { _fillCutOwners.Add(cut.Opening.Id, new FillCutOwner(fillId, door, cut)); _fillCutHosts.Add(cut.Opening.Id, cut.HostId); }
    }

    private sealed partial record FillCutOwner(Guid FillId, bool Door, ArchitecturalFillCutSource Source);
}
