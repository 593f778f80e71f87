/*
 * Adds, replaces or removes one authored window definition in the JSON list kept in the document
 * string "BrasaVan.Windows.v1". The command asks for an action and a primary frame object, reads
 * the effective window list and drops any entry keyed by that object. For Set, ReadDefinition
 * prompts for the rest and checks ownership against the other windows, and the door list is
 * checked for shared openings or parts. The list is then size-checked and written only if neither
 * the window string nor the door string changed while prompting. Every InvalidOperationException
 * raised on this path is printed and turned into Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;


namespace RhinoIfcViewer;

/// <summary>
/// Authored windows are stored as one JSON list in the document string "BrasaVan.Windows.v1".
/// Each window is keyed by the id of its primary frame object.
/// </summary>
[Guid("fa06772a-5bb3-40b7-8045-3f4a0a333de1")]
public sealed class OptIfcConfigureWindowCommand : Command
{
    public override string EnglishName => "OptIfcConfigureWindow";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Enter keeps this default; the check below is case-sensitive, so "set" or "remove"
        // cancels.
        string action = "Set";
        Result result = RhinoGet.GetString("Window action: Set or Remove", true, ref action);
        if (result != Result.Success) return result;
        if (action != "Set" && action != "Remove") return Result.Cancel;
        result = RhinoGet.GetOneObject("Select the window's primary frame solid",
            false, Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Extrusion,
            out Rhino.DocObjects.ObjRef selected);
        if (result != Result.Success) return result;
        // Disposes the frame selection when the method returns, on every path.
        using var _ = selected;
        Rhino.DocObjects.RhinoObject? anchor = selected.Object();
        // An object that RhinoWindowSettings.IsOwned rejects cannot anchor a window, and the
        // command cancels without a message.
        if (anchor is null || !RhinoWindowSettings.IsOwned(anchor)) return Result.Cancel;
        try
        {
            // Both texts are kept so that the final comparison can detect a write to either string
            // during the prompts.
            string? previousText = doc.Strings.GetValue("BrasaVan.Windows.v1");
            string? doorText = doc.Strings.GetValue("BrasaVan.Doors.v1");
            List<ArchitecturalWindow> windows =
                RhinoWindowSettings.ReadEffective(doc, previousText).ToList();
            // If two entries share the anchor id, SingleOrDefault throws
            // InvalidOperationException, which the catch below reports.
            ArchitecturalWindow? existing = windows.SingleOrDefault(window =>
                window.Id == anchor.Id);
            // Removing the old entry first makes Set a replacement, and keeps the window's own
            // earlier parts and opening from counting as conflicts in ReadDefinition.
            if (existing is not null) windows.Remove(existing);
            if (action == "Remove")
            {
                if (existing is null)
                { RhinoApp.WriteLine("The selected object has no authored window definition."); return Result.Cancel; }
            }
            else
            {
                // On Success the out window is non-null, which the null-forgiving use below relies
                // on.
                result = ReadDefinition(doc, anchor, existing, windows,
                    out ArchitecturalWindow? window);
                if (result != Result.Success) return result;
                HashSet<Guid> parts = [.. window!.FramePartIds, .. window.GlazingPartIds];
                // A door blocks the window if it uses the same opening id or any frame or glazing
                // id of the window.
                if (RhinoDoorSettings.Read(doorText).Any(door =>
                    door.OpeningId == window.OpeningId || door.ComponentIds().Any(parts.Contains)))
                    throw new InvalidOperationException(
                        "A configured door already owns the selected aperture or component.");
                windows.Add(window);
            }

            string text = JsonSerializer.Serialize(windows);
            // The caps of 256 entries and RhinoWindowSettings.CharacterLimit are checked on the
            // final list, so a Remove can also fail here.
            if (windows.Count > 256 ||
                text.Length > RhinoWindowSettings.CharacterLimit)
                throw new InvalidOperationException(
                    "This document exceeds the authored window limit.");
            // This comparison of both strings with the values captured before prompting makes the
            // write abort instead of overwriting a change made in between.
            if (doc.Strings.GetValue("BrasaVan.Windows.v1") != previousText ||
                doc.Strings.GetValue("BrasaVan.Doors.v1") != doorText)
                throw new InvalidOperationException(
                    "Opening ownership changed during configuration. Try again.");
            doc.Strings.SetString("BrasaVan.Windows.v1", text);
            RhinoApp.WriteLine("Window configuration saved. Import IFC again to validate the geometry and export it.");
            return Result.Success;
        }
        catch (InvalidOperationException exception)
        {
            RhinoApp.WriteLine(exception.Message);
            return Result.Cancel;
        }
    }

    /// <summary>
    /// Prompts for name, type, partition, host wall, aperture, extra frame parts and glazing, with
    /// defaults from the previous entry, and returns the window through the out value only after
    /// every check passes.
    /// </summary>
    private static Result ReadDefinition(RhinoDoc doc, Rhino.DocObjects.RhinoObject anchor,
        ArchitecturalWindow? previous, IReadOnlyList<ArchitecturalWindow> windows,
        out ArchitecturalWindow? window)
    {
        window = null;
        // Name default: previous name, then the object name, then "Window".
        string name = previous?.Name ?? anchor.Attributes.Name ?? "Window";
        string typeName = previous?.TypeName ?? name;
        string partition = previous?.Partition.ToString() ?? "Single";
        Result result = RhinoGet.GetString("Window occurrence name", true, ref name);
        if (result != Result.Success) return result;
        result = RhinoGet.GetString("Window type name (reuse the exact name to share the type)",
            true, ref typeName);
        if (result != Result.Success) return result;
        result = RhinoGet.GetString(
            "Window partition: Single, DoubleVertical, DoubleHorizontal or DoubleHungDouble", true, ref partition);
        if (result != Result.Success) return result;
        // TryParse accepts numeric text as well, so IsDefined rejects numbers with no enum member;
        // names must match case exactly.
        if (!Enum.TryParse(partition, out ArchitecturalWindowPartition parsed) || !Enum.IsDefined(parsed))
            return Result.Cancel;

        result = RhinoGet.GetOneObject("Select the authored host wall solid", false,
            Rhino.DocObjects.ObjectType.Brep, out Rhino.DocObjects.ObjRef wallSelection);
        if (result != Result.Success) return result;
        using var _ = wallSelection;
        Rhino.DocObjects.RhinoObject? wall = wallSelection.Object();
        // The openings are null when the wall is missing, is not owned, or has no wall
        // construction, and each of these cases gives the same error.
        IReadOnlyList<ArchitecturalHostOpening>? openings = wall is not null &&
            RhinoWindowSettings.IsOwned(wall)
            ? RhinoEditableSourceReader.Read(wall, doc, true).WallConstruction?.Openings
            : null;
        if (openings is null) throw new InvalidOperationException(
            "Choose a wall configured as ArchitecturalWallWithOpenings.");
        // Default aperture: the previous window's opening if it is still on this wall, otherwise
        // the first rectangular through opening, otherwise empty text.
        string apertureName = openings.FirstOrDefault(aperture => previous is not null && aperture.Id == previous.OpeningId)?.Name
            ?? openings.FirstOrDefault(aperture => aperture.CrownRiseMetres == 0 &&
                aperture.RecessDepthMetres is null)?.Name
            ?? "";
        result = RhinoGet.GetString("Exact name of the rectangular through opening in this wall",
            true, ref apertureName);
        if (result != Result.Success) return result;
        // The entered name is trimmed and compared case-insensitively; two names that match
        // ignoring case make SingleOrDefault throw, and the caller reports it.
        ArchitecturalHostOpening? match = openings.SingleOrDefault(aperture =>
            string.Equals(aperture.Name, apertureName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match is null || match.CrownRiseMetres != 0 || match.RecessDepthMetres is not null)
            throw new InvalidOperationException(
                "Choose a named rectangular through opening on the selected wall.");

        // Up to 32 extra frame solids and none required; glazing needs at least one and allows up
        // to 32.
        result = ReadParts("Select any additional frame solids, or press Enter",
            true, 32,
            out IReadOnlyList<Guid> frameParts);
        if (result != Result.Success) return result;
        result = ReadParts("Select all glazing solids", false, 32,
            out IReadOnlyList<Guid> glazingParts);
        if (result != Result.Success) return result;
        string type = typeName.Trim();
        // The type id comes from another window with the exact same trimmed type name, else from
        // the previous entry if its type name is unchanged, else it is new; renaming type "A" to
        // an unused "B" therefore gives a new id.
        Guid typeId = windows.FirstOrDefault(existing => existing.TypeName == type)?.TypeId ??
                      (previous?.TypeName == type ? previous.TypeId : Guid.NewGuid());
        // The anchor is always the first frame part, so it takes part in the overlap checks.
        window = new(anchor.Id, name.Trim(), typeId, type, parsed, wall!.Id, match.Id)
        {
            FramePartIds = [anchor.Id, .. frameParts],
            GlazingPartIds = glazingParts
        };
        HashSet<Guid> ids = [.. window.FramePartIds, .. window.GlazingPartIds];
        // The other windows are checked for the same opening or any shared frame or glazing id,
        // together with the window's own IsValid.
        if (!window.IsValid() || windows.Any(conflict =>
            conflict.OpeningId == match.Id || conflict.FramePartIds.Concat(conflict.GlazingPartIds)
                .Any(ids.Contains)))
            throw new InvalidOperationException(
                "The window needs exclusive frame, glazing and aperture ownership with the correct pane count.");
        return Result.Success;
    }

    /// <summary>
    /// Collects up to limit owned solids and returns their ids; an empty list is a success only
    /// when optional and the user presses Enter.
    /// </summary>
    internal static Result ReadParts(string prompt, bool optional, int limit,
        out IReadOnlyList<Guid> ids)
    {
        ids = [];
        using var partsGetter = new GetObject();
        partsGetter.SetCommandPrompt(prompt);
        partsGetter.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Extrusion;
        partsGetter.SubObjectSelect = false;
        // Objects selected beforehand are not used, so every part is picked at this prompt.
        partsGetter.EnablePreSelect(false, true);
        partsGetter.AcceptNothing(optional);
        // GetResult.Nothing only happens when AcceptNothing is on, so an empty selection is
        // accepted for optional prompts only.
        if (partsGetter.GetMultiple(1, limit) == GetResult.Nothing && optional) return Result.Success;
        if (partsGetter.CommandResult() != Result.Success) return partsGetter.CommandResult();
        Rhino.DocObjects.ObjRef[] objects = partsGetter.Objects();
        try
        {
            List<Guid> selected = new(objects.Length);
            foreach (Rhino.DocObjects.ObjRef item in objects)
            {
                Rhino.DocObjects.RhinoObject? value = item.Object();
                // A single object that is not owned cancels the whole selection, and ids stays
                // empty.
                if (value is null || !RhinoWindowSettings.IsOwned(value)) return Result.Cancel;
                selected.Add(value.Id);
            }
            ids = selected.AsReadOnly();
            return Result.Success;
        }
        finally { foreach (Rhino.DocObjects.ObjRef item in objects) item.Dispose(); }
    }
}
