/*
 * Writes a native ramp, ramp flight or landing into an IFC4 model as a typed element with a
 * placement relative to its storey, a rectangular extruded body, a surface style and a material
 * layer set, and checks a reopened element against the same source. Write uses a dictionary keyed
 * by type id that callers pass to every call. The first element of each type creates the type, its
 * IfcRelDefinesByType and the type's layer set association, and later elements reuse them. Verify
 * reads a product back and compares identity, storey, summed placement, profile, extrusion and
 * layers within a 1e-9 tolerance, throwing on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.Export;

static class ArchitecturalRampIfcWriter
{
    /// <summary>
    /// Returns the new product. Here the storey is used only as the placement parent and for its
    /// elevation; no containment relation is created.
    /// </summary>
    internal static Xbim.Ifc4.ProductExtension.IfcBuildingElement Write(
        IfcStore model, MeshObject mesh, IfcGeometricRepresentationContext context,
        Xbim.Ifc4.ProductExtension.IfcBuildingStorey storey, IDictionary<Guid, Xbim.Ifc4.Kernel.IfcRelDefinesByType> types)
    {
        var source = mesh.EditableSource;
        var ramp = source.RampConstruction;
        // Ramps sharing a TypeId share one type entity and its layer set, written by the first of them.
        types.TryGetValue(ramp.TypeId, out var typing);
        // Null when no earlier element used this TypeId, and then the switch below creates a fresh
        // type entity.
        var shared = typing?.RelatingType as IfcTypeProduct;
        // Each role pairs a product class with a matching type class and predefined type. Any
        // other role throws before any instance is created.
        var (product, type) = ramp.Role switch
        {
            ArchitecturalPanelRole.Ramp => ((Xbim.Ifc4.ProductExtension.IfcBuildingElement)model.Instances.New<IfcRamp>(p => p.PredefinedType = Xbim.Ifc4.Interfaces.IfcRampTypeEnum.STRAIGHT_RUN_RAMP), shared ?? (IfcTypeProduct)model.Instances.New<IfcRampType>(t => t.PredefinedType = Xbim.Ifc4.Interfaces.IfcRampTypeEnum.STRAIGHT_RUN_RAMP)),
            ArchitecturalPanelRole.RampFlight => ((Xbim.Ifc4.ProductExtension.IfcBuildingElement)model.Instances.New<IfcRampFlight>(p => p.PredefinedType = Xbim.Ifc4.Interfaces.IfcRampFlightTypeEnum.STRAIGHT), shared ?? (IfcTypeProduct)model.Instances.New<IfcRampFlightType>(t => t.PredefinedType = Xbim.Ifc4.Interfaces.IfcRampFlightTypeEnum.STRAIGHT)),
            ArchitecturalPanelRole.RampLanding => ((Xbim.Ifc4.ProductExtension.IfcBuildingElement)model.Instances.New<IfcSlab>(p => p.PredefinedType = Xbim.Ifc4.Interfaces.IfcSlabTypeEnum.LANDING), shared ?? (IfcTypeProduct)model.Instances.New<IfcSlabType>(t => t.PredefinedType = Xbim.Ifc4.Interfaces.IfcSlabTypeEnum.LANDING)),
            _ => throw new InvalidOperationException("Unsupported native ramp role.")
        };
        // The GlobalId is derived from TypeId, so a reused type gets the same value again and
        // Verify can recompute it from the source.
        type.GlobalId = IfcGloballyUniqueId.ConvertToBase64(ramp.TypeId);
        if (typing is null)
        {
            type.Name = ramp.TypeName ?? mesh.Name;
            // Registering the relation lets later ramps with the same TypeId find it. The type
            // name therefore comes from the first ramp only.
            types.Add(ramp.TypeId, typing = model.Instances.New<Xbim.Ifc4.Kernel.IfcRelDefinesByType>(r => r.RelatingType = type));
        }
        typing.RelatedObjects.Add(product);

        var frame = ramp.ReferenceFrame;
        product.ObjectPlacement = model.Instances.New<Xbim.Ifc4.GeometricConstraintResource.IfcLocalPlacement>(p =>
        {
            p.PlacementRelTo = storey.ObjectPlacement;
            // The origin's Z is made relative to the storey placement by subtracting the
            // elevation, with a missing elevation treated as 0. For example, an origin at Z 3.5 on
            // a storey at 3.0 becomes a local Z of 0.5.
            p.RelativePlacement = EditableIfcWriter.Placement(model,
                frame with { OriginMetres = frame.OriginMetres with { Z = frame.OriginMetres.Z - storey.Elevation.GetValueOrDefault() } });
        });
        // The profile size is the largest X and Y of the outline, so the outline is taken to start
        // at the local origin. Points reaching (1.2, 6.0) give a 1.2 by 6.0 rectangle. An empty
        // outline makes Max throw.
        double width = ramp.Outer.Max(p => p.X), length = ramp.Outer.Max(p => p.Y), depth = ramp.ThicknessMetres;
        var profile = model.Instances.New<IfcRectangleProfileDef>(p =>
        {
            p.ProfileType = Xbim.Ifc4.Interfaces.IfcProfileTypeEnum.AREA;
            p.XDim = width;
            p.YDim = length;
            // Moving the centre to half the width and length makes the rectangle span 0..width and
            // 0..length instead of being centred on the origin.
            p.Position = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcAxis2Placement2D>(a => a.Location = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcCartesianPoint>(v => v.SetXY(width / 2, length / 2)));
        });
        var solid = model.Instances.New<IfcExtrudedAreaSolid>(s =>
        {
            s.SweptArea = profile;
            s.Depth = depth;
            // The extrusion starts at -depth and runs +Z for depth, so the top face lies on the
            // placement plane. With a thickness of 0.25 the body fills Z from -0.25 to 0.
            s.Position = EditableIfcWriter.Placement(model, new SourceFrame(new Vertex3(0, 0, -depth), new Vertex3(1, 0, 0), new Vertex3(0, 1, 0), new Vertex3(0, 0, 1)));
            s.ExtrudedDirection = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcDirection>(d => d.SetXYZ(0, 0, 1));
        });
        var surface = ArchitecturalFillIfcWriter.LinearSurfaceStyle(model, source.Appearance);
        model.Instances.New<Xbim.Ifc4.PresentationAppearanceResource.IfcStyledItem>(style =>
        {
            style.Item = solid;
            style.Styles.Add(surface);
        });
        product.Representation = model.Instances.New<Xbim.Ifc4.RepresentationResource.IfcProductDefinitionShape>(shape =>
            shape.Representations.Add(model.Instances.New<Xbim.Ifc4.RepresentationResource.IfcShapeRepresentation>(body =>
            {
                body.ContextOfItems = context;
                body.RepresentationIdentifier = "Body";
                body.RepresentationType = "SweptSolid";
                body.Items.Add(solid);
            })));

        // A reused type already holds the layer set through its single material association.
        // Single throws if that association is missing or duplicated.
        var set = shared is null ? model.Instances.New<IfcMaterialLayerSet>() : (IfcMaterialLayerSet)shared.HasAssociations.OfType<IfcRelAssociatesMaterial>().Single().RelatingMaterial;
        // The shared check in the loop condition means layers are written only for the first
        // element of a type.
        for (int ordinal = 0; shared is null && ordinal < ramp.Layers.Count; ordinal++)
        {
            var layer = ramp.Layers[ordinal];
            set.MaterialLayers.Add(model.Instances.New<IfcMaterialLayer>(l =>
            {
                l.Name = $"Layer {ordinal + 1}";
                l.LayerThickness = layer.ThicknessMetres;
                l.Material = model.Instances.New<IfcMaterial>(m =>
                {
                    m.Name = layer.MaterialName;
                    // The category is set only for a single-layer ramp, because one appearance
                    // class cannot be split across several layers.
                    if (ramp.Layers.Count == 1 && !string.IsNullOrWhiteSpace(source.Appearance.MaterialClass)) m.Category = source.Appearance.MaterialClass;
                });
            }));
        }
        // The set is associated with the type only once, by the element that created it.
        if (shared is null) model.Instances.New<IfcRelAssociatesMaterial>(r =>
        {
            r.RelatingMaterial = set;
            r.RelatedObjects.Add(type);
        });
        // Each product gets its own usage. The layers stack along local Z in the positive
        // direction from -depth, which matches the extruded body, so they fill the slab from its
        // underside up to the walking plane.
        var usage = model.Instances.New<IfcMaterialLayerSetUsage>(u =>
        {
            u.ForLayerSet = set;
            u.LayerSetDirection = Xbim.Ifc4.Interfaces.IfcLayerSetDirectionEnum.AXIS3;
            u.DirectionSense = Xbim.Ifc4.Interfaces.IfcDirectionSenseEnum.POSITIVE;
            u.OffsetFromReferenceLine = -depth;
        });
        model.Instances.New<IfcRelAssociatesMaterial>(r =>
        {
            r.RelatingMaterial = usage;
            r.RelatedObjects.Add(product);
        });
        return product;
    }

    /// <summary>
    /// Throws InvalidOperationException unless the reopened product matches the source in every
    /// checked property.
    /// </summary>
    internal static void Verify(Xbim.Ifc4.Interfaces.IIfcBuildingElement product, ArchitecturalPanelConstruction source)
    {
        bool expectedProduct = source.Role switch
        {
            ArchitecturalPanelRole.Ramp => product is Xbim.Ifc4.Interfaces.IIfcRamp r && r.PredefinedType == Xbim.Ifc4.Interfaces.IfcRampTypeEnum.STRAIGHT_RUN_RAMP,
            ArchitecturalPanelRole.RampFlight => product is Xbim.Ifc4.Interfaces.IIfcRampFlight f && f.PredefinedType == Xbim.Ifc4.Interfaces.IfcRampFlightTypeEnum.STRAIGHT,
            ArchitecturalPanelRole.RampLanding => product is Xbim.Ifc4.Interfaces.IIfcSlab s && s.PredefinedType == Xbim.Ifc4.Interfaces.IfcSlabTypeEnum.LANDING,
            _ => false
        };
        // Single throws unless exactly one type relation exists.
        var type = product.IsTypedBy.Single().RelatingType;
        var solid = product.Representation.Representations.Single().Items.OfType<Xbim.Ifc4.Interfaces.IIfcExtrudedAreaSolid>().Single();
        var placement = (Xbim.Ifc4.Interfaces.IIfcAxis2Placement3D)((Xbim.Ifc4.Interfaces.IIfcLocalPlacement)product.ObjectPlacement!).RelativePlacement;
        Xbim.Ifc4.Interfaces.IIfcElement end = product;
        while (end.Decomposes.SingleOrDefault()?.RelatingObject is Xbim.Ifc4.Interfaces.IIfcRamp owner) end = owner;
        var storey = end.ContainedInStructure.Single().RelatingStructure as Xbim.Ifc4.Interfaces.IIfcBuildingStorey;
        double x = 0, y = 0, z = 0;
        Xbim.Ifc4.Interfaces.IIfcLocalPlacement? chain = product.ObjectPlacement as Xbim.Ifc4.Interfaces.IIfcLocalPlacement;
        // The locations of each local placement up the chain are summed, and rotations are
        // ignored. For example, a storey placement at Z 3.0 plus a local 0.5 gives 3.5, which is
        // compared with the source origin. The guard stops after 32 levels.
        for (int guard = 0; chain is not null && ++guard <= 32; chain = chain.PlacementRelTo as Xbim.Ifc4.Interfaces.IIfcLocalPlacement)
        {
            var local = ((Xbim.Ifc4.Interfaces.IIfcAxis2Placement3D)chain.RelativePlacement).Location;
            x += local.X; y += local.Y; z += local.Z;
        }
        // Exactly one layer set usage must be associated directly with the product.
        var usage = product.HasAssociations.OfType<Xbim.Ifc4.Interfaces.IIfcRelAssociatesMaterial>()
            .Select(r => r.RelatingMaterial).OfType<Xbim.Ifc4.Interfaces.IIfcMaterialLayerSetUsage>().Single();
        var o = source.ReferenceFrame.OriginMetres;
        // The storey null-conditional comes before its Elevation and Name are read, so a
        // non-storey container yields false instead of a null dereference.
        var ok = expectedProduct && type.GlobalId == IfcGloballyUniqueId.ConvertToBase64(source.TypeId)
            && storey?.GlobalId == IfcGloballyUniqueId.ConvertToBase64(source.StoreyId)
            && Near(storey.Elevation.GetValueOrDefault(), source.Level.ElevationMetres) && storey.Name.ToString() == source.Level.Name
            && Near(x, o.X) && Near(y, o.Y) && Near(z, o.Z)
            && Direction(placement.Axis, source.ReferenceFrame.ZAxis) && Direction(placement.RefDirection, source.ReferenceFrame.XAxis)
            && solid.SweptArea is Xbim.Ifc4.Interfaces.IIfcRectangleProfileDef profile
            && Near(profile.XDim, source.Outer.Max(p => p.X)) && Near(profile.YDim, source.Outer.Max(p => p.Y))
            && Near(profile.Position.Location.X, profile.XDim / 2) && Near(profile.Position.Location.Y, profile.YDim / 2)
            && Near(solid.Depth, source.ThicknessMetres) && Near(solid.Position.Location.Z, -source.ThicknessMetres)
            && Direction(solid.ExtrudedDirection, new Vertex3(0, 0, 1))
            && usage.LayerSetDirection == Xbim.Ifc4.Interfaces.IfcLayerSetDirectionEnum.AXIS3
            && usage.DirectionSense == Xbim.Ifc4.Interfaces.IfcDirectionSenseEnum.POSITIVE
            && Near(usage.OffsetFromReferenceLine, -source.ThicknessMetres)
            && usage.ForLayerSet.MaterialLayers.Count == source.Layers.Count
            && usage.ForLayerSet.MaterialLayers.Zip(source.Layers, (a, b) => a.Material.Name.ToString() == b.MaterialName && Near(a.LayerThickness, b.ThicknessMetres)).All(v => v);
        if (!ok) throw new InvalidOperationException("Reopened ramp walking plane, slope, thickness, layers or identity differs from the native source.");
    }

    /// <summary>
    /// Ratios are compared component by component without normalising, so (0, 0, 2) does not match
    /// (0, 0, 1).
    /// </summary>
    private static bool Direction(Xbim.Ifc4.Interfaces.IIfcDirection direction, Vertex3 expected) =>
        direction.DirectionRatios.Count == 3 && Near(direction.DirectionRatios[0], expected.X)
        && Near(direction.DirectionRatios[1], expected.Y) && Near(direction.DirectionRatios[2], expected.Z);

    /// <summary>
    /// An absolute tolerance of 1e-9 applies equally to metres and to direction ratios.
    /// </summary>
    private static bool Near(double first, double second) => Math.Abs(first - second) <= 1e-9;
}
