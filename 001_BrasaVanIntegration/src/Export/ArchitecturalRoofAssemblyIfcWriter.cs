/*
 * Checks roof assemblies against their source panels, writes each one to IFC4 as an IfcRoof with
 * its own roof type and storey containment, and checks that a reopened model kept that structure.
 * Validate maps each panel id to its assembly and claims assembly and type ids in a shared
 * identity set. Write returns an aggregation relation that holds only the roof, so panels must be
 * added to it after the call. Verify expects those panels to sit under that relation, placed
 * relative to the roof and not contained in any storey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.Export;

internal static class ArchitecturalRoofAssemblyIfcWriter
{
    /// <summary>
    /// Stops at the first problem, so ids already added to identities stay there while the partial
    /// map is dropped.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, ArchitecturalRoofAssembly> Validate(
        IReadOnlyList<ArchitecturalRoofAssembly> assemblies,
        IReadOnlyDictionary<Guid, MeshObject> sources,
        HashSet<Guid> identities)
    {
        var memberships = new Dictionary<Guid, ArchitecturalRoofAssembly>();
        foreach (var assembly in assemblies)
        {
            // Both Add calls must succeed, so an assembly whose TypeId equals its own Id, or any
            // earlier id, is rejected.
            if (assembly is null || !assembly.IsValid()
                || !identities.Add(assembly.Id)
                || !identities.Add(assembly.TypeId))
            {
                throw new InvalidOperationException("Roof assembly has invalid or conflicting identities.");
            }

            // Holds the first panel's construction, and every later panel must match its Level and
            // StoreyId; panels on levels 2 and 3 throw.
            ArchitecturalPanelConstruction? expected = null;
            foreach (var panelId in assembly.PanelIds)
            {
                if (!sources.TryGetValue(panelId, out var source)
                    || source.EditableSource?.RoofConstruction is not { Role: ArchitecturalPanelRole.RoofSlab or ArchitecturalPanelRole.Roofing } construction)
                {
                    throw new InvalidOperationException(
                        $"Roof assembly '{assembly.Name}' has a missing or unqualified panel ({panelId}).");
                }

                if (expected is not null && (construction.Level != expected.Level || construction.StoreyId != expected.StoreyId))
                    throw new InvalidOperationException(
                        $"Roof assembly '{assembly.Name}' spans more than one authored storey.");
                // A panel id listed twice, even within one assembly, throws here.
                if (memberships.ContainsKey(panelId))
                    throw new InvalidOperationException(
                        $"Roof panel ({panelId}) is assigned to more than one assembly.");

                memberships.Add(panelId, assembly);
                expected ??= construction;
            }
        }

        return memberships;
    }

    internal static Xbim.Ifc4.Kernel.IfcRelAggregates Write(
        IfcStore model,
        ArchitecturalRoofAssembly assembly,
        IfcBuildingStorey storey)
    {
        var roof = model.Instances.New<IfcRoof>(r =>
        {
            // The roof and type GlobalIds come from the assembly ids, which lets Verify match them
            // after reopening.
            r.GlobalId = IfcGloballyUniqueId.ConvertToBase64(assembly.Id);
            r.Name = assembly.Name;
            r.PredefinedType = Xbim.Ifc4.Interfaces.IfcRoofTypeEnum.NOTDEFINED;
            r.ObjectPlacement = model.Instances.New<IfcLocalPlacement>(p =>
            {
                p.PlacementRelTo = storey.ObjectPlacement;
                // Identity frame at the origin with axes along X, Y and Z, so the roof shares the
                // storey's placement.
                p.RelativePlacement = EditableIfcWriter.Placement(
                    model,
                    new SourceFrame(
                        new Vertex3(0.0, 0.0, 0.0),
                        new Vertex3(1.0, 0.0, 0.0),
                        new Vertex3(0.0, 1.0, 0.0),
                        new Vertex3(0.0, 0.0, 1.0)));
            });
        });
        var type = model.Instances.New<IfcRoofType>(t =>
        {
            t.GlobalId = IfcGloballyUniqueId.ConvertToBase64(assembly.TypeId);
            t.Name = assembly.Name;
            t.PredefinedType = Xbim.Ifc4.Interfaces.IfcRoofTypeEnum.NOTDEFINED;
        });

        model.Instances.New<Xbim.Ifc4.Kernel.IfcRelDefinesByType>(r =>
        {
            r.RelatingType = type;
            r.RelatedObjects.Add(roof);
        });
        model.Instances.New<IfcRelContainedInSpatialStructure>(r =>
        {
            r.RelatingStructure = storey;
            r.RelatedElements.Add(roof);
        });

        return model.Instances.New<Xbim.Ifc4.Kernel.IfcRelAggregates>(r =>
        {
            r.RelatingObject = roof;
        });
    }

    internal static void Verify(
        Xbim.Ifc4.Interfaces.IIfcBuildingElement product,
        ArchitecturalRoofAssembly assembly)
    {
        // The roof must have no geometry of its own; Single throws if there is not exactly one
        // type relation or one containment relation.
        if (product is not Xbim.Ifc4.Interfaces.IIfcRoof roof || product.Representation is not null
            || roof.IsTypedBy.Single().RelatingType is not Xbim.Ifc4.Interfaces.IIfcRoofType type
            || type.GlobalId != IfcGloballyUniqueId.ConvertToBase64(assembly.TypeId)
            || roof.ContainedInStructure.Single().RelatingStructure is not Xbim.Ifc4.Interfaces.IIfcBuildingStorey storey
            || roof.ObjectPlacement is not Xbim.Ifc4.Interfaces.IIfcLocalPlacement placement
            || placement.PlacementRelTo.EntityLabel != storey.ObjectPlacement.EntityLabel)
        {
            throw new InvalidOperationException("Reopened roof assembly lost its logical type or containment.");
        }

        var members = roof.IsDecomposedBy.Single().RelatedObjects.OfType<Xbim.Ifc4.Interfaces.IIfcBuildingElement>().ToArray();
        // The count check catches repeated GlobalIds that the set would merge: members A, A, B
        // against panels A, B give 3 and 2 and throw.
        if (members.Length != assembly.PanelIds.Count
            || !members.Select(panel => Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertFromBase64(panel.GlobalId))
                .ToHashSet().SetEquals(assembly.PanelIds)
            || members.Any(panel => panel.ContainedInStructure.Any()
                || panel.ObjectPlacement is not Xbim.Ifc4.Interfaces.IIfcLocalPlacement local
                || local.PlacementRelTo.EntityLabel != roof.ObjectPlacement.EntityLabel))
            throw new InvalidOperationException(
                "Reopened roof assembly lost its authored membership or inherited placement.");
    }
}
