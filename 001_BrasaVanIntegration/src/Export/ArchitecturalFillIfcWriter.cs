/*
 * Writes the IFC4 entities for a fill element inside a host's opening into an xbim store: a
 * storey-relative placement, the fills relation, a material constituent set and tessellated body
 * geometry. AssignMaterials and WriteBody both group parts by Role, giving one constituent and one
 * shape aspect per distinct role. Verify checks a reopened element against the same grouping: one
 * face set per part and one aspect per role. Colours can be stored as linear RGB through
 * SrgbToLinear, either on geometry items or as a style representation on each material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.Export;

// All IFC4 entities for architectural fills.
internal static class ArchitecturalFillIfcWriter
{
    /// <summary>
    /// Prefix of the constituent set Description, followed by the owner's entity label; written
    /// only when a material context is passed.
    /// </summary>
    private const string TypeAppearanceKey = "BrasaVan_ArchitecturalTypeMaterial_v1";

    internal static IfcLocalPlacement Place(IfcStore model, SourceFrame placement, IfcBuildingStorey storey)
    {
        return model.Instances.New<IfcLocalPlacement>(p =>
        {
            p.PlacementRelTo = storey.ObjectPlacement;
            // The record `with` moves the origin down by the storey elevation, with a null
            // Elevation taken as 0, so an origin at Z 3.5 on a storey whose Elevation is 3.0 is
            // placed at relative Z 0.5.
            p.RelativePlacement=EditableIfcWriter.Placement(model,placement with{OriginMetres=placement.OriginMetres with{Z=placement.OriginMetres.Z-(double)(storey.Elevation??0d)}});
        });
    }

    internal static void Fill(IfcStore model,IfcBuildingElement host,IfcBuildingElement product,Guid openingId)
    {
        // Converts the Guid to the IFC base64 GlobalId form so it can be compared with the
        // openings' GlobalId strings.
        string id=IfcGloballyUniqueId.ConvertToBase64(openingId);
        // Single throws when the host has no opening with this id, or more than one.
        var opening=host.HasOpenings.Select(r=>r.RelatedOpeningElement).OfType<IfcOpeningElement>().Single(item=>item.GlobalId==id);
        model.Instances.New<IfcRelFillsElement>(fills=>{fills.RelatingOpeningElement=opening;fills.RelatedBuildingElement=product;});
    }

    internal static void AssignMaterials(
        IfcStore model,
        Xbim.Ifc4.Kernel.IfcObjectDefinition owner,
        IReadOnlyList<ArchitecturalFillPart> parts,
        IfcGeometricRepresentationContext? materialContext = null)
    {
        // Each distinct role becomes one constituent with its own newly created IfcMaterial, so
        // roles never share a material instance even when the names match.
        var set=model.Instances.New<IfcMaterialConstituentSet>();
        if(materialContext!=null)set.Description=$"{TypeAppearanceKey}:{owner.EntityLabel}";
        foreach(var role in parts.GroupBy(p=>p.Role))
        {
            // Only the first part of each role supplies the material name, class and style; later
            // parts' appearances are ignored here.
            SourceAppearance appearance=role.First().Appearance;
            IfcMaterial? assigned=null;
            set.MaterialConstituents.Add(model.Instances.New<IfcMaterialConstituent>(c=>
            {
                c.Name=role.Key;
                // The material name falls back to the role key when the appearance gives a blank
                // name; Category is set only for a non-blank class.
                c.Material=assigned=model.Instances.New<IfcMaterial>(m=>{m.Name=string.IsNullOrWhiteSpace(appearance.MaterialName)?role.Key:appearance.MaterialName;if(!string.IsNullOrWhiteSpace(appearance.MaterialClass))m.Category=appearance.MaterialClass;});
            }));
            // `assigned` is filled inside the initializer lambda above, and the style is written
            // only when a context was supplied.
            if(materialContext!=null&&assigned!=null)WriteTypeAppearance(model,assigned,appearance,materialContext);
        }
        model.Instances.New<IfcRelAssociatesMaterial>(r=>{ r.RelatingMaterial=set; r.RelatedObjects.Add(owner); });
    }

    private static void WriteTypeAppearance(
        IfcStore model,
        IfcMaterial material,
        SourceAppearance appearance,
        IfcGeometricRepresentationContext context)
    {
        IfcSurfaceStyle surface=LinearSurfaceStyle(model,appearance);
        IfcStyledItem item=model.Instances.New<IfcStyledItem>(style=>style.Styles.Add(surface));
        // Links the surface style to the material through a "Style" representation in the given
        // context.
        IfcStyledRepresentation representation=model.Instances.New<IfcStyledRepresentation>(style=>
        {
            style.ContextOfItems=context;
            style.RepresentationIdentifier="Style";
            style.Items.Add(item);
        });
        model.Instances.New<IfcMaterialDefinitionRepresentation>(definition=>
        {
            definition.RepresentedMaterial=material;
            definition.Representations.Add(representation);
        });
    }

    internal static IfcSurfaceStyle LinearSurfaceStyle(IfcStore model,SourceAppearance appearance)
    {
        // Converts the appearance's 0–255 sRGB bytes to linear 0–1 channel values.
        var color=model.Instances.New<IfcColourRgb>(c=>{c.Red=SrgbToLinear(appearance.Red);c.Green=SrgbToLinear(appearance.Green);c.Blue=SrgbToLinear(appearance.Blue);});
        var rendering=model.Instances.New<IfcSurfaceStyleRendering>(style=>
        {
            style.SurfaceColour=color;
            style.Transparency=appearance.Transparency;
            style.ReflectanceMethod=IfcReflectanceMethodEnum.NOTDEFINED;
        });
        return model.Instances.New<IfcSurfaceStyle>(style=>{style.Side=IfcSurfaceSide.BOTH;style.Styles.Add(rendering);});
    }

    internal static void WriteBody(
        IfcStore model,IfcBuildingElement product,IfcGeometricRepresentationContext context,
        IReadOnlyList<ArchitecturalFillPart> parts,bool linearColors=false)
    {
        // `body` collects every part, and each role gets its own representation holding the same
        // item instances, which its shape aspect then references.
        var body=Representation(model,context);
        var shape=model.Instances.New<IfcProductDefinitionShape>(s=>s.Representations.Add(body));
        product.Representation=shape;
        foreach(var role in parts.GroupBy(p=>p.Role))
        {
            var roleBody=Representation(model,context);
            foreach(var part in role)
            {
                var item=WritePart(model,part);
                body.Items.Add(item);roleBody.Items.Add(item);
                // With linearColors the style is built from converted channels; otherwise styling
                // is left to EditableIfcWriter.StyleItem.
                if(linearColors)
                {
                    var surface=LinearSurfaceStyle(model,part.Appearance);
                    model.Instances.New<IfcStyledItem>(style=>{style.Item=item;style.Styles.Add(surface);});
                }
                else EditableIfcWriter.StyleItem(model,item,part.Appearance);
            }
            model.Instances.New<IfcShapeAspect>(aspect=>
            {
                aspect.Name=role.Key;aspect.ProductDefinitional=true;
                aspect.PartOfProductDefinitionShape=shape;aspect.ShapeRepresentations.Add(roleBody);
            });
        }
    }
    private static IfcTriangulatedFaceSet WritePart(IfcStore model,ArchitecturalFillPart part)
    {
        var points=model.Instances.New<IfcCartesianPointList3D>();
        // Appends one X, Y, Z row to the coordinate list for each point, in point order.
        foreach(var p in part.Points)points.CoordList.GetAt(points.CoordList.Count).AddRange(new IfcLengthMeasure[]{p.X,p.Y,p.Z});
        var item=model.Instances.New<IfcTriangulatedFaceSet>(s=>{s.Coordinates=points;s.Closed=true;});
        // Face indices are zero-based in the part but one-based in IFC, so face (0, 1, 2) is
        // written as (1, 2, 3).
        foreach(var f in part.Faces)item.CoordIndex.GetAt(item.CoordIndex.Count).AddRange(new IfcPositiveInteger[]{f.A+1L,f.B+1L,f.C+1L});
        return item;
    }
    private static IfcShapeRepresentation Representation(IfcStore model,IfcGeometricRepresentationContext context)
    {return model.Instances.New<IfcShapeRepresentation>(r=>{r.ContextOfItems=context;r.RepresentationIdentifier="Body";r.RepresentationType="Tessellation";});}

    internal static void Verify(
        Xbim.Ifc4.Interfaces.IIfcBuildingElement element,
        Guid hostId,
        Guid openingId,
        SourceLevel level,
        IReadOnlyList<ArchitecturalFillPart> parts)
    {
        // Single throws unless the element fills exactly one void.
        var opening=element.FillsVoids.Single().RelatingOpeningElement;
        if(opening is null||opening.GlobalId!=IfcGloballyUniqueId.ConvertToBase64(openingId)||
            opening.VoidsElements.RelatingBuildingElement.GlobalId!=IfcGloballyUniqueId.ConvertToBase64(hostId)
            ||element.ContainedInStructure.Single().RelatingStructure is not Xbim.Ifc4.Interfaces.IIfcBuildingStorey storey
            ||storey.Name!=level.Name)
            throw new InvalidOperationException("Reopened fill lost its host, aperture or storey.");
        var roles=parts.GroupBy(p=>p.Role).ToArray();
        // Requires exactly one body representation whose face-set count equals the part count, and
        // as many shape aspects as distinct roles.
        if(element.Representation is not IIfcProductDefinitionShape
            ||((IIfcProductDefinitionShape)element.Representation).Representations.Single().Items.OfType<IIfcTriangulatedFaceSet>().Count()!=parts.Count
            ||((IIfcProductDefinitionShape)element.Representation).HasShapeAspects!.Count()!=roles.Length)
            throw new InvalidOperationException("Reopened fill lost its owned components or material roles.");
        foreach(var role in roles)
        {
            var aspect=((IIfcProductDefinitionShape)element.Representation).HasShapeAspects!.SingleOrDefault(a=>a.Name==role.Key);
            // A missing aspect yields null here, which never equals the count, so it also throws.
            if(aspect?.ShapeRepresentations.Single().Items.Count!=role.Count())
                throw new InvalidOperationException("Reopened fill role owns a different set of solids.");
        }
    }
    /// <summary>
    /// sRGB transfer curve: small values use the linear segment, others the 2.4 power; for example
    /// 128 gives s ≈ 0.502 and about 0.216 linear, and 255 gives 1.0.
    /// </summary>
    internal static double SrgbToLinear(byte channel){double s=channel/255d;return s<=0.04045?s/12.92:Math.Pow((s+0.055)/1.055,2.4);}
}
