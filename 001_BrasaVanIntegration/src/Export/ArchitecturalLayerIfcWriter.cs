/*
 * Builds the IFC material-layer structure for a layered building element and checks it again after
 * the model is reopened. Write adds one extruded solid per layer to the shared Body
 * representation. For each layer it also adds a style, a named shape aspect and a width quantity,
 * then links a layer-set usage to the product. Verify reads the type, usage, layer set and Body
 * items back from the product. It throws when any of them disagrees with the authored layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension; using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;
using Xbim.Ifc4.QuantityResource;
using Xbim.Common;

namespace BrasaVan.Integration.Export;

internal static class ArchitecturalLayerIfcWriter
{
    /// <summary>
    /// The product, type and body must already exist, and product.Representation must be an
    /// IfcProductDefinitionShape, because each layer's shape aspect casts to it. createLayer
    /// receives a layer and its running offset and returns that layer's solid.
    /// </summary>
    internal static void Write(IfcStore model, IfcBuildingElement product, IfcTypeProduct type, IfcShapeRepresentation body, Guid typeId, IReadOnlyList<ArchitecturalLayer> layers, SourceAppearance appearance, IfcLayerSetDirectionEnum axis, double start, double depth, string quantitySetName, Func<ArchitecturalLayer, double, IfcExtrudedAreaSolid> createLayer, IfcMaterialLayerSet? existingSet = null, IReadOnlyList<ArchitecturalLayerFinish>? layerFinishes = null)
    {
        type.GlobalId = IfcGloballyUniqueId.ConvertToBase64(typeId);
        // When existingSet is supplied, its layers are taken as already matching, so no materials
        // or layers are created and the type is not re-associated. Only the usage and quantities
        // are new.
        var layerSet = existingSet ?? model.Instances.New<IfcMaterialLayerSet>();
        var quantities = model.Instances.New<IfcElementQuantity>(q => q.Name = quantitySetName);
        quantities.Quantities.Add(Width(model, depth));
        // Layers stack from start. For example, with start 0 and thicknesses 0.1 and 0.2, the
        // solids are placed at offsets 0 and 0.1, and offset ends at 0.3.
        double offset = start;
        for (var index = 0; index < layers.Count; index++)
        {
            var source = layers[index];
            // Role names are one-based and shared by the material layer, shape aspect and layer
            // quantity, so the three line up by name.
            var role = FormattableString.Invariant($"Layer {index + 1}");
            if (existingSet is null)
            {
                var material = model.Instances.New<IfcMaterial>(m => m.Name = source.MaterialName);
                layerSet.MaterialLayers.Add(model.Instances.New<IfcMaterialLayer>(l => { l.Name = role; l.Material = material; l.LayerThickness = source.ThicknessMetres; }));
            }
            var solid = createLayer(source, offset);
            body.Items.Add(solid);
            // When layerFinishes is given, it needs an entry at every layer index. A null entry
            // falls back to the element-wide appearance.
            var finish = layerFinishes?[index];
            if (finish != null)
            {
                // The finish overrides only colour and transparency. Every other appearance
                // setting is copied from the element.
                var surface = ArchitecturalFillIfcWriter.LinearSurfaceStyle(model, appearance with { Red = finish.Red, Green = finish.Green, Blue = finish.Blue, Transparency = finish.Transparency });
                model.Instances.New<IfcStyledItem>(style => { style.Item = solid; style.Styles.Add(surface); });
            }
            else EditableIfcWriter.StyleItem(model, solid, appearance);
            // The same solid sits in both the combined body and this per-layer representation.
            var representation = model.Instances.New<IfcShapeRepresentation>(r => { r.ContextOfItems = body.ContextOfItems; r.RepresentationIdentifier = "Body"; r.RepresentationType = "SweptSolid"; r.Items.Add(solid); });
            model.Instances.New<IfcShapeAspect>(aspect => { aspect.Name = role; aspect.ProductDefinitional = true; aspect.PartOfProductDefinitionShape = (IfcProductDefinitionShape)product.Representation; aspect.ShapeRepresentations.Add(representation); });
            quantities.Quantities.Add(model.Instances.New<IfcPhysicalComplexQuantity>(q => { q.Name = role; q.Discrimination = "Layer"; q.HasQuantities.Add(Width(model, source.ThicknessMetres)); }));
            offset += source.ThicknessMetres;
        }
        model.Instances.New<IfcRelDefinesByProperties>(r => { r.RelatingPropertyDefinition = quantities; r.RelatedObjects.Add(product); });
        var usage = model.Instances.New<IfcMaterialLayerSetUsage>(u =>
        {
            u.ForLayerSet = layerSet; u.LayerSetDirection = axis;
            u.DirectionSense = IfcDirectionSenseEnum.POSITIVE;
            // The usage offset equals start, matching the first solid's offset, so layer geometry
            // and material data agree.
            u.OffsetFromReferenceLine = start;
        });
        if (existingSet is null) model.Instances.New<IfcRelAssociatesMaterial>(r => { r.RelatingMaterial = layerSet; r.RelatedObjects.Add(type); });
        model.Instances.New<IfcRelAssociatesMaterial>(r => { r.RelatingMaterial = usage; r.RelatedObjects.Add(product); });
    }
    private static IfcQuantityLength Width(IfcStore model, double thickness) => model.Instances.New<IfcQuantityLength>(q => { q.Name = "Width"; q.LengthValue = thickness; });

    /// <summary>
    /// Returns the Body solids in order after confirming the stored construction still matches the
    /// expected layers.
    /// </summary>
    internal static IIfcExtrudedAreaSolid[] Verify(IIfcBuildingElement product, Guid typeId, IReadOnlyList<ArchitecturalLayer> expected, IfcLayerSetDirectionEnum axis, double start)
    {
        var type = product.IsTypedBy.Single().RelatingType;
        var usage = product.HasAssociations.OfType<IIfcRelAssociatesMaterial>().Select(r => r.RelatingMaterial).OfType<IIfcMaterialLayerSetUsage>().Single();
        var set = usage.ForLayerSet;
        var layers = set.MaterialLayers;
        // The type's material must be the same entity as the usage's layer set. Lengths are
        // compared with a tolerance of 1e-9. Layers are matched pairwise by position on name and
        // thickness.
        if (type.GlobalId != IfcGloballyUniqueId.ConvertToBase64(typeId) || ((IPersistEntity)type.HasAssociations.OfType<IIfcRelAssociatesMaterial>().Single().RelatingMaterial).EntityLabel != set.EntityLabel || usage.LayerSetDirection != axis || usage.DirectionSense != IfcDirectionSenseEnum.POSITIVE || Math.Abs((double)usage.OffsetFromReferenceLine - start) > 0.000000001 || layers.Count != expected.Count || !layers.Zip(expected, (actual, authored) => actual.Material.Name.ToString() == authored.MaterialName && Math.Abs((double)actual.LayerThickness - authored.ThicknessMetres) <= 0.000000001).All(equal => equal)) throw new InvalidOperationException("Reopened architectural construction differs from the source.");
        var representation = product.Representation.Representations.Single(r => r.RepresentationIdentifier == (IfcLabel)"Body");
        var items = representation.Items.OfType<IIfcExtrudedAreaSolid>().ToArray();
        // Body must hold only extruded solids, exactly one per layer.
        if (items.Length != layers.Count || items.Length != representation.Items.Count) throw new InvalidOperationException("Reopened body does not represent every construction layer.");
        return items;
    }
}
