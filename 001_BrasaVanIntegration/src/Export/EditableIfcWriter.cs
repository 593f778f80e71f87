/*
 * Validates a mesh's editable source descriptor, writes analytic walls, columns, beams and slabs
 * into an IFC4 model as typed, storey-placed extruded solids with appearance and material, records
 * the descriptor in a property set, and checks a reopened element against the capture. Validate is
 * the gate before writing: WriteAnalytic dereferences Member and Profile with null-forgiving
 * operators and relies on the frame, profile and appearance rules checked there. WriteDescriptor
 * and VerifyDescriptor share one property-set name and the same default JSON serialization, so a
 * reopened file can be compared by exact string and SHA-256 digest. Architectural walls, panels,
 * ramps and openings are handed to their own writer and verifier classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;

namespace BrasaVan.Integration.Export;

/// <summary>
/// Holds no state of its own; all entities go into the IfcStore passed in, and WriteAnalytic also
/// updates the wallTypes dictionary the caller keeps across calls.
/// </summary>
internal static class EditableIfcWriter
{
    /// <summary>
    /// Throws InvalidOperationException at the first broken rule. When there is no editable source
    /// it returns after checking only the triangle appearances.
    /// </summary>
    internal static void Validate(MeshObject mesh) 
    {
        // Appearances are either absent or one per triangle. For 12 triangles, 0 or 12 appearances
        // pass and 11 fails.
        if (mesh.TriangleAppearances.Count != 0 && mesh.TriangleAppearances.Count != mesh.Triangles.Count) throw new InvalidOperationException("Triangle appearance count does not match geometry.");
        foreach (var appearance in mesh.TriangleAppearances) ValidateAppearance(appearance);
        var source = mesh.EditableSource; if (source is null) return;
        if (source.Frame is null || source.Appearance is null) throw new InvalidOperationException("Incomplete source descriptor.");
        ValidateFrame(source.Frame);
        // Sizes must be finite and non-negative, and the tolerance finite and positive. At least
        // two of the three sizes must exceed the tolerance. With tolerance 0.001, sizes (2, 3, 0)
        // pass, while (2, 0.0005, 0.0005) fail because only one size is larger.
        if (!Enum.IsDefined(typeof(SourceGeometryKind), source.Kind) || !Finite(source.SizesMetres) || source.SizesMetres.X < 0 || source.SizesMetres.Y < 0 || source.SizesMetres.Z < 0 || !NumericCompatibility.IsFinite(source.ToleranceMetres) || source.ToleranceMetres <= 0 || new[] {source.SizesMetres.X, source.SizesMetres.Y, source.SizesMetres.Z}.Count(n => n > source.ToleranceMetres) < 2) throw new InvalidOperationException("Invalid source extents or tolerance.");
        ValidateAppearance(source.Appearance);
        ArchitecturalPanelConstruction? panel = source.PanelConstruction;
        if (panel is not null)
        {
            // Counts how many of the four panel constructions are present; a panel needs exactly
            // one.
            var constructions = (source.FloorConstruction is null ? 0 : 1) + (source.CeilingConstruction is null ? 0 : 1) + (source.RoofConstruction is null ? 0 : 1) + (source.RampConstruction is null ? 0 : 1);
            // The role must point at the construction that is present. The three roof roles share
            // RoofConstruction, the three ramp roles share RampConstruction, and any other role
            // fails.
            var roleMatches = panel.Role switch {
                ArchitecturalPanelRole.Floor => source.FloorConstruction is not null,
                ArchitecturalPanelRole.Ceiling => source.CeilingConstruction is not null,
                ArchitecturalPanelRole.Roof or ArchitecturalPanelRole.RoofSlab or ArchitecturalPanelRole.Roofing => source.RoofConstruction is not null,
                ArchitecturalPanelRole.Ramp or ArchitecturalPanelRole.RampFlight or ArchitecturalPanelRole.RampLanding => source.RampConstruction is not null,
                _ => false};
            // A panel excludes a member and a wall construction, and needs a closed mesh with at
            // most one distinct triangle appearance. It must also match the mesh's SourceId and
            // have a thickness equal to SizesMetres.Z within tolerance; for example thickness 0.2
            // against Z 0.2004 with tolerance 0.001 passes.
            if (source.Member is not null || source.WallConstruction is not null || !mesh.IsClosed || constructions != 1 || !roleMatches || (roleMatches && mesh.TriangleAppearances.Distinct().Skip(1).Any())
                || !panel.Matches(mesh.SourceId, source.ToleranceMetres) || Math.Abs(panel.ThicknessMetres - source.SizesMetres.Z) > source.ToleranceMetres) throw new InvalidOperationException("Architectural panel construction, outline or ownership is invalid.");
            ValidateFrame(panel.ReferenceFrame);
            // Ramp panels must additionally pass ArchitecturalRampGeometry.Qualified at the same
            // tolerance.
            if (source.RampConstruction is not null && !ArchitecturalRampGeometry.Qualified(panel, source.ToleranceMetres)) throw new InvalidOperationException("A native ramp requires one rectangular walking plane with a fixed transverse axis.");
        }
        // A wall construction is checked against the SourceId and the member, whether or not a
        // member is present.
        if (source.WallConstruction is ArchitecturalWallConstruction construction && !construction.Matches(mesh.SourceId, source.Member, source.ToleranceMetres)) throw new InvalidOperationException("Architectural wall construction is invalid, copied or disagrees with the verified thickness.");
        // A source without a member ends validation here. Verify expects such an element to reopen
        // as a proxy that keeps all its triangles.
        var member = source.Member; if (member is null) return;
        // The member needs a valid placement frame and a profile with defined enums. Width, depth
        // and sweep must be finite and positive, while radius and girth must be finite and
        // non-negative.
        ValidateFrame(member.Placement); var profile = member.Profile ?? throw new InvalidOperationException("Missing source profile."); if (!Enum.IsDefined(typeof(MemberCategory), member.Category) || !Enum.IsDefined(typeof(ProfileFamily), profile.Family) || !Positive(profile.WidthMetres) || !Positive(profile.DepthMetres) || !Positive(member.SweepMetres) || !NumericCompatibility.IsFinite(profile.RadiusMetres) || profile.RadiusMetres < 0 || !NumericCompatibility.IsFinite(profile.GirthMetres) || profile.GirthMetres < 0) throw new InvalidOperationException("Invalid analytic member.");
        if (profile.Family is not ProfileFamily.Rectangle && (!Positive(profile.WebMetres) || !Positive(profile.FlangeMetres) || profile.WebMetres >= profile.WidthMetres || 2*profile.FlangeMetres >= profile.DepthMetres || profile.RadiusMetres > Math.Min((profile.DepthMetres-2*profile.FlangeMetres)/2, (profile.WidthMetres-profile.WebMetres)/(profile.Family is ProfileFamily.I?2:1)))) throw new InvalidOperationException("Invalid section thickness or fillet.");
        // A C section has one wall thickness, so web and flange must be equal; Profile writes
        // WebMetres as WallThickness. The girth must be at least that thickness and below half the
        // depth.
        if (profile.Family is ProfileFamily.C && (profile.WebMetres != profile.FlangeMetres || profile.GirthMetres < profile.WebMetres || profile.GirthMetres >= profile.DepthMetres/2)) throw new InvalidOperationException("Invalid C-section lip or wall thickness.");
        if (member.Category is MemberCategory.Wall or MemberCategory.Slab && profile.Family is not ProfileFamily.Rectangle) throw new InvalidOperationException("Walls and slabs require a rectangular source section.");
        // Because Validate already requires a unit-length Z axis, a Z component within 1e-8 of 1
        // means the sweep points straight up. Beams are exempt from this rule.
        if (member.Category is MemberCategory.Wall or MemberCategory.Column or MemberCategory.Slab && Math.Abs(member.Placement.ZAxis.Z - 1d) > 1e-8) throw new InvalidOperationException("Wall, slab and column sweeps must be upright.");
        // An explicit base level needs a non-blank name and a finite elevation; Verify later
        // compares both with the containing storey.
        if (member.BaseLevel is SourceLevel level && (string.IsNullOrWhiteSpace(level.Name) || !NumericCompatibility.IsFinite(level.ElevationMetres))) throw new InvalidOperationException("Invalid explicit level.");
        // Every analytic member must be closed and uniform in appearance, because WriteAnalytic
        // applies the single source appearance to the whole solid.
        if (!mesh.IsClosed || mesh.TriangleAppearances.Distinct().Skip(1).Any()) throw new InvalidOperationException("An analytic solid requires closed geometry and uniform appearance.");
    }

    /// <summary>
    /// Requires a source that passed Validate and has a Member. Builds the product, its type and
    /// type relation, a storey-relative placement and a Body representation. Storey containment and
    /// the descriptor property set are not written here.
    /// </summary>
    internal static IfcBuildingElement WriteAnalytic(IfcStore model, MeshObject mesh, IfcGeometricRepresentationContext context, IfcBuildingStorey storey, IDictionary<Guid, IfcRelDefinesByType> wallTypes)
    {
        var member = mesh.EditableSource!.Member!;
        // Categories outside these four throw.
        IfcBuildingElement product = member.Category switch
        {
            MemberCategory.Wall => model.Instances.New<IfcWall>(),
            MemberCategory.Column => model.Instances.New<IfcColumn>(),
            MemberCategory.Beam => model.Instances.New<IfcBeam>(),
            MemberCategory.Slab => model.Instances.New<IfcSlab>(),
            _ => throw new InvalidOperationException("Unsupported qualified category.")
        };
        var architectural = mesh.EditableSource!.WallConstruction;
        IfcRelDefinesByType? typeRelation = null;
        // Architectural wall types are shared by TypeId, so each TypeId is written once. Other
        // members get their own new type.
        if (architectural is not null) wallTypes.TryGetValue(architectural.TypeId, out typeRelation);
        // Passed on to the wall writer so it can tell a shared, already-written type from a fresh
        // one.
        var reusedType = typeRelation is not null;
        // A type found in wallTypes is reused. Otherwise a new type entity is created for the
        // category, with a fixed predefined type.
        var typeObject = typeRelation?.RelatingType as IfcTypeProduct ?? (IfcTypeProduct)(member.Category switch
        {
            MemberCategory.Wall => model.Instances.New<IfcWallType>(t => t.PredefinedType = IfcWallTypeEnum.STANDARD),
            MemberCategory.Column => model.Instances.New<IfcColumnType>(t => t.PredefinedType = IfcColumnTypeEnum.COLUMN),
            MemberCategory.Beam => model.Instances.New<IfcBeamType>(t => t.PredefinedType = IfcBeamTypeEnum.BEAM),
            MemberCategory.Slab => model.Instances.New<IfcSlabType>(t => t.PredefinedType = IfcSlabTypeEnum.FLOOR),
            _ => throw new InvalidOperationException("Unsupported qualified category.")});
        // Only a fresh type is named and wrapped in a new relation. Architectural types are
        // registered under their TypeId so later walls with the same TypeId join this relation.
        if (typeRelation is null)
        {
            typeObject.Name = architectural?.TypeName ?? mesh.Name;
            typeRelation = model.Instances.New<IfcRelDefinesByType>();
            typeRelation.RelatingType = typeObject;
            if (architectural is not null) wallTypes.Add(architectural.TypeId, typeRelation);
        }
        // Every product is added to the relation, so a shared relation ends up listing all walls
        // of that TypeId.
        typeRelation.RelatedObjects.Add(product);
        var absolute = member.Placement.OriginMetres;
        // The placement is relative to the storey, so the storey elevation is subtracted from the
        // absolute Z, with a null elevation counting as 0. Z 3.5 on a storey at 3.0 is stored as
        // 0.5, and Verify adds the base level elevation back.
        var relativeFrame = member.Placement with { OriginMetres = new(absolute.X, absolute.Y, absolute.Z - (storey.Elevation ?? 0)) };
        product.ObjectPlacement = model.Instances.New<IfcLocalPlacement>(p => { p.PlacementRelTo = storey.ObjectPlacement; p.RelativePlacement = Placement(model, relativeFrame); });
        // For architectural walls no sweep is built and the item stays null; it is never added,
        // because the wall writer fills the body itself.
        IfcRepresentationItem item = architectural is null ? Sweep(model,member.Profile!,member.SweepMetres,0) : null!;
        var body = model.Instances.New<IfcShapeRepresentation>();
        body.ContextOfItems = context; body.RepresentationIdentifier = "Body"; body.RepresentationType = "SweptSolid";
        product.Representation = model.Instances.New<IfcProductDefinitionShape>(s => s.Representations.Add(body));
        // A plain member gets its one sweep. Its style is bound to that item, and its material is
        // associated with the type object rather than the product.
        if (architectural is null) { body.Items.Add(item); WriteAppearance(model, typeObject, item, mesh.EditableSource.Appearance, context); }
        else
        {
            ArchitecturalWallIfcWriter.Write(model, product, typeObject, body, member, architectural, mesh.EditableSource.Appearance, reusedType);
            // A null Openings list is treated as empty. Each opening receives the host and the
            // profile depth.
            foreach (var opening in architectural.Openings ?? []) ArchitecturalHostOpeningIfcWriter.Write(model, product, context, opening, member.Profile!.DepthMetres);
        }
        return product;
    }

    /// <summary>
    /// Extrudes the profile along local +Z by height. normalOffset shifts the section's position
    /// along local Y; with 0 the section sits at the local origin.
    /// </summary>
    internal static IfcExtrudedAreaSolid Sweep(IfcStore model,SourceProfile profile,double height,double normalOffset)
    {
        var solid = model.Instances.New<IfcExtrudedAreaSolid>();
        solid.SweptArea = Profile(model,profile);
        // Uses identity axes, so only the Y offset moves the section.
        solid.Position = Placement(model,new(new(0,normalOffset,0),new(1,0,0),new(0,1,0),new(0,0,1)));
        solid.ExtrudedDirection = Direction(model,new(0,0,1));
        solid.Depth = height;
        return solid;
    }

    /// <summary>
    /// Stores the full descriptor JSON, its digest, the lane, the three sizes and the frame origin
    /// Z in one named property set, linked to the product. VerifyDescriptor finds this set by the
    /// same name and requires exactly one.
    /// </summary>
    internal static void WriteDescriptor(IfcStore model, IfcBuildingElement product, EditableSource source)
    {
        var set = model.Instances.New<IfcPropertySet>(); set.Name = "BrasaVan_RhinoEditable_v1";
        // Both this write and VerifyDescriptor use default serializer options. Changing the
        // options on one side only would make every reopened element fail.
        AddProperty(model,set,"SourceDescriptor",new IfcText(JsonSerializer.Serialize(source)));
        AddProperty(model,set,"SourceDefinitionSha256",new IfcIdentifier(DefinitionDigest(source)));
        AddProperty(model,set,"Lane",new IfcLabel(source.Lane));
        AddProperty(model,set,"SizeX",new IfcLengthMeasure(source.SizesMetres.X));
        AddProperty(model,set,"SizeY",new IfcLengthMeasure(source.SizesMetres.Y));
        AddProperty(model,set,"SizeZ",new IfcLengthMeasure(source.SizesMetres.Z));
        // This is the absolute frame origin Z, not the storey-relative value written into the
        // placement.
        AddProperty(model,set,"ReferenceElevation",new IfcLengthMeasure(source.Frame.OriginMetres.Z));
        var relation = model.Instances.New<IfcRelDefinesByProperties>(); relation.RelatingPropertyDefinition=set; relation.RelatedObjects.Add(product);
    }

    internal static void AddProperty(IfcStore model, IfcPropertySet pset, string name, IfcValue value)
    {
        pset.HasProperties.Add(model.Instances.New<IfcPropertySingleValue>(p => { p.Name = name; p.NominalValue = value; }));
    }

    /// <summary>
    /// Binds a surface style to the item through StyleItem, and associates a material with owner.
    /// The material also carries a definition representation that holds the same style. A blank
    /// material name becomes "Source appearance", and a blank class leaves Category unset.
    /// </summary>
    internal static void WriteAppearance(IfcStore model, IfcObjectDefinition owner, IfcRepresentationItem item, SourceAppearance appearance, IfcGeometricRepresentationContext context)
    {
        var style = StyleItem(model,item,appearance);
        var material = model.Instances.New<IfcMaterial>();
        material.Name = string.IsNullOrWhiteSpace(appearance.MaterialName) ? "Source appearance" : appearance.MaterialName;
        if (!string.IsNullOrWhiteSpace(appearance.MaterialClass)) material.Category = appearance.MaterialClass;
        var association = model.Instances.New<IfcRelAssociatesMaterial>(); association.RelatingMaterial=material; association.RelatedObjects.Add(owner);
        var styled = model.Instances.New<IfcStyledRepresentation>(); styled.ContextOfItems=context; styled.RepresentationIdentifier="Style";
        // This styled item has no Item set; it only carries the style for the material
        // representation. The item-bound assignment is made in StyleItem.
        var styledItem = model.Instances.New<IfcStyledItem>(); styledItem.Styles.Add(style); styled.Items.Add(styledItem);
        var materialRepresentation = model.Instances.New<IfcMaterialDefinitionRepresentation>(); materialRepresentation.RepresentedMaterial=material; materialRepresentation.Representations.Add(styled);
    }

    internal static IfcSurfaceStyle StyleItem(IfcStore model, IfcRepresentationItem item, SourceAppearance appearance)
    {
        // Integer channels are divided by 255 to give the 0–1 range, so 128 becomes about 0.502.
        var color = model.Instances.New<IfcColourRgb>(c => { c.Red=(double)appearance.Red/255; c.Green=(double)appearance.Green/255; c.Blue=(double)appearance.Blue/255; });
        var rendering = model.Instances.New<IfcSurfaceStyleRendering>(); rendering.SurfaceColour=color; rendering.Transparency=appearance.Transparency; rendering.ReflectanceMethod=IfcReflectanceMethodEnum.NOTDEFINED;
        var style = model.Instances.New<IfcSurfaceStyle>(); style.Side=IfcSurfaceSide.BOTH; style.Styles.Add(rendering);
        // The assignment is created only to link the item to the style in the model; the caller
        // receives just the style.
        var assignment = model.Instances.New<IfcStyledItem>(); assignment.Item=item; assignment.Styles.Add(style); return style;
    }

    /// <summary>
    /// Returns an empty string for null. Otherwise it hashes the UTF-8 bytes of the same default
    /// JSON serialization that WriteDescriptor stores as text.
    /// </summary>
    internal static string DefinitionDigest(EditableSource source) => source is null ? string.Empty : CryptographyCompatibility.Sha256Hex(JsonSerializer.SerializeToUtf8Bytes(source));

    /// <summary>
    /// Returns at once when there is no source, and checks the descriptor first. Panels are handed
    /// to the ramp or panel verifier. A source without a member must reopen as a proxy, and a
    /// member is checked for category, geometry, placement, single typing and optional storey
    /// containment.
    /// </summary>
    internal static void Verify(IIfcBuildingElement product, MeshObject mesh)
    {
        var source = mesh.EditableSource; if (source is null) return;
        VerifyDescriptor(product, source);
        if (source.PanelConstruction is not null)
        {
            if (source.RampConstruction is not null) ArchitecturalRampIfcWriter.Verify(product, source.PanelConstruction);
            else ArchitecturalPanelIfcWriter.Verify(product, source.PanelConstruction);
            return;
        }
        // Materialised once because the items are enumerated more than once below.
        IEnumerable<IIfcRepresentationItem> items = product.Representation!.Representations.SelectMany(r => r.Items).ToArray();
        // Each CoordIndex entry is one triangle, so the sum across all face sets must equal the
        // mesh's triangle count.
        if (source.Member is null) { if (product is not IIfcBuildingElementProxy || items.OfType<IIfcTriangulatedFaceSet>().Sum(f => f.CoordIndex.Count) != mesh.Triangles.Count) throw new InvalidOperationException("Reopened proxy lost source triangles."); return; }
        var member = source.Member;
        // The default arm yields true, so any other category fails.
        if (member.Category switch {
            MemberCategory.Column => product is not IIfcColumn,
            MemberCategory.Beam => product is not IIfcBeam,
            MemberCategory.Wall => product is not IIfcWall,
            MemberCategory.Slab => product is not IIfcSlab,
            _ => true}) throw new InvalidOperationException("Reopened member category differs from capture.");
        if (source.WallConstruction is not null)
        {
            ArchitecturalWallIfcWriter.Verify(product, source.WallConstruction, member);
            if (source.WallConstruction.Openings is { } openings) ArchitecturalHostOpeningIfcWriter.Verify(product, openings, member!.Profile!.DepthMetres);
        }
        else { var solid = items.OfType<IIfcExtrudedAreaSolid>().Single(); if (!Near(solid.Depth, member.SweepMetres) || !ProfileMatches(solid.SweptArea, member.Profile!)) throw new InvalidOperationException("Reopened sweep differs from capture."); }
        // Casts assume a local placement holding a 3D axis placement; any other placement kind
        // throws InvalidCastException.
        var axis = (IIfcAxis2Placement3D)((IIfcLocalPlacement)product.ObjectPlacement!).RelativePlacement!;
        var baseElevation = member.BaseLevel?.ElevationMetres ?? 0;
        var c = axis.Location.Coordinates;
        // The stored Z is relative, so the base level elevation is added back: 0.5 + 3.0 must
        // equal the captured 3.5. Without a BaseLevel, 0 is added. The product must also be typed
        // by exactly one relation.
        if (!Near(c[0],member.Placement.OriginMetres.X)||!Near(c[1],member.Placement.OriginMetres.Y)||!Near(c[2]+baseElevation,member.Placement.OriginMetres.Z)||product.IsTypedBy.Count()!=1) throw new InvalidOperationException("Reopened type or placement differs from capture.");
        // With an explicit level there must be exactly one containment relation, and its storey
        // must match the level's name and elevation.
        if (member.BaseLevel is { } level && (product.ContainedInStructure.Single().RelatingStructure as IIfcBuildingStorey is not { } containedStorey || containedStorey.Name!.ToString() != level.Name || !Near(containedStorey.Elevation!.GetValueOrDefault(), level.ElevationMetres))) throw new InvalidOperationException("Reopened configured containment differs from capture.");
    }

    internal static void VerifyDescriptor(IIfcBuildingElement product,EditableSource source)
    {
        // Single throws unless exactly one property set carries this name.
        var values = product.IsDefinedBy.Select(r=>r.RelatingPropertyDefinition).OfType<IIfcPropertySet>().Single(p=>p.Name==(IfcLabel)"BrasaVan_RhinoEditable_v1").HasProperties.OfType<IIfcPropertySingleValue>().ToArray();
        // Both the JSON text and the digest must equal values freshly computed from the captured
        // source.
        if(values.Single(p=>p.Name==(IfcIdentifier)"SourceDescriptor").NominalValue.ToString()!=JsonSerializer.Serialize(source)||values.Single(p=>p.Name==(IfcIdentifier)"SourceDefinitionSha256").NominalValue.ToString()!=DefinitionDigest(source)) throw new InvalidOperationException("Reopened source descriptor differs from capture.");
    }

    /// <summary>
    /// The entity kind and the family must agree, and each dimension must be within 1e-9. A missing
    /// fillet radius counts as 0. The field mapping mirrors Profile; for example, U width is
    /// FlangeWidth and C web is WallThickness.
    /// </summary>
    private static bool ProfileMatches(IIfcProfileDef profile,SourceProfile p) => profile is IIfcRectangleProfileDef r && p.Family is ProfileFamily.Rectangle && Near(r.XDim,p.WidthMetres) && Near(r.YDim,p.DepthMetres)
        || profile is IIfcIShapeProfileDef i && p.Family is ProfileFamily.I && Near(i.OverallWidth,p.WidthMetres) && Near(i.OverallDepth,p.DepthMetres) && Near(i.WebThickness,p.WebMetres) && Near(i.FlangeThickness,p.FlangeMetres) && Near(i.FilletRadius.GetValueOrDefault(),p.RadiusMetres)
        || profile is IIfcUShapeProfileDef u && p.Family is ProfileFamily.U && Near(u.FlangeWidth,p.WidthMetres) && Near(u.Depth,p.DepthMetres) && Near(u.WebThickness,p.WebMetres) && Near(u.FlangeThickness,p.FlangeMetres) && Near(u.FilletRadius.GetValueOrDefault(),p.RadiusMetres)
        || profile is IIfcCShapeProfileDef c && p.Family is ProfileFamily.C && Near(c.Width,p.WidthMetres) && Near(c.Depth,p.DepthMetres) && Near(c.WallThickness,p.WebMetres) && Near(c.Girth,p.GirthMetres) && Near(c.InternalFilletRadius.GetValueOrDefault(),p.RadiusMetres);
    /// <summary>
    /// The tolerance is an absolute 1e-9 m, independent of the source's own tolerance.
    /// </summary>
    private static bool Near(double actual,double expected)=>Math.Abs(actual-expected)<=1e-9;
    /// <summary>
    /// Maps each family to its IFC profile entity, with all of them marked AREA. An unmapped family
    /// throws.
    /// </summary>
    private static IfcProfileDef Profile(IfcStore model,SourceProfile source)
    {
        IfcProfileDef profile;
        switch(source.Family)
        {
            case ProfileFamily.Rectangle:
                profile = model.Instances.New<IfcRectangleProfileDef>(p => { p.XDim=source.WidthMetres; p.YDim=source.DepthMetres; });
                break;
            case ProfileFamily.I:
                profile = model.Instances.New<IfcIShapeProfileDef>(p => { p.OverallWidth=source.WidthMetres; p.OverallDepth=source.DepthMetres; p.WebThickness=source.WebMetres; p.FlangeThickness=source.FlangeMetres; p.FilletRadius=source.RadiusMetres; });
                break;
            case ProfileFamily.U:
                // EdgeRadius is fixed at 0 and is not compared by ProfileMatches.
                profile = model.Instances.New<IfcUShapeProfileDef>(p => { p.FlangeWidth=source.WidthMetres; p.Depth=source.DepthMetres; p.WebThickness=source.WebMetres; p.FlangeThickness=source.FlangeMetres; p.FilletRadius=source.RadiusMetres; p.EdgeRadius=0; });
                break;
            case ProfileFamily.C:
                profile = model.Instances.New<IfcCShapeProfileDef>(p => { p.Width=source.WidthMetres; p.Depth=source.DepthMetres; p.WallThickness=source.WebMetres; p.Girth=source.GirthMetres; p.InternalFilletRadius=source.RadiusMetres; });
                break;
            default:
                throw new InvalidOperationException("Unsupported section family.");
        }
        profile.ProfileType=IfcProfileTypeEnum.AREA; return profile;
    }

    /// <summary>
    /// Writes only the origin, ZAxis as Axis and XAxis as RefDirection. The Y axis is left implied,
    /// which relies on the right-handed frame that ValidateFrame enforces.
    /// </summary>
    internal static IfcAxis2Placement3D Placement(IfcStore model,SourceFrame frame) => model.Instances.New<IfcAxis2Placement3D>(p => { p.Location=model.Instances.New<IfcCartesianPoint>(v=>v.SetXYZ(frame.OriginMetres.X,frame.OriginMetres.Y,frame.OriginMetres.Z)); p.Axis=Direction(model,frame.ZAxis); p.RefDirection=Direction(model,frame.XAxis); });
    private static IfcDirection Direction(IfcStore model,Vertex3 axis) => model.Instances.New<IfcDirection>(d=>d.SetXYZ(axis.X,axis.Y,axis.Z));
    /// <summary>
    /// Transparency must lie in [0,1]. Names longer than 512 characters and classes longer than 128
    /// fail, while null names and classes pass. Provenance must be non-blank and at most 64
    /// characters.
    /// </summary>
    private static void ValidateAppearance(SourceAppearance appearance) { if (!NumericCompatibility.IsFinite(appearance.Transparency)||appearance.Transparency<0||appearance.Transparency>1||appearance.MaterialName?.Length>512||appearance.MaterialClass?.Length>128||string.IsNullOrWhiteSpace(appearance.Provenance)||appearance.Provenance.Length>64) throw new InvalidOperationException("Invalid source appearance."); }
    private static void ValidateFrame(SourceFrame frame)
    {
        // Requires unit axes and pairwise dot products within 1e-8, and requires cross(X,Y)·Z of
        // at least 0.99999999. A left-handed frame gives about −1 there and fails.
        if (!Finite(frame.OriginMetres)||!Finite(frame.XAxis)||!Finite(frame.YAxis)||!Finite(frame.ZAxis)||Math.Abs(Dot(frame.XAxis,frame.XAxis)-1)>1e-8||Math.Abs(Dot(frame.YAxis,frame.YAxis)-1)>1e-8||Math.Abs(Dot(frame.ZAxis,frame.ZAxis)-1)>1e-8||Math.Abs(Dot(frame.XAxis,frame.YAxis))>1e-8||Math.Abs(Dot(frame.XAxis,frame.ZAxis))>1e-8||Math.Abs(Dot(frame.YAxis,frame.ZAxis))>1e-8||Dot(new(frame.XAxis.Y*frame.YAxis.Z-frame.XAxis.Z*frame.YAxis.Y,frame.XAxis.Z*frame.YAxis.X-frame.XAxis.X*frame.YAxis.Z,frame.XAxis.X*frame.YAxis.Y-frame.XAxis.Y*frame.YAxis.X),frame.ZAxis)<.99999999) throw new InvalidOperationException("Invalid source frame.");
    }
    /// <summary>
    /// Finite rejects NaN and infinities in any component, and Positive also rejects zero and
    /// negative values.
    /// </summary>
    private static bool Finite(Vertex3 v)=>NumericCompatibility.IsFinite(v.X)&&NumericCompatibility.IsFinite(v.Y)&&NumericCompatibility.IsFinite(v.Z); private static bool Positive(double value)=>NumericCompatibility.IsFinite(value)&&value>0; private static double Dot(Vertex3 a,Vertex3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
}
