/*
 * The command lets the user set or remove a door definition for a picked frame object, and stores
 * all door definitions as one JSON list in the document's string table. For Set, ReadDefinition
 * collects names, handing, the host wall, a rectangular through opening and the part sets, and
 * RunCommand then rejects doors whose opening or parts clash with other doors or stored windows.
 * The door and window strings are captured before any prompting and compared again just before
 * writing, so a change made in between aborts the save. Rule failures are raised as
 * InvalidOperationException, printed, and returned as Cancel.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using BrasaVan.Integration.Models;

namespace RhinoIfcViewer
{
    /// <summary>
    /// Names a Rhino object that is the frame of a door in a named rectangular
    /// through opening of an authored wall, and stores the door definition in
    /// the document.
    /// </summary>
    [System.Runtime.InteropServices.Guid("d0df0cb6-9f6a-4bca-9d0c-48b71da28d2c")]
    public sealed class OptIfcConfigureDoorCommand : Command
    {
        public override string EnglishName => "OptIfcConfigureDoor";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var action = "Set";
            var actionResult = RhinoGet.GetString("Door action: Set or Remove", true, ref action);
            if (actionResult != Result.Success) return actionResult;
            // The comparison is exact and case-sensitive, so an answer such as "set" cancels the
            // command.
            if (action != "Set" && action != "Remove") return Result.Cancel;

            var selectResult = RhinoGet.GetOneObject(
                "Select the door's primary frame solid",
                false,
                ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion,
                out var reference);
            if (selectResult != Result.Success) return selectResult;

            using (reference)
            {
                var anchor = reference.Object();
                // An anchor that fails the ownership check cancels without printing a message.
                if (anchor is null || !RhinoWindowSettings.IsOwned(anchor))
                    return Result.Cancel;

                try
                {
                    var doorSettings = doc.Strings.GetValue("BrasaVan.Doors.v1");
                    // The list is parsed from the snapshot string, which is compared again before
                    // saving.
                    var doors = RhinoDoorSettings.Read(doorSettings).ToList();
                    var previous = doors.SingleOrDefault(door => door.Id == anchor.Id);
                    // Dropping the anchor's existing entry first lets Set replace it, and keeps
                    // the collision checks below from matching the door against its own old
                    // definition.
                    if (previous is not null) doors.Remove(previous);
                    // The window snapshot is used for the collision check and again for the
                    // concurrent-change check.
                    var windowsBefore = doc.Strings.GetValue("BrasaVan.Windows.v1");

                    if (action == "Remove")
                    {
                        // Remove only needs an existing entry, because the list written below
                        // already lacks it.
                        if (previous is null) throw new InvalidOperationException("The selected object has no authored door definition.");
                    }
                    else
                    {
                        var definitionResult = ReadDefinition(doc, anchor, previous, doors, out var door);
                        if (definitionResult != Result.Success) return definitionResult;
                        var requestedParts = new HashSet<Guid>(door.ComponentIds());
                        // A window clashes if it uses the same opening, or if any of its frame or
                        // glazing ids is among the new door's component ids.
                        bool OwnershipCollides(ArchitecturalWindow window) =>
                            window.OpeningId == door.OpeningId ||
                            window.FramePartIds.Concat(window.GlazingPartIds).Any(requestedParts.Contains);
                        // The door must pass its own IsValid check and share neither its opening
                        // nor any component with a remaining door or a stored window.
                        if (!door.IsValid() ||
                            doors.Any(existing => existing.OpeningId == door.OpeningId || existing.ComponentIds().Any(requestedParts.Contains)) ||
                            RhinoWindowSettings.Read(windowsBefore).Any(OwnershipCollides))
                            throw new InvalidOperationException(
                                "The door needs exclusive aperture and component ownership and the declared number of leaves.");
                        doors.Add(door);
                    }

                    var serialized = JsonSerializer.Serialize(doors);
                    // The count limit and the character limit are checked on the final list, so a
                    // replacing Set does not count the old entry twice.
                    if (doors.Count > 256 ||
                        serialized.Length > RhinoDoorSettings.CharacterLimit)
                        throw new InvalidOperationException("This document exceeds the authored door limit.");
                    // If either string changed since it was read, writing now would discard that
                    // change, so the save is abandoned.
                    if (doc.Strings.GetValue("BrasaVan.Doors.v1") != doorSettings ||
                        doc.Strings.GetValue("BrasaVan.Windows.v1") != windowsBefore)
                        throw new InvalidOperationException("Opening ownership changed during configuration. Try again.");

                    doc.Strings.SetString("BrasaVan.Doors.v1", serialized);
                    RhinoApp.WriteLine("Door configuration saved. Import IFC again to validate the geometry and export it.");
                    return Result.Success;
                }
                catch (InvalidOperationException error)
                {
                    // Only InvalidOperationException is turned into a printed message and Cancel;
                    // any other exception leaves the method.
                    RhinoApp.WriteLine(error.Message);
                    return Result.Cancel;
                }
            }
        }

        /// <summary>
        /// Prompts for every door field and returns the first non-success prompt result. The out
        /// door is set only when Success is returned.
        /// </summary>
        private static Result ReadDefinition(
            RhinoDoc doc,
            RhinoObject anchor,
            ArchitecturalDoor? previous,
            IReadOnlyList<ArchitecturalDoor> doors,
            out ArchitecturalDoor door)
        {
            door = null!;
            // Each default comes from the previous definition first. The name falls back to the
            // anchor's attribute name and then "Door", and the type name falls back to the
            // occurrence name.
            var name = previous?.Name ?? anchor.Attributes.Name ?? "Door";
            var typeName = previous?.TypeName ?? name;
            var operation = previous?.Operation.ToString() ?? ArchitecturalDoorOperation.SingleSwingLeft.ToString();
            var nameResult = RhinoGet.GetString("Door occurrence name", true, ref name);
            if (nameResult != Result.Success) return nameResult;
            nameResult = RhinoGet.GetString("Door type name (reuse the exact name to share the type)", true, ref typeName);
            if (nameResult != Result.Success) return nameResult;
            nameResult = RhinoGet.GetString("Handing along wall X: SingleSwingLeft, SingleSwingRight or DoubleSwing", true, ref operation);
            if (nameResult != Result.Success) return nameResult;
            // TryParse also accepts numeric text, so IsDefined rejects a number that names no
            // member.
            if (!Enum.TryParse<ArchitecturalDoorOperation>(operation, out var parsedOperation) ||
                !Enum.IsDefined(typeof(ArchitecturalDoorOperation), parsedOperation))
                return Result.Cancel;

            var result = RhinoGet.GetOneObject(
                "Select the authored host wall solid",
                false,
                ObjectType.Brep,
                out var wallReference);
            if (result != Result.Success) return result;
            using (wallReference)
            {
                var wall = wallReference.Object();
                IReadOnlyList<ArchitecturalHostOpening>? apertures;
                // The wall must pass the ownership check and yield a wall construction with an
                // opening list. The assignment inside the condition captures that list.
                if (wall is null ||
                    !RhinoWindowSettings.IsOwned(wall) ||
                    (apertures = RhinoEditableSourceReader.Read(wall, doc, true).WallConstruction?.Openings) is null)
                    throw new InvalidOperationException(
                        "Choose a wall configured as ArchitecturalWallWithOpenings.");
                // The suggested name is the opening the previous definition used, else the first
                // rectangular through opening, else empty.
                var apertureName = (apertures?.FirstOrDefault(aperture =>
                    aperture.Id == previous?.OpeningId)?.Name) ??
                    (apertures?.FirstOrDefault(aperture =>
                        aperture.CrownRiseMetres == 0 &&
                        aperture.RecessDepthMetres is null)?.Name ?? "");
                result = RhinoGet.GetString(
                    "Exact name of the rectangular through opening in this wall",
                    true,
                    ref apertureName);
                if (result != Result.Success) return result;
                // The entered name is trimmed and matched ignoring case.
                var aperture = apertures!.SingleOrDefault(item =>
                    string.Equals(item.Name, apertureName.Trim(), StringComparison.OrdinalIgnoreCase));
                // A rectangular through opening is one with zero crown rise and no recess depth.
                if (aperture is null ||
                    aperture.CrownRiseMetres != 0 ||
                    aperture.RecessDepthMetres is not null)
                    throw new InvalidOperationException(
                        "Choose a named rectangular through opening on the selected wall.");

                // The four part prompts share the window command's ReadParts. Only the leaf prompt
                // passes false and offers no Enter to skip.
                result = OptIfcConfigureWindowCommand.ReadParts(
                    "Select any additional frame solids, or press Enter",
                    true,
                    32,
                    out var frame);
                if (result != Result.Success) return result;
                result = OptIfcConfigureWindowCommand.ReadParts(
                    "Select the closed door leaf solids",
                    false,
                    32,
                    out var leaves);
                if (result != Result.Success) return result;
                result = OptIfcConfigureWindowCommand.ReadParts(
                    "Select glazing solids, or press Enter",
                    true,
                    32,
                    out var glazing);
                if (result != Result.Success) return result;
                result = OptIfcConfigureWindowCommand.ReadParts(
                    "Select hardware solids, or press Enter",
                    true,
                    32,
                    out var hardware);
                if (result != Result.Success) return result;

                var type = typeName.Trim();
                // The type id is shared by exact, case-sensitive type name. If another door has
                // "D1", typing "D1" reuses its id, but "d1" does not. If no other door matches,
                // the previous id is kept when its name still matches, and otherwise a new id is
                // created.
                var typeId = doors.FirstOrDefault(existing => existing.TypeName == type)?.TypeId ??
                    (previous?.TypeName == type ? previous.TypeId : Guid.NewGuid());
                door = new ArchitecturalDoor(
                    anchor.Id,
                    name.Trim(),
                    typeId,
                    type,
                    parsedOperation,
                    wall.Id,
                    aperture.Id)
                {
                    FramePartIds = new[] { anchor.Id }.Concat(frame).ToArray(),
                    LeafPartIds = leaves,
                    GlazingPartIds = glazing,
                    HardwarePartIds = hardware
                };
                return Result.Success;
            }
        }
    }
}
