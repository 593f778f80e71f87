/*
 * Tags one selected surface, brep, mesh or extrusion with JSON user strings that describe its
 * editable IFC export. The export can be a general object, an analytic member prism (optionally an
 * architectural wall with layers, type, top level and openings), or a layered floor, ceiling, roof
 * or ramp panel. RunCommand asks for a category, runs the member path inline or calls
 * ConfigurePanel, then prunes keys that no longer apply and asks for a material class. All edits
 * go to duplicated attributes, and only the final ModifyAttributes call writes them back, so any
 * early return leaves the object untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using RhinoIfcViewer;

namespace RhinoIfcViewer;

/// <summary>
/// Rhino identifies a command by this Guid, so changing it registers a different command rather
/// than renaming this one.
/// </summary>
[Guid("d68a3ac5-e423-4d80-9898-7ff8970bfa78")]
public sealed class OptIfcConfigureEditCommand : Rhino.Commands.Command
{
    /// <summary>
    /// Name typed at the Rhino command line to start the command.
    /// </summary>
    public override string EnglishName => "OptIfcConfigureEdit";

    protected override Rhino.Commands.Result RunCommand(
        Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        // Any exception thrown by the prompts, readers or serialisation below ends in the catch
        // block as a Failure with a generic message, before any attributes have been written.
        try
        {
            // The false argument disallows preselected objects, so the user always picks fresh;
            // only these four geometry types can be picked.
            var result = Rhino.Input.RhinoGet.GetOneObject(
                "Select an unlocked object to configure for editable IFC export",
                false,
                Rhino.DocObjects.ObjectType.Surface |
                Rhino.DocObjects.ObjectType.Brep |
                Rhino.DocObjects.ObjectType.Mesh |
                Rhino.DocObjects.ObjectType.Extrusion,
                out var reference);

            // Cancel or Nothing from the picker is returned unchanged, so Escape ends the command
            // quietly.
            if (result != Rhino.Commands.Result.Success)
            {
                return result;
            }

            // Disposing the ObjRef releases its hold on the picked object once configuration ends,
            // on every return path inside this block.
            using (reference)
            {
                var obj = reference.Object();

                // Locked, reference (worksession) and block-definition objects are refused because
                // their attributes cannot or should not be modified through the document table.
                if (obj is null ||
                    obj.IsLocked ||
                    obj.IsReference ||
                    obj.IsInstanceDefinitionGeometry)
                {
                    return Rhino.Commands.Result.Failure;
                }

                // Default shown at the prompt; acceptNothing is true, so pressing Enter keeps
                // "General".
                var category = "General";
                result = Rhino.Input.RhinoGet.GetString(
                    "Export category: General, Wall, Column, Beam, Slab, " +
                    "ArchitecturalWall, ArchitecturalWallWithOpenings, ArchitecturalFloor, ArchitecturalCeiling, " +
                    "ArchitecturalRoof, ArchitecturalRoofSlab, ArchitecturalRoofing, ArchitecturalRamp, " +
                    "ArchitecturalRampFlight or ArchitecturalRampLanding",
                    true,
                    ref category);

                if (result != Rhino.Commands.Result.Success)
                {
                    return result;
                }

                // All changes go to this copy; the object itself is only touched by
                // ModifyAttributes near the end, so returning early discards every edit made so
                // far.
                using var attributes = obj.Attributes.Duplicate();
                // ArchitecturalWallWithOpenings is treated as an architectural wall plus openings;
                // both flags drive later branches.
                var includesOpenings = category == "ArchitecturalWallWithOpenings";
                var isArchitecturalWall =
                    category == "ArchitecturalWall" || includesOpenings;
                // The previous wall settings are read before the key is deleted on the next line,
                // so their type, top level and openings can seed the prompts.
                var previousWall = isArchitecturalWall
                    ? RhinoEditableSourceReader.ReadConfiguration<
                        ArchitecturalWallConstruction>(
                        attributes.GetUserString("BrasaVan.ArchitecturalWall.v1"))
                    : null;
                // Removing the wall key up front means any category other than a wall leaves no
                // stale wall settings; the wall path writes a fresh one.
                attributes.DeleteUserString("BrasaVan.ArchitecturalWall.v1");
                // Only the eight panel categories map to a role; every other string yields null
                // and falls through to the General or member branches.
                var panelRole = category switch
                {
                    "ArchitecturalFloor" => ArchitecturalPanelRole.Floor,
                    "ArchitecturalCeiling" => ArchitecturalPanelRole.Ceiling,
                    "ArchitecturalRoof" => ArchitecturalPanelRole.Roof,
                    "ArchitecturalRoofSlab" => ArchitecturalPanelRole.RoofSlab,
                    "ArchitecturalRoofing" => ArchitecturalPanelRole.Roofing,
                    "ArchitecturalRamp" => ArchitecturalPanelRole.Ramp,
                    "ArchitecturalRampFlight" => ArchitecturalPanelRole.RampFlight,
                    "ArchitecturalRampLanding" => ArchitecturalPanelRole.RampLanding,
                    _ => (ArchitecturalPanelRole?)null
                };

                if (panelRole is not null)
                {
                    // ConfigurePanel writes the panel key and edit frame into the shared
                    // attributes copy, or returns a non-success result that aborts the command.
                    result = ConfigurePanel(doc, obj, attributes, panelRole.Value);
                    if (result != Rhino.Commands.Result.Success)
                    {
                        return result;
                    }
                }
                else if (category == "General")
                {
                    // General removes the member definition and its frame; the deletions below and
                    // at the wall key clear every panel and wall setting too.
                    attributes.DeleteUserString("BrasaVan.Editable.v1");
                    attributes.DeleteUserString("BrasaVan.EditFrame.v1");
                }
                else
                {
                    // Both wall categories parse as "Wall". Matching is case-sensitive, so "beam"
                    // fails. IsDefined rejects numeric strings such as "42", which TryParse
                    // otherwise accepts.
                    if (!Enum.TryParse(
                            isArchitecturalWall ? "Wall" : category,
                            false,
                            out MemberCategory memberCategory) ||
                        !Enum.IsDefined(memberCategory))
                    {
                        return Rhino.Commands.Result.Failure;
                    }

                    var plane = Rhino.Geometry.Plane.WorldXY;
                    // The chosen plane becomes the member's local frame; its normal is the sweep
                    // direction asked for below.
                    result = Rhino.Input.RhinoGet.GetPlane(out plane);
                    if (result != Rhino.Commands.Result.Success)
                    {
                        return result;
                    }

                    // Converts model units to metres; in a millimetre model this is 0.001.
                    var metresPerUnit = Rhino.RhinoMath.UnitScale(
                        doc.ModelUnitSystem,
                        Rhino.UnitSystem.Meters);
                    // A non-finite or non-positive scale would corrupt every converted coordinate,
                    // so the command fails instead.
                    if (!NumericCompatibility.IsFinite(metresPerUnit) ||
                        metresPerUnit <= 0)
                    {
                        return Rhino.Commands.Result.Failure;
                    }

                    // Only the origin is scaled: a millimetre origin (1000, 2000, 0) becomes (1,
                    // 2, 0) m. The axes are unit directions and stay unscaled.
                    var frame = new SourceFrame(
                        new Vertex3(
                            plane.OriginX * metresPerUnit,
                            plane.OriginY * metresPerUnit,
                            plane.OriginZ * metresPerUnit),
                        new Vertex3(
                            plane.XAxis.X,
                            plane.XAxis.Y,
                            plane.XAxis.Z),
                        new Vertex3(
                            plane.YAxis.X,
                            plane.YAxis.Y,
                            plane.YAxis.Z),
                        new Vertex3(
                            plane.ZAxis.X,
                            plane.ZAxis.Y,
                            plane.ZAxis.Z));

                    // Default section shape; Enter keeps "Rectangle".
                    var profile = "Rectangle";
                    result = Rhino.Input.RhinoGet.GetString(
                        "Exact section: Rectangle, I, U or C",
                        true,
                        ref profile);

                    if (result != Rhino.Commands.Result.Success)
                    {
                        return result;
                    }

                    // Same case-sensitive parse and IsDefined guard as the category, so "i" or a
                    // number string fails.
                    if (!Enum.TryParse(
                            profile,
                            false,
                            out ProfileFamily family) ||
                        !Enum.IsDefined(family))
                    {
                        return Rhino.Commands.Result.Failure;
                    }

                    // Width, depth and length must each be finite and strictly positive; any bad
                    // or cancelled entry ends the command as Cancel.
                    if (!ReadLength(
                            "Section width (metres)",
                            out var width) ||
                        !ReadLength(
                            "Section depth (metres)",
                            out var depth) ||
                        !ReadLength(
                            "Sweep length along selected plane normal (metres)",
                            out var length))
                    {
                        return Rhino.Commands.Result.Cancel;
                    }

                    // These stay zero for a Rectangle, which has no web, flange, root radius or
                    // lip.
                    var web = 0d;
                    var flange = 0d;
                    var radius = 0d;
                    var lip = 0d;

                    // I, U and C sections need web and flange thicknesses; a root radius of zero
                    // is allowed, unlike the ReadLength values.
                    if (family != ProfileFamily.Rectangle)
                    {
                        if (!ReadLength(
                                "Web/wall thickness (metres)",
                                out web) ||
                            !ReadLength(
                                "Flange thickness (metres)",
                                out flange))
                        {
                            return Rhino.Commands.Result.Cancel;
                        }

                        // Lower bound 0 lets sharp roots through, and acceptNothing true keeps the
                        // default 0 on Enter.
                        result = Rhino.Input.RhinoGet.GetNumber(
                            "Internal root radius (metres; zero for sharp roots)",
                            true,
                            ref radius,
                            0d,
                            double.MaxValue);

                        if (result != Rhino.Commands.Result.Success)
                        {
                            return Rhino.Commands.Result.Cancel;
                        }

                        // Only the C family has a lip, so the lip prompt appears only for C and
                        // lip stays 0 otherwise.
                        if (family == ProfileFamily.C &&
                            !ReadLength(
                                "Lip girth (metres)",
                                out lip))
                        {
                            return Rhino.Commands.Result.Cancel;
                        }
                    }

                    // Defaults for the base level; both prompts accept Enter to keep them.
                    var levelName = "Project datum";
                    var elevation = 0d;
                    result = Rhino.Input.RhinoGet.GetString(
                        "Explicit base level name",
                        true,
                        ref levelName);
                    // GetNumber runs only when the name prompt succeeded, because ||
                    // short-circuits, so a cancelled name never shows the elevation prompt.
                    if (result != Rhino.Commands.Result.Success ||
                        Rhino.Input.RhinoGet.GetNumber(
                            "Base level world elevation (metres)",
                            true,
                            ref elevation) != Rhino.Commands.Result.Success)
                    {
                        return Rhino.Commands.Result.Cancel;
                    }

                    // Blank, over-256-character names and non-finite elevations are refused before
                    // the member is built.
                    if (string.IsNullOrWhiteSpace(levelName) ||
                        levelName.Length > 256 ||
                        !NumericCompatibility.IsFinite(elevation))
                    {
                        return Rhino.Commands.Result.Failure;
                    }

                    // Lengths are in metres as entered, and the frame is already in metres, so the
                    // member is unit-independent of the model.
                    var member = new AnalyticMember(
                        memberCategory,
                        new SourceProfile(
                            family,
                            width,
                            depth,
                            web,
                            flange,
                            radius,
                            lip),
                        frame,
                        length,
                        new SourceLevel(levelName, elevation));

                    // Walls with openings skip this prism test; RhinoOpeningReader.Capture further
                    // down checks that geometry instead, together with its openings.
                    if (!includesOpenings &&
                        !RhinoEditableSourceReader.Qualifies(
                            obj.Geometry,
                            member,
                            metresPerUnit,
                            doc.ModelAbsoluteTolerance * metresPerUnit))
                    {
                        // The message tells the user the object can still be exported with the
                        // General category.
                        Rhino.RhinoApp.WriteLine(
                            "The selected geometry does not match this analytic " +
                            "prism. Its general size/elevation export remains available.");
                        return Rhino.Commands.Result.Failure;
                    }

                    // Written here for every member category; the openings branch later overwrites
                    // this same key with the captured wall geometry.
                    attributes.SetUserString(
                        "BrasaVan.Editable.v1",
                        System.Text.Json.JsonSerializer.Serialize(member));
                    attributes.SetUserString(
                        "BrasaVan.EditFrame.v1",
                        System.Text.Json.JsonSerializer.Serialize(frame));

                    // Architectural walls add layers, a type, a top level and optional openings on
                    // top of the member written above.
                    if (isArchitecturalWall)
                    {
                        // Sub-object materials or per-face colours would make the layer assignment
                        // ambiguous, so the wall is refused.
                        if (obj.HasSubobjectMaterials ||
                            (obj.Geometry is Rhino.Geometry.Brep brep &&
                                RhinoEditableSourceReader.HasFaceColors(
                                    brep)))
                        {
                            Rhino.RhinoApp.WriteLine(
                                "Architectural wall configuration requires " +
                                "unambiguous face materials.");
                            return Rhino.Commands.Result.Failure;
                        }

                        // The earlier type Id is reused only when the stored settings name this
                        // object as owner and hold a non-empty Id; otherwise a new type starts.
                        var candidateType = previousWall?.OwnerId == obj.Id &&
                            previousWall.TypeId != Guid.Empty
                                ? previousWall.TypeId
                                : Guid.NewGuid();

                        // Prompts for layers and checks them against the member; wall is non-null
                        // when this returns Success.
                        result = ReadWallConstruction(
                            obj.Id,
                            candidateType,
                            member,
                            doc.ModelAbsoluteTolerance * metresPerUnit,
                            out var wall);

                        if (result != Rhino.Commands.Result.Success)
                        {
                            return result;
                        }

                        // Previous settings are passed only when owned by this object, so a
                        // foreign configuration cannot supply a type name or Id.
                        result = SelectWallType(
                            doc,
                            wall,
                            previousWall?.OwnerId == obj.Id
                                ? previousWall
                                : null,
                            out wall);

                        if (result != Rhino.Commands.Result.Success)
                        {
                            return result;
                        }

                        // A blank name returns Success with topLevel null, which leaves the wall
                        // unconnected at the top.
                        result = ReadWallTopLevel(
                            previousWall?.OwnerId == obj.Id
                                ? previousWall.TopLevel
                                : null,
                            out var topLevel);

                        if (result != Rhino.Commands.Result.Success)
                        {
                            return result;
                        }

                        // Stays null for an unconnected wall, so the assignment below also clears
                        // any earlier top storey.
                        Guid? topStoreyId = null;
                        if (topLevel is not null)
                        {
                            // The earlier storey Id is offered only when the owned settings had
                            // exactly this top level; otherwise Guid.Empty lets TryResolve choose.
                            var previousTopStorey = previousWall?.OwnerId == obj.Id &&
                                    previousWall.TopLevel == topLevel
                                ? previousWall.TopStoreyId ?? Guid.Empty
                                : Guid.Empty;
                            // Storeys already authored in the document, read with this object's
                            // Id, against which the top level is resolved.
                            var knownLevels = RhinoArchitecturalStoreys.Read(
                                doc,
                                obj.Id,
                                null);
                            // TryResolve fails when the chosen top level conflicts with an
                            // existing datum; the resolved entry's Id becomes the wall's top
                            // storey.
                            if (!RhinoArchitecturalStoreys.TryResolve(
                                    knownLevels,
                                    topLevel,
                                    previousTopStorey,
                                    out var storeyLevel))
                            {
                                Rhino.RhinoApp.WriteLine(
                                    "The chosen top level conflicts with " +
                                    "another authored architectural datum.");
                                return Rhino.Commands.Result.Failure;
                            }
                            topStoreyId = storeyLevel.Id;
                        }

                        // Both fields are set together, so a wall changed to unconnected loses its
                        // old top storey as well.
                        wall = wall with
                        {
                            TopLevel = topLevel,
                            TopStoreyId = topStoreyId
                        };

                        // Rechecked after the top level is attached; a failure is reported as a
                        // top level that is not distinct from, or not above, the base level.
                        if (!wall.Matches(
                                obj.Id,
                                member,
                                doc.ModelAbsoluteTolerance * metresPerUnit))
                        {
                            Rhino.RhinoApp.WriteLine(
                                "The connected wall requires a distinct top level " +
                                "above its base level.");
                            return Rhino.Commands.Result.Failure;
                        }

                        if (includesOpenings)
                        {
                            // Opening prompts are seeded with the earlier openings only when this
                            // object owned them.
                            result = RhinoOpeningPrompts.Read(
                                previousWall?.OwnerId == obj.Id
                                    ? previousWall.Openings
                                    : null,
                                out var openings);
                            if (result != Rhino.Commands.Result.Success)
                            {
                                return result;
                            }

                            wall = wall with { Openings = openings };
                            // Capture returns null with a reason when the geometry and openings do
                            // not fit the wall; the reason is printed as is.
                            var wallGeometry =
                                RhinoArchitecturalOpeningReader.Capture(
                                    obj.Geometry,
                                    member,
                                    wall,
                                    obj.Id,
                                    metresPerUnit,
                                    doc.ModelAbsoluteTolerance * metresPerUnit,
                                    out var rejectionReason);
                            if (wallGeometry is null)
                            {
                                Rhino.RhinoApp.WriteLine(rejectionReason);
                                return Rhino.Commands.Result.Failure;
                            }

                            // Replaces the member JSON written earlier with the captured wall
                            // geometry, under the same key.
                            attributes.SetUserString(
                                "BrasaVan.Editable.v1",
                                System.Text.Json.JsonSerializer.Serialize(
                                    wallGeometry));
                        }

                        var wallJson = System.Text.Json.JsonSerializer.Serialize(
                            wall);
                        // Oversized JSON is refused because long material names inflate the stored
                        // layer definition.
                        if (wallJson.Length > RhinoEditableSourceReader.ConfigurationCharacterLimit)
                        {
                            Rhino.RhinoApp.WriteLine(
                                "The wall layer definition is too large. Shorten the material names.");
                            return Rhino.Commands.Result.Failure;
                        }

                        // This is the only place the wall key is written back after its deletion
                        // at the start.
                        attributes.SetUserString(
                            "BrasaVan.ArchitecturalWall.v1",
                            wallJson);
                    }
                }

                // These deletions leave at most one panel key on the object, the one for its
                // current category. Roof, RoofSlab and Roofing share the roof key, and the three ramp
                // roles share the ramp key. Walls, members and General clear all of them.
                if (category != "ArchitecturalFloor")
                {
                    // Deletion of a key that is absent is harmless, so each delete can run
                    // unconditionally for the other categories.
                    attributes.DeleteUserString("BrasaVan.ArchitecturalFloor.v1");
                }

                if (category != "ArchitecturalCeiling")
                {
                    attributes.DeleteUserString("BrasaVan.ArchitecturalCeiling.v1");
                }

                if (panelRole is not (ArchitecturalPanelRole.Roof or
                    ArchitecturalPanelRole.RoofSlab or
                    ArchitecturalPanelRole.Roofing))
                {
                    attributes.DeleteUserString("BrasaVan.ArchitecturalRoof.v1");
                }

                if (panelRole is not (ArchitecturalPanelRole.Ramp or
                    ArchitecturalPanelRole.RampFlight or
                    ArchitecturalPanelRole.RampLanding))
                {
                    attributes.DeleteUserString("BrasaVan.ArchitecturalRamp.v1");
                }

                // The existing class is offered as the default, so Enter keeps it unchanged.
                var materialClass = attributes.GetUserString(
                    "BrasaVan.MaterialClass.v1") ?? string.Empty;
                result = Rhino.Input.RhinoGet.GetString(
                    "Explicit material class (blank leaves classification unset)",
                    true,
                    ref materialClass);

                // Escape here returns Cancel even though every earlier step succeeded, and nothing
                // is saved.
                if (result != Rhino.Commands.Result.Success)
                {
                    return Rhino.Commands.Result.Cancel;
                }

                // The length is checked before the blank test, so a 129-space entry fails rather
                // than clearing the class.
                if (materialClass.Length > 128)
                {
                    return Rhino.Commands.Result.Failure;
                }

                // Blank or whitespace input removes the class key, leaving the classification
                // unset.
                if (string.IsNullOrWhiteSpace(materialClass))
                {
                    attributes.DeleteUserString("BrasaVan.MaterialClass.v1");
                }
                else
                {
                    attributes.SetUserString(
                        "BrasaVan.MaterialClass.v1",
                        materialClass);
                }

                // The single commit point; with quiet true Rhino raises no warning, and a false
                // return keeps the old attributes.
                if (!doc.Objects.ModifyAttributes(obj.Id, attributes, true))
                {
                    return Rhino.Commands.Result.Failure;
                }

                // Existing IFC bindings do not pick up the change, so the message asks for a fresh
                // import.
                Rhino.RhinoApp.WriteLine(
                    "Editable export configuration saved. Import IFC again to " +
                    "capture a fresh source binding.");
                return Rhino.Commands.Result.Success;
            }
        }
        catch (Exception)
        {
            Rhino.RhinoApp.WriteLine(
                "Unable to configure this object for editable export.");
            return Rhino.Commands.Result.Failure;
        }
    }

    /// <summary>
    /// Configures a floor, ceiling, roof or ramp panel on the given attributes. It prompts for a
    /// frame, base level and layers, resolves the storey, keeps the type and earlier levels where
    /// the stored settings allow, and captures the geometry. The panel JSON and frame are stored
    /// only when all checks pass.
    /// </summary>
    private static Rhino.Commands.Result ConfigurePanel(
        Rhino.RhinoDoc document,
        Rhino.DocObjects.RhinoObject obj,
        Rhino.DocObjects.ObjectAttributes attributes,
        ArchitecturalPanelRole role)
    {
        // Lower-cased role name used in prompts and messages, for example "roofslab" for RoofSlab.
        var label = role.ToString().ToLowerInvariant();
        // Key for the stored panel settings; roof roles share one key and ramp roles share
        // another, as the deletions in RunCommand assume.
        var constructionKey = RhinoEditableSourceReader.PanelConstructionKey(role);
        // Same ambiguity check as for walls: mixed face materials or colours prevent mapping
        // layers to the panel faces.
        if (obj.HasSubobjectMaterials ||
            (obj.Geometry is Rhino.Geometry.Brep brep &&
                RhinoEditableSourceReader.HasFaceColors(brep)))
        {
            Rhino.RhinoApp.WriteLine(
                $"Architectural {label} configuration requires unambiguous " +
                "face materials.");
            return Rhino.Commands.Result.Failure;
        }

        // The instruction shown depends on the role, because each role measures from a different
        // face and ramps also need a direction for X and Y.
        Rhino.RhinoApp.WriteLine(
            role switch
            {
                ArchitecturalPanelRole.Ceiling =>
                    "Select a plane parallel to the ceiling's underside finish face with its normal pointing up.",
                ArchitecturalPanelRole.Floor =>
                    "Select a plane parallel to the floor's top face with its normal pointing up.",
                ArchitecturalPanelRole.Ramp or
                ArchitecturalPanelRole.RampFlight or
                ArchitecturalPanelRole.RampLanding =>
                    "Select the walking plane: X across the width, Y along the run, normal pointing up.",
                _ =>
                    "Select a plane parallel to the roof panel's exterior face with its normal pointing up."
            });
        var plane = Rhino.Geometry.Plane.WorldXY;
        var result = Rhino.Input.RhinoGet.GetPlane(out plane);
        if (result != Rhino.Commands.Result.Success)
        {
            return result;
        }

        var metresPerUnit = Rhino.RhinoMath.UnitScale(
            document.ModelUnitSystem,
            Rhino.UnitSystem.Meters);
        // Besides the unit scale, the plane normal must point up; a vertical plane with ZAxis.Z of
        // 0 or a downward one below -0 fails.
        if (!NumericCompatibility.IsFinite(metresPerUnit) ||
            metresPerUnit <= 0 ||
            plane.ZAxis.Z <= 0.000001)
        {
            return Rhino.Commands.Result.Failure;
        }

        // Same conversion as members: origin scaled to metres, axis directions copied unchanged.
        var frame = new SourceFrame(
            new Vertex3(
                plane.OriginX * metresPerUnit,
                plane.OriginY * metresPerUnit,
                plane.OriginZ * metresPerUnit),
            new Vertex3(
                plane.XAxis.X,
                plane.XAxis.Y,
                plane.XAxis.Z),
            new Vertex3(
                plane.YAxis.X,
                plane.YAxis.Y,
                plane.YAxis.Z),
            new Vertex3(
                plane.ZAxis.X,
                plane.ZAxis.Y,
                plane.ZAxis.Z));

        var levelName = "Project datum";
        var elevation = 0d;
        result = Rhino.Input.RhinoGet.GetString(
            $"Explicit {label} level name",
            true,
            ref levelName);
        // The elevation prompt appears only after a successful name prompt; either cancellation
        // ends as Cancel.
        if (result != Rhino.Commands.Result.Success ||
            Rhino.Input.RhinoGet.GetNumber(
                "Level world elevation (metres)",
                true,
                ref elevation) != Rhino.Commands.Result.Success)
        {
            return Rhino.Commands.Result.Cancel;
        }

        // Layers are counted from the underside; ReadLayers limits the count to 1 through 64.
        result = ReadLayers(
            "Layer count from the underside",
            out var layers);
        if (result != Rhino.Commands.Result.Success)
        {
            return result;
        }

        // Settings stored under the same key, possibly by another role that shares it, such as
        // Roof before RoofSlab.
        var previous = RhinoEditableSourceReader.ReadConfiguration<RhinoPanelSettings>(
            attributes.GetUserString(constructionKey));
        // The type Id carries over only for the same owner and the same role with a non-empty Id;
        // a role change starts a new type.
        var typeId = previous?.OwnerId == obj.Id &&
                previous.Role == role &&
                previous.TypeId != Guid.Empty
            ? previous.TypeId
            : Guid.NewGuid();
        var sourceLevel = new SourceLevel(levelName, elevation);

        // Reuses the earlier storey Id only when the owned settings had exactly this level; any
        // other case starts from Guid.Empty.
        var previousStorey = previous?.OwnerId == obj.Id
            ? previous.Level == sourceLevel
                ? previous.StoreyId
                : Guid.Empty
            : Guid.Empty;
        // For roles that support reverse panels, an earlier level kept in RetainedLevels is
        // searched when the current one does not match, restoring its storey Id.
        if (previous?.OwnerId == obj.Id &&
            ArchitecturalPanelConstruction.SupportsReversePanel(role) &&
            previousStorey == Guid.Empty)
        {
            previousStorey = previous.RetainedLevels?
                .FirstOrDefault(entry => entry.Level == sourceLevel)?.Id ?? Guid.Empty;
        }
        // Documented storeys, read with this object's Id, against which the panel level is
        // resolved.
        var knownLevels = RhinoArchitecturalStoreys.Read(
            document,
            obj.Id,
            null);
        // Resolution fails when the name clashes with another authored elevation or storey Id; on
        // success storeyLevel holds the Id and level used.
        if (!RhinoArchitecturalStoreys.TryResolve(
                knownLevels,
                sourceLevel,
                previousStorey,
                out var storeyLevel))
        {
            Rhino.RhinoApp.WriteLine(
                $"The {label} level name conflicts with an existing authored " +
                "elevation or storey ID.");
            return Rhino.Commands.Result.Failure;
        }
        var storeyId = storeyLevel.Id;

        // Uses the resolved level rather than sourceLevel, so the stored level is whatever
        // TryResolve settled on.
        var settings = new RhinoPanelSettings(
            obj.Id,
            typeId,
            storeyId,
            frame,
            storeyLevel.Level,
            layers)
        {
            Role = role
        };
        // Keeps history only for the same owner and role on reversible panels. Example: storey A
        // at level L1 changes to B at L2, so A is retained; returning to L1 finds A again and
        // removes it from the list.
        if (previous?.OwnerId == obj.Id &&
            previous.Role == role &&
            ArchitecturalPanelConstruction.SupportsReversePanel(role))
        {
            // Entries for the new storey are dropped so the current level never appears in its own
            // retained list.
            var retained = (previous.RetainedLevels ?? Array.Empty<
                ArchitecturalPanelLevel>())
                .Where(entry => entry.Id != storeyId)
                .ToList();
            if (previous.StoreyId != storeyId)
            {
                retained.Add(
                    new ArchitecturalPanelLevel(previous.StoreyId, previous.Level));
            }
            // The type name carries over here, and an empty retained list is stored as null rather
            // than an empty array.
            settings = settings with
            {
                TypeName = previous.TypeName,
                RetainedLevels = retained.Count == 0 ? null : retained.AsReadOnly()
            };
        }
        // Model tolerance in metres, matching the metre coordinates used by the capture.
        var tolerance = document.ModelAbsoluteTolerance * metresPerUnit;
        // Capture returns null when the geometry does not fit the settings; ramps must also pass
        // ArchitecturalRampGeometry.Qualified.
        var captured = RhinoArchitecturalPanelReader.Capture(
            obj.Geometry,
            settings,
            obj.Id,
            metresPerUnit,
            tolerance);

        if (captured is null ||
            (constructionKey == "BrasaVan.ArchitecturalRamp.v1" &&
                !ArchitecturalRampGeometry.Qualified(captured, tolerance)))
        {
            Rhino.RhinoApp.WriteLine(
                $"The {label} needs a planar reference face, polygonal " +
                "through-holes and layers matching the normal thickness.");
            return Rhino.Commands.Result.Failure;
        }

        var json = System.Text.Json.JsonSerializer.Serialize(settings);
        // Same size limit as walls; long material names are the cause named in the message.
        if (json.Length > RhinoEditableSourceReader.ConfigurationCharacterLimit)
        {
            Rhino.RhinoApp.WriteLine(
                $"The {label} layer definition is too large. Shorten the material names.");
            return Rhino.Commands.Result.Failure;
        }

        // A panel replaces any member definition. Only its own key and frame are written;
        // RunCommand deletes the other panel keys afterwards.
        attributes.DeleteUserString("BrasaVan.Editable.v1");
        attributes.SetUserString(constructionKey, json);
        attributes.SetUserString(
            "BrasaVan.EditFrame.v1",
            System.Text.Json.JsonSerializer.Serialize(frame));
        return Rhino.Commands.Result.Success;
    }

    /// <summary>
    /// Asks for a required number (Enter is not accepted) and succeeds only for finite values above
    /// zero; value holds the entry even on failure.
    /// </summary>
    private static bool ReadLength(
        string prompt,
        out double value)
    {
        value = 0;
        return Rhino.Input.RhinoGet.GetNumber(
                prompt,
                false,
                ref value) == Rhino.Commands.Result.Success &&
            NumericCompatibility.IsFinite(value) &&
            value > 0;
    }

    /// <summary>
    /// Builds a wall construction from prompted layers for the given owner and type, and keeps it
    /// only when Matches accepts it for the member at this tolerance.
    /// </summary>
    private static Rhino.Commands.Result ReadWallConstruction(
        Guid owner,
        Guid type,
        AnalyticMember member,
        double tolerance,
        out ArchitecturalWallConstruction? construction)
    {
        // Stays null on every non-success return; callers use it only after Success.
        construction = null;
        var result = ReadLayers(
            "Wall layer count from the negative local Y face",
            out var layers);
        if (result != Rhino.Commands.Result.Success)
        {
            return result;
        }

        construction = new ArchitecturalWallConstruction(
            owner,
            type,
            layers);
        // Matches decides whether the layers fit the member; the failure message mentions
        // materials, positive thicknesses and total depth.
        if (construction.Matches(owner, member, tolerance))
        {
            return Rhino.Commands.Result.Success;
        }

        Rhino.RhinoApp.WriteLine(
            "Each wall layer needs a material and positive thickness. Their total " +
            "must match the wall depth.");
        return Rhino.Commands.Result.Failure;
    }

    /// <summary>
    /// Asks for an optional top level seeded with the previous one; a blank name means no top level
    /// and still returns Success.
    /// </summary>
    private static Rhino.Commands.Result ReadWallTopLevel(
        SourceLevel? previous,
        out SourceLevel? level)
    {
        level = null;
        var name = previous?.Name ?? string.Empty;
        var result = Rhino.Input.RhinoGet.GetString(
            "Top level name (blank for unconnected)",
            true,
            ref name);
        // Escape and a blank name both leave level null, but only Escape returns a non-success
        // result.
        if (result != Rhino.Commands.Result.Success || string.IsNullOrWhiteSpace(name))
        {
            return result;
        }

        // The earlier elevation is the default only when a previous level existed; otherwise 0.
        var elevation = previous?.ElevationMetres ?? 0d;
        result = Rhino.Input.RhinoGet.GetNumber(
            "Top level world elevation (metres)",
            true,
            ref elevation);
        if (result == Rhino.Commands.Result.Success)
        {
            // The name is trimmed before storing, so "Roof " and "Roof" give the same level. The
            // elevation is not range-checked here.
            level = new SourceLevel(name.Trim(), elevation);
        }
        return result;
    }

    /// <summary>
    /// Assigns a wall to a private or named type. A name already used by other walls adopts that
    /// type's exact name and Id, provided the layers agree with every wall using it.
    /// </summary>
    private static Rhino.Commands.Result SelectWallType(
        Rhino.RhinoDoc doc,
        ArchitecturalWallConstruction wall,
        ArchitecturalWallConstruction? previous,
        out ArchitecturalWallConstruction selected)
    {
        // Assigned first so every return path, including cancel, leaves selected defined.
        selected = wall;
        var name = previous?.TypeName ?? string.Empty;
        var result = Rhino.Input.RhinoGet.GetString(
            "Wall Type name (blank for a private type)",
            true,
            ref name);
        if (result != Rhino.Commands.Result.Success)
        {
            return result;
        }

        name = name.Trim();
        if (name.Length > 128)
        {
            return Rhino.Commands.Result.Failure;
        }
        // A blank name makes the type private. Walls leaving a named type get a new Id, so they
        // stop sharing the old type's Id.
        if (name.Length == 0)
        {
            if (previous?.TypeName is not null)
            {
                selected = wall with { TypeId = Guid.NewGuid() };
            }
            return Rhino.Commands.Result.Success;
        }

        // Hidden and locked objects are included so that walls not currently visible or editable
        // still count as users of a type name.
        var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
        {
            NormalObjects = true,
            HiddenObjects = true,
            LockedObjects = true
        };
        // Collects other objects whose wall settings name that object as owner and carry this type
        // name, compared without regard to case.
        var matchingTypes = doc.Objects.GetObjectList(settings)
            .Where(peer => peer.Id != wall.OwnerId &&
                !peer.IsReference &&
                !peer.IsInstanceDefinitionGeometry)
            .Select(peer => (
                Owner: peer.Id,
                Wall: RhinoEditableSourceReader.ReadConfiguration<
                    ArchitecturalWallConstruction>(
                    peer.Attributes.GetUserString(
                        "BrasaVan.ArchitecturalWall.v1"))))
            .Where(row => row.Wall?.OwnerId == row.Owner &&
                string.Equals(
                    row.Wall.TypeName,
                    name,
                    StringComparison.OrdinalIgnoreCase))
            .Select(row => row.Wall!)
            .ToArray();
        var existing = matchingTypes.FirstOrDefault();
        // The earlier Id is reused only when the previous name matches exactly, including case;
        // otherwise a new Id is made.
        var candidateType = previous?.TypeName == name
            ? previous.TypeId
            : Guid.NewGuid();
        // An existing type wins: "exterior" typed against a stored "Exterior" takes "Exterior" and
        // its Id.
        selected = wall with
        {
            TypeName = existing?.TypeName ?? name,
            TypeId = existing?.TypeId ?? candidateType
        };
        // With no match the new type is accepted as is; otherwise every matching wall must share
        // the type.
        if (existing is null || matchingTypes.All(selected.SharesTypeWith))
        {
            return Rhino.Commands.Result.Success;
        }

        Rhino.RhinoApp.WriteLine(
            "A shared Wall Type requires the existing Type's exact material names " +
            "and ordered thicknesses.");
        return Rhino.Commands.Result.Failure;
    }

    /// <summary>
    /// Prompts for 1 to 64 layers, then a material and positive thickness for each, returning the
    /// list in input order.
    /// </summary>
    private static Rhino.Commands.Result ReadLayers(
        string prompt,
        out IReadOnlyList<ArchitecturalLayer> construction)
    {
        // Left empty on every early return, so a cancelled prompt yields no partial layer list.
        construction = Array.Empty<ArchitecturalLayer>();

        var count = 1;
        // GetInteger bounds the count to 1 through 64, and Enter is not accepted, so a count must
        // be typed.
        var result = Rhino.Input.RhinoGet.GetInteger(prompt, false, ref count, 1, 64);

        if (result != Rhino.Commands.Result.Success)
        {
            return result;
        }

        var layers = new ArchitecturalLayer[count];

        for (var i = 0; i < layers.Length; i++)
        {
            var material = string.Empty;
            result = Rhino.Input.RhinoGet.GetString(
                $"Layer {i + 1} material",
                false,
                ref material);

            if (result != Rhino.Commands.Result.Success)
            {
                return result;
            }

            if (!ReadLength(
                    $"Layer {i + 1} thickness (metres)",
                    out var thickness))
            {
                // A bad thickness ends the prompts as Cancel and discards the layers read so far.
                return Rhino.Commands.Result.Cancel;
            }

            // Material names are trimmed; thickness is already checked to be finite and positive.
            layers[i] = new ArchitecturalLayer(material.Trim(), thickness);
        }

        // A read-only wrapper over the array, so callers cannot replace entries.
        construction = Array.AsReadOnly(layers);
        return Rhino.Commands.Result.Success;
    }
}
