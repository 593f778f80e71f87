/*
 * Implements a Rhino command that adds, replaces or deletes one named ramp assembly in a JSON list
 * kept in the document's string table under RhinoRampAssemblySettings.Key. It asks for an action
 * and a name, reads the stored list, and takes out any entry whose name matches without regard to
 * case, so Set works as a replace and Remove needs nothing more. For Set, the user picks two
 * objects, which must be one ramp flight and one ramp landing sharing a level and storey, and the
 * new record is checked against the rest of the list. The list is written back only if its JSON
 * stays within 16384 characters.
 */
namespace RhinoIfcViewer;

using System.Linq;
using System.Runtime.InteropServices;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

[Guid("5de3f938-6051-45a5-9781-fbfc8fddad29")]
public sealed class OptIfcConfigureRampAssemblyCommand : Command
{
    public override string EnglishName => "OptIfcConfigureRampAssembly";

    protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
    {
        // With acceptNothing true, pressing Enter keeps this default, so Set is the default
        // action.
        var action = "Set";
        var actionResult = RhinoGet.GetString("Ramp assembly action: Set or Remove", true, ref action);
        if (actionResult != Result.Success)
        {
            return actionResult;
        }

        // The comparison is ordinal and case-sensitive, so "set" or "remove" cancels without a
        // message.
        if (action != "Set"
            && action != "Remove")
        {
            return Result.Cancel;
        }

        var name = string.Empty;
        actionResult = RhinoGet.GetString("Ramp assembly name", false, ref name);
        if (actionResult != Result.Success)
        {
            return actionResult;
        }

        name = name.Trim();
        // A name that is blank after trimming, or longer than 256 characters, cancels without a
        // message.
        if (name.Length == 0 || name.Length > 256)
        {
            return Result.Cancel;
        }

        try
        {
            var assemblies = RhinoRampAssemblySettings
                .Read(doc.Strings.GetValue(RhinoRampAssemblySettings.Key))
                .ToList();
            // SingleOrDefault throws InvalidOperationException if two stored entries match the
            // name ignoring case, and the catch at the end reports that.
            var existing = assemblies.SingleOrDefault(
                assembly => string.Equals(assembly.Name, name, System.StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Taking the old entry out first keeps its own panels from counting as members of
                // another assembly in the overlap check below; for Remove, this removal is the
                // whole edit.
                assemblies.Remove(existing);
            }

            if (action == "Set")
            {
                using var getter = new GetObject();
                getter.SetCommandPrompt("Select the configured ramp landing and flight");
                getter.GeometryFilter =
                    Rhino.DocObjects.ObjectType.Surface |
                    Rhino.DocObjects.ObjectType.PolysrfFilter;
                getter.SubObjectSelect = false;
                // Exactly two objects must be picked; fewer or more do not complete the selection.
                getter.GetMultiple(2, 2);
                if (getter.CommandResult() != Result.Success)
                {
                    return getter.CommandResult();
                }

                var selected = getter.Objects();
                var ids = new System.Collections.Generic.List<System.Guid>(selected.Length);
                var roles = new System.Collections.Generic.HashSet<ArchitecturalPanelRole>();
                ArchitecturalRampAssembly replacement;
                ArchitecturalPanelConstruction? first = null;
                try
                {
                    foreach (var reference in selected)
                    {
                        var target = reference.Object();
                        // Missing, locked, reference and block-definition objects get a null part
                        // and fail the role check below.
                        var part = target == null
                            || target.IsLocked
                            || target.IsReference
                            || target.IsInstanceDefinitionGeometry
                            ? null
                            : RhinoEditableSourceReader.Read(target, doc, true).RampConstruction;
                        if (part?.Role is not (ArchitecturalPanelRole.RampFlight or ArchitecturalPanelRole.RampLanding))
                        {
                            RhinoApp.WriteLine("Choose only supported ramp landing and flight slabs configured with OptIfcConfigureEdit.");
                            return Result.Cancel;
                        }
                        // The first accepted part sets the level and storey that the second part
                        // must match.
                        if (first != null
                            && (first.Level != part.Level || first.StoreyId != part.StoreyId))
                        {
                            RhinoApp.WriteLine("A ramp assembly must share one authored storey for both path parts.");
                            return Result.Cancel;
                        }

                        // Because this is a set, two flights or two landings leave one role in it,
                        // and the count check below rejects that.
                        roles.Add(part.Role);
                        first ??= part;
                        ids.Add(target!.Id);
                    }
                }
                finally
                {
                    // References are disposed even when the loop returns early.
                    foreach (var reference in selected)
                    {
                        reference.Dispose();
                    }
                }

                // Replacing an entry keeps its Id and TypeId, so the assembly keeps its identity.
                // Only a new name gets fresh GUIDs. The frame keeps the world axes at the first
                // part's reference origin, as ArchitecturalRampAssembly.Paths requires.
                replacement = new ArchitecturalRampAssembly(
                    existing?.Id ?? System.Guid.NewGuid(),
                    existing?.TypeId ?? System.Guid.NewGuid(),
                    name,
                    ids,
                    [],
                    new SourceFrame(first!.ReferenceFrame.OriginMetres, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)),
                    first.StoreyId,
                    first.Level);
                // For example, picking a flight and a landing gives roles {RampFlight,
                // RampLanding}, count 2, which passes; the panel ids must also appear in no other
                // stored assembly.
                if (roles.Count != 2
                    || assemblies.SelectMany(assembly => assembly.PanelIds).Intersect(ids).Any())
                {
                    RhinoApp.WriteLine("Choose exactly one landing and one flight that are not members of any other assembly.");
                    return Result.Cancel;
                }

                assemblies.Add(replacement);
                // Paths validates the record and the whole registry; it throws what the catch
                // below reports.
                ArchitecturalRampAssembly.Paths(assemblies);
            }
            else if (existing == null)
            {
                RhinoApp.WriteLine("No authored ramp assembly has that name.");
                return Result.Cancel;
            }

            var serialized = System.Text.Json.JsonSerializer.Serialize(assemblies);
            // The limit counts the characters of the JSON string, not the bytes stored.
            if (serialized.Length > 16384)
            {
                RhinoApp.WriteLine("This document's ramp assembly definitions exceed the supported metadata size.");
                return Result.Cancel;
            }

            // The whole list under the key is overwritten, including for Remove.
            doc.Strings.SetString(RhinoRampAssemblySettings.Key, serialized);
            RhinoApp.WriteLine("Ramp assembly configuration saved. Import IFC again to capture the document.");
            return Result.Success;
        }
        catch (System.InvalidOperationException exception)
        {
            RhinoApp.WriteLine(exception.Message);
            return Result.Cancel;
        }
    }
}
