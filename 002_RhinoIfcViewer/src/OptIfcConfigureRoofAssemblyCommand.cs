/*
 * Implements a Rhino command that adds, replaces or deletes one named roof assembly in a JSON list
 * kept in the document's string table under the key "BrasaVan.RoofAssemblies.v1". It follows the
 * same order of steps as the ramp command: it reads the list, takes out any entry with the same
 * name ignoring case, and for Set adds a rebuilt record before saving. Set accepts 2 to 128 picked
 * objects, each configured as a RoofSlab or Roofing panel on one shared level and storey. The
 * saved JSON must fit RhinoEditableSourceReader.ConfigurationCharacterLimit, and any
 * InvalidOperationException from the try block becomes a printed message and Cancel.
 */
namespace RhinoIfcViewer;

using System.Linq;
using System.Runtime.InteropServices;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

[Guid("2321c919-c5f1-4627-ab38-e352c3202cdf")]
public sealed class OptIfcConfigureRoofAssemblyCommand : Command
{
    public override string EnglishName => "OptIfcConfigureRoofAssembly";

    protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
    {
        var action = "Set";
        var actionResult = RhinoGet.GetString("Roof assembly action: Set or Remove", true, ref action);
        if (actionResult != Result.Success)
        {
            return actionResult;
        }

        // Only the exact strings "Set" and "Remove" go on; any other text cancels silently.
        if (action != "Set" && action != "Remove")
        {
            return Result.Cancel;
        }

        var name = string.Empty;
        actionResult = RhinoGet.GetString("Roof assembly name", false, ref name);
        if (actionResult != Result.Success)
        {
            return actionResult;
        }

        name = name.Trim();
        if (name.Length == 0 || name.Length > 256)
        {
            return Result.Cancel;
        }

        try
        {
            var assemblies = RhinoRoofAssemblySettings
                .Read(doc.Strings.GetValue("BrasaVan.RoofAssemblies.v1"))
                .ToList();
            // Two stored entries matching the name ignoring case make SingleOrDefault throw, which
            // the catch reports.
            var existing = assemblies.SingleOrDefault(
                assembly => string.Equals(assembly.Name, name, System.StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Removing the old entry here means its current panels do not count as taken
                // during the overlap check below.
                assemblies.Remove(existing);
            }

            if (action == "Set")
            {
                using var getter = new GetObject();
                getter.SetCommandPrompt("Select the configured roof panels to include in this assembly");
                getter.GeometryFilter =
                    ObjectType.Brep |
                    ObjectType.PolysrfFilter;
                getter.SubObjectSelect = false;
                // Between 2 and 128 objects are required.
                getter.GetMultiple(2, 128);
                if (getter.CommandResult() != Result.Success)
                {
                    return getter.CommandResult();
                }

                var selected = getter.Objects();
                var memberIds = new System.Collections.Generic.List<System.Guid>(selected.Length);
                ArchitecturalRoofAssembly replacement;
                try
                {
                    ArchitecturalPanelConstruction? firstConstruction = null;
                    foreach (var reference in selected)
                    {
                        var candidate = reference.Object();
                        // Here, unusable objects are rejected before the source reader runs on
                        // them.
                        if (candidate == null
                            || candidate.IsLocked
                            || candidate.IsReference
                            || candidate.IsInstanceDefinitionGeometry)
                        {
                            RhinoApp.WriteLine("Choose supported roof slabs and roofing coverings configured with OptIfcConfigureEdit.");
                            return Result.Cancel;
                        }

                        var construction = RhinoEditableSourceReader.Read(candidate, doc, true).RoofConstruction;
                        // Only panels configured with the RoofSlab or Roofing role qualify. Any
                        // other configured role is rejected with the same message.
                        if (construction == null
                            || construction.Role is not (ArchitecturalPanelRole.RoofSlab or ArchitecturalPanelRole.Roofing))
                        {
                            RhinoApp.WriteLine("Choose supported roof slabs and roofing coverings configured with OptIfcConfigureEdit.");
                            return Result.Cancel;
                        }
                        // The first accepted construction sets the level and storey that every
                        // later pick must match.
                        if (firstConstruction != null
                            && (firstConstruction.Level != construction.Level
                                || firstConstruction.StoreyId != construction.StoreyId))
                        {
                            RhinoApp.WriteLine("All roof panels must share an authored storey.");
                            return Result.Cancel;
                        }

                        firstConstruction ??= construction;
                        // Ids are added in the order the objects were picked.
                        memberIds.Add(candidate.Id);
                    }
                }
                finally
                {
                    foreach (var reference in selected)
                    {
                        reference.Dispose();
                    }
                }

                // Apart from its two GUIDs, this record holds only the name and member ids, with
                // no frame, storey or level.
                replacement = new ArchitecturalRoofAssembly(
                    existing?.Id ?? System.Guid.NewGuid(),
                    existing?.TypeId ?? System.Guid.NewGuid(),
                    name,
                    memberIds);
                // A failed IsValid and an overlap with any other stored assembly both print the
                // same message.
                if (!replacement.IsValid()
                    || assemblies.SelectMany(assembly => assembly.PanelIds).Intersect(memberIds).Any())
                {
                    RhinoApp.WriteLine("Choose distinct roof panels with no membership in another assembly.");
                    return Result.Cancel;
                }

                // The roof list gets no registry-wide check before saving.
                assemblies.Add(replacement);
            }
            else if (existing == null)
            {
                RhinoApp.WriteLine("No authored roof assembly has that name.");
                return Result.Cancel;
            }

            var serialized = System.Text.Json.JsonSerializer.Serialize(assemblies);
            // For example, if the serialized list is longer than the limit, nothing is written and
            // the stored list keeps its previous value.
            if (serialized.Length > RhinoEditableSourceReader.ConfigurationCharacterLimit)
            {
                RhinoApp.WriteLine("This document's roof assembly definitions exceed the supported metadata size.");
                return Result.Cancel;
            }

            // The whole list under the key is replaced, including for Remove.
            doc.Strings.SetString("BrasaVan.RoofAssemblies.v1", serialized);
            RhinoApp.WriteLine("Roof assembly configuration saved. Import IFC again to capture the document.");
            return Result.Success;
        }
        catch (System.InvalidOperationException exception)
        {
            RhinoApp.WriteLine(exception.Message);
            return Result.Cancel;
        }
    }
}
