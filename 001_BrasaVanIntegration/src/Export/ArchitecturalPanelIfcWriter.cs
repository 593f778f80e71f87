/*
 * Converts an architectural panel from a mesh object's editable source into an IFC slab, covering
 * or roof placed under a storey, and checks a reopened element against that source. Write picks
 * the entity and its type by panel role and reuses a type already recorded in the caller's
 * dictionary for the same TypeId. It builds one outline profile and has
 * ArchitecturalLayerIfcWriter stack one extrusion per layer along local Z, and it adds a
 * constraint property set to floors. Verify walks the same path in reverse: category and type,
 * storey containment, placement, then each layer's depth, outline and holes. It throws
 * InvalidOperationException at the first mismatch.
 */
namespace BrasaVan.Integration.Export;

using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;

/// <summary>
/// Writes each architectural panel role as a distinct IFC object.
/// Profile coordinates and placement are both local; normal thickness is in Z.
/// </summary>
internal static class ArchitecturalPanelIfcWriter
{
    /// <summary>
    /// The types dictionary is state shared between calls. The first panel of a TypeId adds its
    /// type relation, and later panels with that TypeId reuse the type and its existing material
    /// layer set.
    /// </summary>
    internal static IfcBuildingElement Write(
        IfcStore model,
        MeshObject source,
        IfcGeometricRepresentationContext context,
        IfcBuildingStorey storey,
        IDictionary<Guid, IfcRelDefinesByType> types)
    {
        var appearance = source.EditableSource.Appearance;
        var panel = source.EditableSource.PanelConstruction;
        // Ceilings stack their layers upward from the reference plane, starting at boundary 0.
        // Other roles start at minus the thickness, so their stack ends at the reference plane.
        // With a thickness of 0.3, a ceiling spans 0 to 0.3 and a floor spans -0.3 to 0.
        var normalDown = panel.Role == ArchitecturalPanelRole.Ceiling;
        // Panels sharing a TypeId share one type entity, named by the first of them.
        types.TryGetValue(panel.TypeId, out var typing);
        // This is null when no relation exists yet for the TypeId, or when the relation's type is
        // not an IfcTypeProduct.
        var shared = typing?.RelatingType as IfcTypeProduct;
        // An unknown role throws from the default arm before any entity is created.
        var (product, type, quantitySetName) = panel.Role switch
        {
            ArchitecturalPanelRole.Floor => CreateSlab(model, IfcSlabTypeEnum.FLOOR, shared),
            ArchitecturalPanelRole.RoofSlab => CreateSlab(model, IfcSlabTypeEnum.ROOF, shared),
            ArchitecturalPanelRole.Ceiling =>
                CreateCovering(model, IfcCoveringTypeEnum.CEILING, shared),
            ArchitecturalPanelRole.Roofing =>
                CreateCovering(model, IfcCoveringTypeEnum.ROOFING, shared),
            ArchitecturalPanelRole.Roof => CreateRoof(model, RoofType(panel), shared),
            _ => throw new InvalidOperationException("Unsupported architectural panel role."),
        };
        // Only the first panel of a TypeId names the type, from TypeName or else the mesh object's
        // name. Later panels never rename it.
        if (typing is null)
        {
            type.Name = panel.TypeName ?? source.Name;
            types.Add(panel.TypeId, typing = model.Instances.New<IfcRelDefinesByType>(relation => relation.RelatingType = type));
        }
        typing.RelatedObjects.Add(product);

        // The placement is relative to the storey, so the storey elevation is removed from Z, with
        // a missing elevation read as 0. For example, an origin Z of 3.5 on a storey at 3.0 is
        // written as 0.5. Verify adds the level elevation back.
        var global = panel.ReferenceFrame.OriginMetres;
        var relative = panel.ReferenceFrame with
        {
            OriginMetres = global with
            {
                Z = global.Z - (storey.Elevation ?? 0),
            },
        };
        product.ObjectPlacement = model.Instances.New<IfcLocalPlacement>(p =>
        {
            p.PlacementRelTo = storey.ObjectPlacement;
            p.RelativePlacement = EditableIfcWriter.Placement(model, relative);
        });
        // The body has no items at this point. It is handed to the layer writer together with the
        // solid factory below.
        var body = model.Instances.New<IfcShapeRepresentation>(r =>
        {
            r.ContextOfItems = context;
            r.RepresentationIdentifier = "Body";
            r.RepresentationType = "SweptSolid";
        });
        product.Representation = model.Instances.New<IfcProductDefinitionShape>(s =>
            s.Representations.Add(body));
        // The profile is built once and shared by every layer solid, so all layers have the same
        // outline and holes.
        var profile = Profile(model, panel);
        // The layer writer receives the AXIS3 direction, the starting boundary, the total
        // thickness, the role's quantity set name and a callback that makes one extrusion per
        // layer.
        ArchitecturalLayerIfcWriter.Write(
            model, product, type, body, panel.TypeId, panel.Layers, appearance,
            IfcLayerSetDirectionEnum.AXIS3, normalDown ? 0 : -panel.ThicknessMetres,
            panel.ThicknessMetres, quantitySetName,
            (layer, boundary) => model.Instances.New<IfcExtrudedAreaSolid>(solid =>
            {
                solid.SweptArea = profile;
                // Each solid sits in an axis-aligned frame at Z equal to its boundary and extrudes
                // along +Z by the layer thickness. Layers therefore differ only in their local Z
                // offset.
                solid.Position = EditableIfcWriter.Placement(model, new SourceFrame(
                    new Vertex3(0, 0, boundary), new Vertex3(1, 0, 0), new Vertex3(0, 1, 0), new Vertex3(0, 0, 1)));
                solid.ExtrudedDirection = model.Instances.New<IfcDirection>(d => d.SetXYZ(0, 0, 1));
                solid.Depth = layer.ThicknessMetres;
            }),
            shared is null ? null : (IfcMaterialLayerSet)shared.HasAssociations.OfType<IfcRelAssociatesMaterial>().Single().RelatingMaterial,
            panel.LayerFinishes);
        // The constraint property set is written only for floor slabs. Its offset is the
        // storey-relative Z computed above.
        if (panel.Role == ArchitecturalPanelRole.Floor
            && product is IfcSlab slab)
        {
            WriteReference(model, slab, storey, relative.OriginMetres.Z);
        }

        return product;
    }

