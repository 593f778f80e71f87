/*
 * Records a wall's storey constraints, writes its material layers as separate swept solids, and
 * checks a reopened wall against its source. WriteConstraints stores base and top offsets relative
 * to two storeys, and Write hands layer stacking to ArchitecturalLayerIfcWriter with a callback
 * that sweeps each layer. Verify retraces the same stacking order from -depth/2 to find and
 * compare one solid per layer.
 */
using System;
using System.Linq;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces; using Xbim.Ifc4.Kernel; using Xbim.Ifc4.MaterialResource; using Xbim.Ifc4.MeasureResource; using Xbim.Ifc4.ProductExtension; using Xbim.Ifc4.PropertyResource; using Xbim.Ifc4.RepresentationResource; using Xbim.Ifc4.SharedBldgElements;
namespace BrasaVan.Integration.Export;

/// <summary>Stacks editable architectural layers and stores lossless controls.</summary>
internal static class ArchitecturalWallIfcWriter
{
    internal static void WriteConstraints(IfcStore model, IfcBuildingElement wall,
        BrasaVan.Integration.Models.AnalyticMember member,
        IfcBuildingStorey baseStorey, IfcBuildingStorey topStorey)
    {
        // Both offsets are measured from the member's placement Z, so base and top stay consistent
        // with the same swept height.
        double baseZ = member.Placement.OriginMetres.Z;
        IfcPropertySet set = model.Instances.New<IfcPropertySet>(p =>
        {
            p.Name = "BrasaVan_WallConstraints";
        });
        EditableIfcWriter.AddProperty(model, set, "schemaVersion", new IfcReal(1.0));
        EditableIfcWriter.AddProperty(model, set, "unit", new IfcText("m"));
        EditableIfcWriter.AddProperty(model, set, "baseLevelId",
            new IfcText($"storey:{baseStorey.GlobalId}"));
        // A storey with no elevation counts as 0; for example, Z 3.0 on a storey at 3.0 gives a
        // base offset of 0.
        EditableIfcWriter.AddProperty(model, set, "baseOffsetM",
            new IfcReal(baseZ - (baseStorey.Elevation ?? 0.0)));
        EditableIfcWriter.AddProperty(model, set, "topMode", new IfcText("level"));
        EditableIfcWriter.AddProperty(model, set, "topLevelId",
            new IfcText($"storey:{topStorey.GlobalId}"));
        // The top offset is the wall's top minus the top storey's elevation; for example, 3.0 +
        // 2.8 - 6.0 gives -0.2.
        EditableIfcWriter.AddProperty(model, set, "topOffsetM",
            new IfcReal(baseZ + member.SweepMetres - (topStorey.Elevation ?? 0.0)));
        EditableIfcWriter.AddProperty(model, set, "heightM", new IfcReal(member.SweepMetres));
        model.Instances.New<IfcRelDefinesByProperties>(r =>
        {
            r.RelatingPropertyDefinition = set;
            r.RelatedObjects.Add(wall);
        });
    }

    internal static void Write(IfcStore model, IfcBuildingElement wall,
        IfcTypeProduct type, IfcShapeRepresentation body,
        BrasaVan.Integration.Models.AnalyticMember member,
        BrasaVan.Integration.Models.ArchitecturalWallConstruction construction,
        BrasaVan.Integration.Models.SourceAppearance appearance,
        bool reusedType)
    {
        double depth = member.Profile.DepthMetres;
        // Layers stack along AXIS2 from -depth/2 across the full depth. Each layer is swept with
        // the profile's depth replaced by its own thickness and centred at its lower boundary plus
        // half its thickness.
        ArchitecturalLayerIfcWriter.Write(
            model, wall, type, body, construction.TypeId, construction.Layers, appearance,
            IfcLayerSetDirectionEnum.AXIS2, -depth / 2.0, depth, "Qto_WallBaseQuantities",
            (layer, boundary) => EditableIfcWriter.Sweep(model,
                member.Profile with { DepthMetres = layer.ThicknessMetres },
                member.SweepMetres, boundary + layer.ThicknessMetres / 2.0),
            reusedType
                ? (IfcMaterialLayerSet)type.HasAssociations
                    .OfType<IfcRelAssociatesMaterial>().Single().RelatingMaterial
                : null,
            construction.LayerFinishes);
    }

    internal static void Verify(IIfcBuildingElement wall,
        BrasaVan.Integration.Models.ArchitecturalWallConstruction construction,
        BrasaVan.Integration.Models.AnalyticMember member)
    {
        // Starts at the same lower edge Write used, so each computed centre matches where that
        // layer's solid was placed.
        double localY = -member.Profile.DepthMetres / 2.0;
        var solids = ArchitecturalLayerIfcWriter.Verify(wall, construction.TypeId,
            construction.Layers, IfcLayerSetDirectionEnum.AXIS2, localY);
        foreach (var layer in construction.Layers)
        {
            double center = localY + layer.ThicknessMetres / 2.0;
            // Each layer must match exactly one solid by local Y within 1e-9; for example, depth
            // 0.3 with layers 0.1 and 0.2 gives centres -0.1 and 0.05.
            var solid = solids.SingleOrDefault(s =>
                Math.Abs(s.Position.Location.Coordinates[1] - center) <= 1e-9);
            // A missing solid, a non-rectangular profile, or any difference in length, width or
            // thickness beyond 1e-9 rejects the wall.
            if (solid?.SweptArea is not IIfcRectangleProfileDef rectangle
                || Math.Abs(solid.Depth - member.SweepMetres) > 1e-9
                || Math.Abs(rectangle.XDim - member.Profile.WidthMetres) > 1e-9
                || Math.Abs(rectangle.YDim - layer.ThicknessMetres) > 1e-9)
                throw new InvalidOperationException(
                    "Reopened wall layer geometry differs from the source.");
            localY += layer.ThicknessMetres;
        }
    }
}
