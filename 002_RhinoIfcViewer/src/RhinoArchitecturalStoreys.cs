/*
 * Gathers the storey levels the document already knows and resolves a requested level against
 * them. Read starts from the stair levels, either passed in or read from the stair settings, then
 * adds the ramp assembly levels. It then scans every object for floor, ceiling, roof or ramp panel
 * settings and wall top levels. TryResolve accepts a requested level only if it matches that list
 * by name without any conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.DocObjects;

namespace RhinoIfcViewer;
internal static class RhinoArchitecturalStoreys
{
    internal static List<ArchitecturalPanelLevel> Read(RhinoDoc document,
        Guid excludedOwner = default, IEnumerable<ArchitecturalPanelLevel>? stairLevels = null)
    {
        // When stairLevels is supplied, the stair settings are not read, so the caller provides
        // the precomputed stair data.
        var levels = (stairLevels ?? RhinoStairSettings.Read(
            document.Strings.GetValue("BrasaVan.Stairs.v1")).SelectMany(
                stair => RhinoStairSettings.ReadEffectiveMetadata(document, stair, true).Levels))
            .ToList();
        var rampGroups = RhinoRampAssemblySettings.ReadEffective(document,
            document.Strings.GetValue("BrasaVan.RampAssemblies.v1"), null, true);
        levels.AddRange(rampGroups.Select(group =>
            new ArchitecturalPanelLevel(group.StoreyId, group.Level)));
        // Hidden and locked objects are included so that their levels still count.
        ObjectEnumeratorSettings settings = new()
        { NormalObjects = true, HiddenObjects = true, LockedObjects = true };
        foreach (RhinoObject rhinoObject in
            document.Objects.GetObjectList(settings))
        {
            // The excluded owner is skipped so that an object being reconfigured does not add its
            // own old levels; reference and block definition geometry are skipped too.
            if (rhinoObject.Id == excludedOwner || rhinoObject.IsReference ||
                rhinoObject.IsInstanceDefinitionGeometry) continue;
            ObjectAttributes attributes = rhinoObject.Attributes;
            // The first key present wins, so each object adds at most one panel configuration.
            RhinoPanelSettings? panel = RhinoEditableSourceReader.ReadConfiguration<RhinoPanelSettings>(
                attributes.GetUserString("BrasaVan.ArchitecturalFloor.v1") ??
                attributes.GetUserString("BrasaVan.ArchitecturalCeiling.v1") ??
                attributes.GetUserString("BrasaVan.ArchitecturalRoof.v1") ??
                attributes.GetUserString("BrasaVan.ArchitecturalRamp.v1"));
            // A configuration counts only on the object named by its OwnerId, so a copy that
            // carries another owner's settings adds nothing.
            if (panel?.OwnerId == rhinoObject.Id && panel.Level is not null)
            {
                levels.Add(new(panel.StoreyId, panel.Level));
                // Retained levels are added only for roles that support a reverse panel, and
                // entries with a null level are dropped.
                if (ArchitecturalPanelConstruction.SupportsReversePanel(panel.Role) &&
                    panel.RetainedLevels is { } retained)
                    levels.AddRange(retained.Where(entry => entry?.Level is not null));
            }
            ArchitecturalWallConstruction? wall = RhinoEditableSourceReader.ReadConfiguration<ArchitecturalWallConstruction>(
                attributes.GetUserString("BrasaVan.ArchitecturalWall.v1"));
            if (wall?.OwnerId == rhinoObject.Id && wall.TopLevel is { } top)
                levels.Add(new(wall.TopStoreyId ?? Guid.Empty, top));
        }
        return levels;
    }

    /// <summary>
    /// Resolves a requested level by exact name. Every candidate with that name must have a real
    /// id, a finite elevation within the tolerance and the preferred id when one is given, and all
    /// of them must be equal. For example, if "L1" is known at 3.0 m with id A, a request for "L1"
    /// at 3.0 m resolves to A, while 3.2 m with zero tolerance fails.
    /// </summary>
    internal static bool TryResolve(IReadOnlyList<ArchitecturalPanelLevel> known,
        SourceLevel requested, Guid preferred, out ArchitecturalPanelLevel resolved,
        double elevationTolerance = 0)
    {
        // The out value is set first so that it is defined on every early false return.
        resolved = new(preferred, requested);
        if (string.IsNullOrWhiteSpace(requested.Name) || requested.Name.Length > 256 ||
            !BrasaVan.Integration.Compatibility.NumericCompatibility.IsFinite(requested.ElevationMetres))
            return false;
        ArchitecturalPanelLevel? match = null;
        foreach (ArchitecturalPanelLevel candidate in known)
        {
            if (candidate.Level.Name != requested.Name) continue;
            if (candidate.Id == Guid.Empty ||
                !BrasaVan.Integration.Compatibility.NumericCompatibility.IsFinite(candidate.Level.ElevationMetres) ||
                Math.Abs(candidate.Level.ElevationMetres - requested.ElevationMetres) > elevationTolerance ||
                (preferred != Guid.Empty && preferred != candidate.Id) || match is not null && match != candidate)
                return false;
            match = candidate;
        }
        // With no name match, a new level uses the preferred id or a fresh Guid.
        resolved = match ?? new(preferred == Guid.Empty ? Guid.NewGuid() : preferred, requested);
        ArchitecturalPanelLevel datum = resolved;
        // The result is rejected if any known level uses the same id for a different level.
        return !known.Any(candidate => candidate.Id == datum.Id && candidate.Level != datum.Level);
    }
}
