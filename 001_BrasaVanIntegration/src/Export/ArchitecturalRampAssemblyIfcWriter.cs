/*
 * Writes ramp assemblies into an IFC model, giving each a ramp, a ramp type, a marker property set
 * and an empty aggregation relationship. It then nests child assemblies under their parents and
 * places the remaining assemblies in their storeys. Write works in two passes: the first creates
 * every ramp and its IfcRelAggregates, keyed by assembly id, and the second resolves ChildIds,
 * which needs every ramp to exist already. Attach moves a product's placement under its parent and
 * adds it to the parent's aggregation. Verify checks a written ramp against its source afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Common.Step21;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.Export;

internal static class ArchitecturalRampAssemblyIfcWriter
{
    internal static Dictionary<Guid, IfcRelAggregates> Write(
        IfcStore model,
        IReadOnlyList<ArchitecturalRampAssembly> groups,
        IReadOnlyDictionary<string, IfcBuildingStorey> storeys)
    {
        // Collects every id named as some group's child, so those assemblies are left out of
        // direct storey containment later.
        var children = new HashSet<Guid>();
        var result = new Dictionary<Guid, IfcRelAggregates>();
        foreach (var group in groups)
        {
            // The storey must be found by level name and its GlobalId must match the group's
            // StoreyId; otherwise this throws, and ramps written for earlier groups stay in the
            // model.
            if (!storeys.TryGetValue(group.Level.Name, out var storey)
                || storey.GlobalId != IfcGloballyUniqueId.ConvertToBase64(group.StoreyId))
                throw new InvalidOperationException("Ramp assembly has no matching authored storey.");

            var ramp = model.Instances.New<IfcRamp>(r =>
            {
                r.GlobalId = IfcGloballyUniqueId.ConvertToBase64(group.Id);
                r.Name = group.Name;
                r.PredefinedType = IfcRampTypeEnum.NOTDEFINED;
                r.ObjectPlacement = model.Instances.New<IfcLocalPlacement>(p =>
                {
                    p.PlacementRelTo = storey.ObjectPlacement;
                    // The placement is relative to the storey, so the level elevation is taken off
                    // Z; for example, an origin Z of 5.2 on a level at 3.0 gives 2.2.
                    p.RelativePlacement = EditableIfcWriter.Placement(
                        model,
                        group.Frame with
                        {
                            OriginMetres = group.Frame.OriginMetres with
                            {
                                Z = group.Frame.OriginMetres.Z - group.Level.ElevationMetres
                            }
                        });
                });
            });
            var type = model.Instances.New<IfcRampType>(t =>
            {
                t.GlobalId = IfcGloballyUniqueId.ConvertToBase64(group.TypeId);
                t.Name = group.Name;
                t.PredefinedType = IfcRampTypeEnum.NOTDEFINED;
            });
            model.Instances.New<IfcRelDefinesByType>(r =>
            {
                r.RelatingType = type;
                r.RelatedObjects.Add(ramp);
            });
            var marker = model.Instances.New<IfcPropertySet>(p =>
            {
                p.Name = "BrasaVan_RhinoRampAssembly_v1";
            });
            EditableIfcWriter.AddProperty(model, marker, "Lane", new IfcLabel(
                "ArchitecturalRampAssembly"));
            model.Instances.New<IfcRelDefinesByProperties>(r =>
            {
                r.RelatingPropertyDefinition = marker;
                r.RelatedObjects.Add(ramp);
            });
            // The aggregation starts with no related objects; Attach fills it in the second pass
            // and Verify later reads it back. A duplicate group Id makes Add throw.
            result.Add(group.Id, model.Instances.New<IfcRelAggregates>(r =>
            {
                r.RelatingObject = ramp;
            }));
        }

        foreach (var group in groups)
            foreach (var child in group.ChildIds)
            {
                children.Add(child);
                // Single throws if the child id matches no group or more than one. result[child]
                // exists because the first pass covered every group.
                var source = groups.Single(g => g.Id == child);
                Attach(model, (IfcRamp)result[child].RelatingObject,
                    source.Frame, result[group.Id], group.Frame);
            }
        // Only top-level assemblies are contained in a storey; nested ones reach it through their
        // parent's aggregation.
        foreach (var group in groups.Where(g => !children.Contains(g.Id)))
            model.Instances.New<IfcRelContainedInSpatialStructure>(r =>
            {
                r.RelatingStructure = storeys[group.Level.Name];
                r.RelatedElements.Add((IfcRamp)result[group.Id].RelatingObject);
            });
        return result;
    }

    internal static void Attach(IfcStore model, IfcBuildingElement product, SourceFrame world,
        IfcRelAggregates parent, SourceFrame parentFrame)
    {
        // Only the origin is made relative to the parent; the rest of the world frame is kept as
        // it is. For example, world (10,4,3) under a parent at (8,1,3) gives (2,3,0).
        var local = world with
        {
            OriginMetres = new Vertex3(
                world.OriginMetres.X - parentFrame.OriginMetres.X,
                world.OriginMetres.Y - parentFrame.OriginMetres.Y,
                world.OriginMetres.Z - parentFrame.OriginMetres.Z)
        };
        // Replaces the storey-relative placement set in Write, which assumes the product carries
        // an IfcLocalPlacement.
        var placement = (IfcLocalPlacement)product.ObjectPlacement;
        placement.PlacementRelTo = ((IfcProduct)parent.RelatingObject).ObjectPlacement;
        placement.RelativePlacement = EditableIfcWriter.Placement(model, local);
        parent.RelatedObjects.Add(product);
    }

    internal static void Verify(IIfcBuildingElement product, ArchitecturalRampAssembly source)
    {
        // Single requires exactly one decomposition relationship on the product.
        var childIds = product.IsDecomposedBy.Single().RelatedObjects
            .Select(p => IfcGloballyUniqueId.ConvertFromBase64(p.GlobalId)).ToArray();
        // Passes only for a ramp with no representation of its own, typed by the expected type,
        // whose aggregated children match the panel and child-assembly ids as a set, so order does
        // not matter.
        if (product is not IIfcRamp || product.Representation is not null
            || product.IsTypedBy.Single().RelatingType.GlobalId
            != IfcGloballyUniqueId.ConvertToBase64(source.TypeId)
            || !new HashSet<Guid>(childIds).SetEquals(source.PanelIds
                .Concat(source.ChildIds)))
            throw new InvalidOperationException(
                "Ramp aggregate lost its native identity or exact ownership.");
    }
}