    private static (IfcBuildingElement Product, IfcTypeProduct Type, string Quantities) CreateSlab(
        IfcStore model,
        IfcSlabTypeEnum type, IfcTypeProduct? shared) =>
        (model.Instances.New<IfcSlab>(slab => slab.PredefinedType = type),
            shared ?? model.Instances.New<IfcSlabType>(slab => slab.PredefinedType = type),
            "Qto_SlabBaseQuantities");

    private static (IfcBuildingElement Product, IfcTypeProduct Type, string Quantities) CreateCovering(
        IfcStore model,
        IfcCoveringTypeEnum type, IfcTypeProduct? shared) =>
        (model.Instances.New<IfcCovering>(cover => cover.PredefinedType = type),
            shared ?? model.Instances.New<IfcCoveringType>(cover => cover.PredefinedType = type),
            "Qto_CoveringBaseQuantities");

    private static (IfcBuildingElement Product, IfcTypeProduct Type, string Quantities) CreateRoof(
        IfcStore model, IfcRoofTypeEnum type, IfcTypeProduct? shared) =>
        (model.Instances.New<IfcRoof>(roof => roof.PredefinedType = type),
            shared ?? model.Instances.New<IfcRoofType>(roof => roof.PredefinedType = type),
            "Qto_RoofBaseQuantities");

    /// <summary>
    /// The roof is flat only when the local Z axis points straight up within 1e-8. Any tilt, such
    /// as ZAxis.Z of 0.98, gives SHED_ROOF. Verify applies the same rule.
    /// </summary>
    private static IfcRoofTypeEnum RoofType(ArchitecturalPanelConstruction panel) =>
        Math.Abs(panel.ReferenceFrame.ZAxis.Z - 1) <= 1e-8
            ? IfcRoofTypeEnum.FLAT_ROOF
            : IfcRoofTypeEnum.SHED_ROOF;

    private static IfcArbitraryClosedProfileDef Profile(IfcStore model, ArchitecturalPanelConstruction source)
    {
        // The voids subtype is used only when holes exist. The outer curve is set after either
        // branch.
        var profile = source.Holes.Count == 0
            ? model.Instances.New<IfcArbitraryClosedProfileDef>()
            : model.Instances.New<IfcArbitraryProfileDefWithVoids>(p =>
            {
                foreach (var loop in source.Holes)
                {
                    p.InnerCurves.Add(Curve(model, loop));
                }
            });
        profile.ProfileType = IfcProfileTypeEnum.AREA;
        profile.OuterCurve = Curve(model, source.Outer);
        return profile;
    }

    private static IfcPolyline Curve(IfcStore model, IReadOnlyList<PlanarPoint> points)
    {
        return model.Instances.New<IfcPolyline>(polyline =>
        {
            foreach (var point in points)
            {
                polyline.Points.Add(model.Instances.New<IfcCartesianPoint>(p => p.SetXY(point.X, point.Y)));
            }

            // The polyline is closed by adding the first point entity again rather than a new
            // point with equal coordinates. A 4-point outline therefore has 5 entries, which is
            // the form MatchesCurve checks by entity label.
            polyline.Points.Add(polyline.Points[0]);
        });
    }

    private static void WriteReference(IfcStore model, IfcSlab product, IfcBuildingStorey storey, double offset)
    {
        var properties = model.Instances.New<IfcPropertySet>(p => p.Name = "BrasaVan_SlabConstraints");
        EditableIfcWriter.AddProperty(model, properties, "schemaVersion", new IfcInteger(1));
        EditableIfcWriter.AddProperty(model, properties, "unit", new IfcLabel("m"));
        // The base level is given as "storey:" followed by the storey GlobalId, and all three
        // reference coordinates are written as 0.
        EditableIfcWriter.AddProperty(model, properties, "baseLevelId", new IfcIdentifier($"storey:{storey.GlobalId}"));
        EditableIfcWriter.AddProperty(model, properties, "baseOffsetM", new IfcLengthMeasure(offset));
        EditableIfcWriter.AddProperty(model, properties, "referenceSource", new IfcLabel("editor"));
        foreach (var name in new[] { "referenceX", "referenceY", "referenceZ" })
        {
            EditableIfcWriter.AddProperty(model, properties, name, new IfcLengthMeasure(0));
        }

        model.Instances.New<IfcRelDefinesByProperties>(r =>
        {
            r.RelatingPropertyDefinition = properties;
            r.RelatedObjects.Add(product);
        });
    }

    internal static void Verify(IIfcBuildingElement product, ArchitecturalPanelConstruction source)
    {
        // Single throws unless the element has exactly one typing relation.
        var type = product.IsTypedBy.Single().RelatingType;
        var normalDown = source.Role == ArchitecturalPanelRole.Ceiling;
        // A roof matches only if its predefined type equals the one recomputed from the source
        // frame and its type carries the same value.
        var categoryMatches = (source.Role, product, type) switch
        {
            (ArchitecturalPanelRole.Floor,
                IIfcSlab { PredefinedType: IfcSlabTypeEnum.FLOOR },
                IIfcSlabType { PredefinedType: IfcSlabTypeEnum.FLOOR }) => true,
            (ArchitecturalPanelRole.Ceiling,
                IIfcCovering { PredefinedType: IfcCoveringTypeEnum.CEILING },
                IIfcCoveringType { PredefinedType: IfcCoveringTypeEnum.CEILING }) => true,
            (ArchitecturalPanelRole.RoofSlab,
                IIfcSlab { PredefinedType: IfcSlabTypeEnum.ROOF },
                IIfcSlabType { PredefinedType: IfcSlabTypeEnum.ROOF }) => true,
            (ArchitecturalPanelRole.Roofing,
                IIfcCovering { PredefinedType: IfcCoveringTypeEnum.ROOFING },
                IIfcCoveringType { PredefinedType: IfcCoveringTypeEnum.ROOFING }) => true,
            (ArchitecturalPanelRole.Roof, IIfcRoof roof, IIfcRoofType roofType)
                => roof.PredefinedType == RoofType(source) &&
                   roofType.PredefinedType == roof.PredefinedType,
            _ => false,
        };
        IIfcBuildingElement containmentProduct = product;
        // Roofing, a roof slab or a roof may be aggregated into a roof. In that case the spatial containment is
        // on the aggregating roof, not on the product.
        if (source.Role is ArchitecturalPanelRole.Roofing or ArchitecturalPanelRole.Roof or ArchitecturalPanelRole.RoofSlab)
        {
            // SingleOrDefault throws if the element decomposes into more than one aggregate.
            var aggregate = product.Decomposes.SingleOrDefault();
            if (aggregate?.RelatingObject is IIfcRoof aggregatedRoof)
            {
                containmentProduct = aggregatedRoof;
            }
        }
        // Containment is looked up only after the category matches. Single throws unless there is
        // exactly one containment relation.
        var storey = categoryMatches
            ? containmentProduct.ContainedInStructure.Single().RelatingStructure as IIfcBuildingStorey
            : null;
        // The storey GlobalId is compared with the base64 form of the source StoreyId. Name and
        // elevation must also match, with elevation allowed a tolerance of 1e-9.
        if (!categoryMatches || storey is null ||
            storey.GlobalId != IfcGloballyUniqueId.ConvertToBase64(source.StoreyId) ||
            storey.Name.ToString() != source.Level.Name ||
            Math.Abs((storey.Elevation ?? 0) - source.Level.ElevationMetres) > 1e-9)
        {
            throw new InvalidOperationException("Reopened panel category, type or containment differs from the source.");
        }

        // The direct casts throw InvalidCastException if the placement is not a local placement
        // with a 3D axis placement.
        var local = (IIfcAxis2Placement3D)((IIfcLocalPlacement)product.ObjectPlacement).RelativePlacement;
        var location = local.Location.Coordinates;
        var origin = source.ReferenceFrame.OriginMetres;
        // Adding the level elevation to the stored Z reverses Write's subtraction. Write used the
        // storey elevation, which the check above has already tied to the level elevation.
        if (!Near(location[0], origin.X) || !Near(location[1], origin.Y) ||
            !Near(location[2] + source.Level.ElevationMetres, origin.Z) ||
            !MatchesDirection(local.Axis, source.ReferenceFrame.ZAxis) ||
            !MatchesDirection(local.RefDirection, source.ReferenceFrame.XAxis))
        {
            throw new InvalidOperationException("Reopened panel reference differs from the source.");
        }

        // The starting boundary mirrors Write, and each loop pass then advances it by that layer's
        // thickness.
        var boundary = normalDown ? 0 : -source.ThicknessMetres;
        var solids = ArchitecturalLayerIfcWriter.Verify(
            product, source.TypeId, source.Layers, IfcLayerSetDirectionEnum.AXIS3, boundary);
        foreach (var layer in source.Layers)
        {
            // The solid for a layer is found by its Z position. For a non-ceiling panel 0.3 thick
            // with layers 0.1 and 0.2, solids are expected at -0.3 and -0.2. Two solids at the
            // same Z throw, and none at that Z gives null, which counts as a mismatch.
            var solid = solids.SingleOrDefault(s => Near(
                s.Position.Location.Coordinates[2], boundary));
            if (solid?.SweptArea is not IIfcArbitraryClosedProfileDef profile ||
                !Near(solid.Depth, layer.ThicknessMetres) ||
                !MatchesCurve(profile.OuterCurve, source.Outer))
            {
                throw new InvalidOperationException("Reopened panel outline or normal thickness differs from the source.");
            }

            // The hole counts must be equal, and each source hole must match exactly one inner
            // curve. The order of the holes is ignored.
            var holes = (profile as IIfcArbitraryProfileDefWithVoids)?.InnerCurves.ToArray() ?? Array.Empty<IIfcCurve>();
            if (holes.Length != source.Holes.Count ||
                source.Holes.Any(loop => holes.Count(hole => MatchesCurve(hole, loop)) != 1))
            {
                throw new InvalidOperationException("Reopened panel holes differ from the source.");
            }

            boundary += layer.ThicknessMetres;
        }
    }

    /// <summary>
    /// Ratios are compared component by component without normalising. A direction scaled to
    /// another length fails, and so does one with other than three ratios.
    /// </summary>
    private static bool MatchesDirection(IIfcDirection direction, Vertex3 vector)
    {
        var ratios = direction.DirectionRatios;
        return ratios.Count == 3 && Near(ratios[0], vector.X) && Near(ratios[1], vector.Y) && Near(ratios[2], vector.Z);
    }

    /// <summary>
    /// The polyline needs n+1 points closed by the same point entity. Its first n points are
    /// compared in order, so an outline starting at a different vertex fails.
    /// </summary>
    private static bool MatchesCurve(IIfcCurve curve, IReadOnlyList<PlanarPoint> expected)
    {
        return curve is IIfcPolyline polyline &&
               polyline.Points.Count == expected.Count + 1 &&
               polyline.Points[0].EntityLabel == polyline.Points[expected.Count].EntityLabel &&
               polyline.Points.Take(expected.Count).Zip(expected, (actual, point) =>
                   actual.Coordinates.Count == 2 && Near(actual.Coordinates[0], point.X) &&
                   Near(actual.Coordinates[1], point.Y)).All(match => match);
    }

    /// <summary>
    /// This is an absolute tolerance of 1e-9 in model units, used for both coordinates and depths.
    /// </summary>
    private static bool Near(double first, double second) => Math.Abs(first - second) <= 1e-9;
}
