/*
 * Reads a Rhino object into an EditableSource description in metres. It derives a local frame, the
 * object's extents in that frame and its display appearance, then reads JSON user strings
 * describing an analytic member, a wall construction or a single architectural panel construction.
 * A stored member survives only when the object's actual geometry reproduces it within tolerance:
 * Qualifies rebuilds the expected prismatic solid from CreateSection and compares it with the
 * extrusion, Brep or mesh. Wall and panel configurations that no longer match throw instead of
 * being dropped. Multiplying by scale converts model units to metres, and dividing by it converts
 * back.
 */
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;
using System.Text.RegularExpressions;
using RhinoMaterialRef = Rhino.DocObjects.MaterialRef;
using Color = System.Drawing.Color;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RhinoIfcViewer;

/// <summary>
/// Captures deliberate, per-object rhinoBIM-style design state. Direct modeling geometry alone remains a mesh quantity and
/// is never inferred as a member. Generic modeling geometry is also rejected unless its stored axial extent exactly defines
/// the assigned prismatic profile.
/// </summary>
internal static class RhinoEditableSourceReader
{
    /// <summary>Single exact structured configuration. A per-user-string limit also bounds the JSON serializer.</summary>
    internal const string ConfigurationKey = "BrasaVan.Editable.v1";
    /// <summary>
    /// Holds a serialized SourceFrame that SourcePlane prefers over any plane derived from
    /// geometry. Its mere presence also sets LocalAxes in Read.
    /// </summary>
    internal const string FrameKey = "BrasaVan.EditFrame.v1";
    /// <summary>
    /// Read as raw text into SourceAppearance and never parsed here.
    /// </summary>
    internal const string MaterialClassKey = "BrasaVan.MaterialClass.v1";
    /// <summary>
    /// If this string is present, Read throws unless the parsed wall matches the object.
    /// </summary>
    internal const string WallConstructionKey = "BrasaVan.ArchitecturalWall.v1";
    /// <summary>
    /// The four panel keys are mutually exclusive on one object. Read throws if more than one is
    /// set, or if any is combined with the wall key or the member key.
    /// </summary>
    internal const string FloorConstructionKey = "BrasaVan.ArchitecturalFloor.v1";
    internal const string CeilingConstructionKey = "BrasaVan.ArchitecturalCeiling.v1";
    internal const string RoofConstructionKey = "BrasaVan.ArchitecturalRoof.v1";
    internal const string RampConstructionKey = "BrasaVan.ArchitecturalRamp.v1";
    /// <summary>UTF-16 metadata character budget.</summary>
    internal const int ConfigurationCharacterLimit = 16384;
    /// <summary>
    /// Several roof and ramp sub-roles share one key, so Read compares this mapped key with the key
    /// actually present on the object. Any other role throws.
    /// </summary>
    internal static string PanelConstructionKey(ArchitecturalPanelRole role) => role switch
    {
        ArchitecturalPanelRole.Floor => FloorConstructionKey,
        ArchitecturalPanelRole.Ceiling => CeilingConstructionKey,
        ArchitecturalPanelRole.Roof or ArchitecturalPanelRole.RoofSlab or ArchitecturalPanelRole.Roofing => RoofConstructionKey,
        ArchitecturalPanelRole.Ramp or ArchitecturalPanelRole.RampFlight or ArchitecturalPanelRole.RampLanding => RampConstructionKey,
        _ => throw new InvalidOperationException("Unsupported architectural panel role.")
    };
    /// <summary>
    /// Passing false for includeRampOwnership skips reading the document-level ramp assembly
    /// string, and RampAssemblies stays null.
    /// </summary>
    internal static EditableSource Read(RhinoObject obj, RhinoDoc document, bool includeRampOwnership = true)
    {
        // Scale converts model units to metres; for example, a millimetre model gives 0.001, so
        // tolerance ends up in metres. NaN, zero or negative values are rejected.
        double scale = RhinoMath.UnitScale(document.ModelUnitSystem, UnitSystem.Meters);
        double tolerance = document.ModelAbsoluteTolerance * scale;
        if (!NumericCompatibility.IsFinite(scale) || scale <= 0 || !NumericCompatibility.IsFinite(tolerance) || tolerance <= 0)
            throw new InvalidOperationException("Source units or physical tolerance are invalid.");
        GeometryBase geometry = obj.Geometry;
        // Extrusion is tested before Surface because in RhinoCommon an Extrusion is also a
        // Surface.
        SourceGeometryKind kind = geometry switch { Mesh => SourceGeometryKind.Mesh, Extrusion => SourceGeometryKind.Extrusion, Brep => SourceGeometryKind.Brep, Surface => SourceGeometryKind.Surface, _ => throw new InvalidOperationException("Unsupported source geometry.") };
        // The bounds are plane-space coordinates, so their minimum and maximum describe extents
        // along the frame's own axes.
        Plane plane = SourcePlane(obj, document, scale); BoundingBox bounds = BoundsInPlane(geometry, plane);
        if (!bounds.IsValid) throw new InvalidOperationException("Source edit bounds are invalid.");
        // The frame origin is the minimum corner of the plane-space box mapped back to world, not
        // the plane's own origin. For example, plane-space X from 100 to 2100 mm gives size.X =
        // 2.0.
        Vertex3 originM = Point(plane.PointAt(bounds.Min.X, bounds.Min.Y, bounds.Min.Z), scale);
        SourceFrame frame = new(originM, Vector(plane.XAxis), Vector(plane.YAxis), Vector(plane.ZAxis));
        Vertex3 size = new((bounds.Max.X - bounds.Min.X) * scale, (bounds.Max.Y - bounds.Min.Y) * scale, (bounds.Max.Z - bounds.Min.Z) * scale);
        // ComponentIndex.Unset requests the whole-object appearance.
        SourceAppearance appearance = ReadAppearance(obj, document, ComponentIndex.Unset);
        // The raw text is kept so that a present but unparseable wall string still reaches the
        // mismatch exception below.
        string? wallData = obj.Attributes.GetUserString(WallConstructionKey);
        ArchitecturalWallConstruction? wall = ReadConfiguration<ArchitecturalWallConstruction>(wallData);
        var editableData = obj.Attributes.GetUserString(ConfigurationKey);
        AnalyticMember? member = ReadConfiguration<AnalyticMember>(editableData);
        // Only the opening reader fills rejection. Its text is appended to the wall exception.
        string rejection = string.Empty;
        // Locked, reference and block-definition objects, and objects with per-face materials or
        // colours, lose their member. A wall with openings validates through the opening reader
        // instead of Qualifies.
        if (member is not null && (obj.IsLocked || obj.IsReference || obj.IsInstanceDefinitionGeometry || obj.HasSubobjectMaterials || geometry is Brep brepWithColors && HasFaceColors(brepWithColors)))
            member = null;
        else if (member is not null && wall?.Openings is not null)
            member = RhinoArchitecturalOpeningReader.Capture(geometry, member, wall, obj.Id, scale, tolerance, out rejection);
        else if (member is not null && !Qualifies(geometry, member, scale, tolerance))
            member = null;
        // A comparison of != true catches both a failed parse (null wall) and a false match.
        if (wallData is not null && (wall?.Matches(obj.Id, member, tolerance) != true))
        {
            throw new InvalidOperationException(("Architectural wall construction no longer matches this object. Reconfigure the wall before exporting. " + rejection).TrimEnd());
        }
        ArchitecturalPanelConstruction? panelConstruction = null;
        var floorData = obj.Attributes.GetUserString(FloorConstructionKey);
        var ceilingData = obj.Attributes.GetUserString(CeilingConstructionKey);
        var roofData = obj.Attributes.GetUserString(RoofConstructionKey);
        var rampData = obj.Attributes.GetUserString(RampConstructionKey);
        // The first non-null string is taken; panelCount below rejects objects carrying more than
        // one.
        var panelData = floorData ?? ceilingData ?? roofData ?? rampData;
        if (panelData is not null)
        {
            RhinoPanelSettings? panelSettings = ReadConfiguration<RhinoPanelSettings>(panelData);
            int panelCount = (floorData is null ? 0 : 1) + (ceilingData is null ? 0 : 1) + (roofData is null ? 0 : 1) + (rampData is null ? 0 : 1);
            string expectedKey = floorData is not null ? FloorConstructionKey : ceilingData is not null ? CeilingConstructionKey : roofData is not null ? RoofConstructionKey : RampConstructionKey;
            // The capture is the last operand, so it runs only after every cheaper check passes. A
            // null capture then throws like any other failure.
            if (panelSettings is null || panelCount != 1 || !Enum.IsDefined(panelSettings.Role) || PanelConstructionKey(panelSettings.Role) != expectedKey
                || wallData is not null || obj.Attributes.GetUserString(ConfigurationKey) is not null || obj.IsLocked || obj.IsReference
                || obj.IsInstanceDefinitionGeometry || obj.HasSubobjectMaterials || (geometry is Brep panelBrep && HasFaceColors(panelBrep))
                || (panelConstruction = RhinoArchitecturalPanelReader.Capture(geometry, panelSettings, obj.Id, scale, tolerance)) is null)
            {
                throw new InvalidOperationException("Architectural panel outline or construction no longer matches this object. Reconfigure it before exporting.");
            }
        }
        // A ramp must also satisfy the ramp geometry rules beyond the general panel capture.
        if (rampData is not null && (panelConstruction is null || !ArchitecturalRampGeometry.Qualified(panelConstruction, tolerance)))
        {
            throw new InvalidOperationException("The ramp requires a rectangular walking plane, fixed transverse axis and normal extrusion.");
        }
        // Floor and ceiling are chosen by role, while roof and ramp are chosen by key, because
        // several roles share those two keys.
        return new(kind, frame, size, tolerance, appearance) {
            Member = member,
            WallConstruction = wall,
            FloorConstruction = panelConstruction?.Role == ArchitecturalPanelRole.Floor ? panelConstruction : null,
            CeilingConstruction = panelConstruction?.Role == ArchitecturalPanelRole.Ceiling ? panelConstruction : null,
            RoofConstruction = roofData is not null ? panelConstruction : null,
            RampConstruction = rampData is not null ? panelConstruction : null,
            RampAssemblies = includeRampOwnership && rampData is not null && ArchitecturalRampAssembly.Paths(RhinoRampAssemblySettings.ReadEffective(document, document.Strings.GetValue("BrasaVan.RampAssemblies.v1"), null, false)).TryGetValue(obj.Id, out IReadOnlyList<ArchitecturalRampAssembly> assemblies) ? assemblies : null,
            LocalAxes = plane.XAxis != Vector3d.XAxis || plane.YAxis != Vector3d.YAxis || plane.ZAxis != Vector3d.ZAxis || obj.Attributes.GetUserString(FrameKey) is not null
        };
    }

    /// <summary>
    /// For a mesh, each vertex is remapped individually. A single failed remap returns Unset, which
    /// Read rejects as invalid bounds.
    /// </summary>
    internal static BoundingBox BoundsInPlane(GeometryBase geometry, Plane plane)
    {
        if (geometry is not Mesh mesh) return geometry.GetBoundingBox(plane);
        BoundingBox result = BoundingBox.Empty;
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            if (!plane.RemapToPlaneSpace(mesh.Vertices.Point3dAt(i), out Point3d remapped)) return BoundingBox.Unset;
            result.Union(remapped);
        }
        return result;
    }

    internal static SourceAppearance ReadAppearance(RhinoObject obj, RhinoDoc document, ComponentIndex component)
    {
        // A component index reads that subobject's material; Unset reads the whole object's
        // material.
        Rhino.DocObjects.Material material = component.Equals(ComponentIndex.Unset) ? obj.GetMaterial(true) : obj.GetMaterial(component);
        // Only MaterialFromObject is judged by the object's own index. Every other source is
        // judged by the layer's render material.
        bool materialAssigned = obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject ? obj.Attributes.MaterialIndex >= 0 : document.Layers[obj.Attributes.LayerIndex].RenderMaterialIndex >= 0;
        bool componentMaterial = !component.Equals(ComponentIndex.Unset) && obj.HasSubobjectMaterials;
        // The material diffuse colour is used only when a material is actually assigned; otherwise
        // the draw colour applies.
        var color = materialAssigned || componentMaterial ? material?.DiffuseColor : null;
        color ??= obj.Attributes.DrawColor(document);
        Color faceColor = obj.Geometry is Brep coloredBrep ? ReadFaceColor(coloredBrep, component) : Color.Empty;
        // A Brep face colour overrides both the material colour and the draw colour.
        if (!faceColor.IsEmpty) color = faceColor;
        else if (!materialAssigned && !componentMaterial && obj.Attributes.ColorSource == ObjectColorSource.ColorFromLayer && obj.Attributes.LayerIndex == 0 && color.Value.R == 0 && color.Value.G == 0 && color.Value.B == 0)
            color = Color.FromArgb(200, 200, 200);
        // Transparency is 0 without an assigned material. The source label is "Component", the
        // material source name, or "Display".
        return new SourceAppearance(color.Value.R, color.Value.G, color.Value.B, material is not null && (materialAssigned || componentMaterial) ? material.Transparency : 0, materialAssigned || componentMaterial ? material?.Name : null, obj.Attributes.GetUserString(MaterialClassKey), componentMaterial ? "Component" : materialAssigned ? obj.Attributes.MaterialSource.ToString() : "Display");
    }

    internal static bool HasFaceColors(Brep brep) => brep.Faces.HasPerFaceColors;
    /// <summary>
    /// Returns Empty unless the component is an in-range Brep face index, so Unset always yields
    /// Empty.
    /// </summary>
    private static Color ReadFaceColor(Brep brep, ComponentIndex component) =>
        component.ComponentIndexType == ComponentIndexType.BrepFace && component.Index >= 0 && component.Index < brep.Faces.Count
            ? brep.Faces[component.Index].PerFaceColor
            : Color.Empty;

    /// <summary>
    /// Material references are sorted by key and user strings ordinally, so equal attributes
    /// serialize to identical text. Each MaterialRef is disposed once its fields are copied.
    /// </summary>
    internal static string AttributesJson(ObjectAttributes attributes)
    {
        var strings = attributes.GetUserStrings();
        return JsonSerializer.Serialize(new
        {
            attributes.ObjectId,
            attributes.Name,
            attributes.Url,
            attributes.LayerIndex,
            attributes.Mode,
            attributes.Visible,
            attributes.IsInstanceDefinitionObject,
            attributes.CastsShadows,
            attributes.ReceivesShadows,
            attributes.MaterialIndex,
            attributes.MaterialSource,
            attributes.ColorSource,
            ObjectColor = attributes.ObjectColor.ToArgb(),
            attributes.PlotColorSource,
            PlotColor = attributes.PlotColor.ToArgb(),
            attributes.PlotWeightSource,
            attributes.PlotWeight,
            attributes.LinetypeIndex,
            attributes.LinetypeSource,
            attributes.LinetypePatternScale,
            attributes.ObjectDecoration,
            attributes.WireDensity,
            attributes.DisplayOrder,
            attributes.ViewportId,
            attributes.Space,
            MaterialRefs = attributes.MaterialRefs.OrderBy(pair => pair.Key).Select(pair => { using RhinoMaterialRef value = pair.Value; return new { pair.Key, value.PlugInId, value.MaterialSource, value.FrontFaceMaterialId, value.FrontFaceMaterialIndex, value.BackFaceMaterialId, value.BackFaceMaterialIndex }; }).ToArray(),
            Groups = attributes.GetGroupList(),
            HiddenInDetailViews = attributes.GetHideInDetailOverrides(),
            UserStrings = strings.AllKeys.OrderBy(value => value, StringComparer.Ordinal).Select(key => new { key, value = strings[key!] }).ToArray()
        });
    }

    /// <summary>
    /// Runs in this order: cheap validation, building the expected extrusion, exact extrusion or
    /// Brep comparison, and finally box-shaped Brep and mesh fallbacks for rectangles only.
    /// </summary>
    internal static bool Qualifies(GeometryBase geometry, AnalyticMember member, double scale, double toleranceMetres)
    {
        if (member.Profile is null || member.Placement is null || !geometry.IsValid || !Enum.IsDefined(member.Category) || !Enum.IsDefined(member.Profile.Family) || !NumericCompatibility.IsFinite(scale)
            || scale <= 0 || !NumericCompatibility.IsFinite(member.SweepMetres) || member.SweepMetres <= toleranceMetres
            || !ValidProfile(member.Profile, toleranceMetres) || !TryPlane(member.Placement, scale, out Plane plane)) return false;
        // An optional base level needs a non-blank name of at most 256 characters and a finite
        // elevation.
        if (member.BaseLevel is { } localLevel && (string.IsNullOrWhiteSpace(localLevel.Name) || localLevel.Name.Length > 256 || !NumericCompatibility.IsFinite(localLevel.ElevationMetres))) return false;
        if ((member.Category is MemberCategory.Wall or MemberCategory.Slab) && member.Profile.Family != ProfileFamily.Rectangle) return false;
        // For these categories the sweep axis must match world Z to within about 0.008 degrees,
        // because 0.99999999 is the cosine bound.
        if ((member.Category is MemberCategory.Wall or MemberCategory.Column or MemberCategory.Slab) && Vector3d.Multiply(plane.ZAxis, Vector3d.ZAxis) < 0.99999999) return false;
        // Converts tolerance back to model units; for example, 0.001 m with scale 0.001 gives 1
        // mm.
        double tolerance = toleranceMetres / scale;
        using Curve section = CreateSection(member.Profile, plane, scale, tolerance);
        using Extrusion? expectedLiteral = RhinoSdkCompatibility.CreateExtrusion(section, plane, member.SweepMetres / scale);
        if (expectedLiteral is null || !expectedLiteral.IsSolid) return false;
        using Brep expected = expectedLiteral.ToBrep(false);
        // Splits faces at creases over one degree so that both solids have comparable face
        // structure before IsDuplicate runs.
        expected.Faces.SplitKinkyFaces(Math.PI / 180, true);
        if (geometry is Extrusion literal)
        {
            // Only a solid, single-profile, unmitered extrusion is compared directly.
            if (!literal.IsSolid || literal.ProfileCount != 1 || literal.IsMiteredAtStart || literal.IsMiteredAtEnd) return false;
            using Curve bottom = literal.Profile3d(0, 0), top = literal.Profile3d(0, 1); using Curve expectedTop = section.DuplicateCurve();
            expectedTop.Transform(Transform.Translation(plane.ZAxis * (member.SweepMetres / scale)));
            // Checks the bottom profile against the section and the top profile against the
            // section shifted by the sweep length.
            if (SameCurve(bottom, section, tolerance) && SameCurve(top, expectedTop, tolerance)) return true;
            // If the profile curves differ, for example by seam or parametrisation, the whole
            // extrusion is compared as a Brep.
            using (Brep literalBrep = literal.ToBrep(false)) if (literalBrep.IsDuplicate(expected, tolerance)) return true;
        }
        using Brep? brep = (geometry as Brep)?.DuplicateBrep();
        if (brep is not null)
        {
            brep.Faces.SplitKinkyFaces(Math.PI / 180, true);
            if (brep.IsSolid && brep.IsManifold && brep.IsDuplicate(expected, tolerance)) return true;
        }
        if (member.Profile.Family != ProfileFamily.Rectangle) return false;
        // A centred box in plane space: width along X, depth along Y and sweep along Z, in model
        // units.
        var bounds = new BoundingBox(-member.Profile.WidthMetres / (2 * scale), -member.Profile.DepthMetres / (2 * scale), 0, member.Profile.WidthMetres / (2 * scale), member.Profile.DepthMetres / (2 * scale), member.SweepMetres / scale);
        // Requires exact box topology: 6 faces, 8 vertices, 12 edges and 6 loops.
        if (brep is not null && brep.IsSolid && brep.IsManifold && brep.Faces.Count == 6 && brep.Vertices.Count == 8 && brep.Edges.Count == 12 && brep.Loops.Count == 6)
        {
            // Every face must be planar, with its normal within the cosine bound of one plane
            // axis.
            foreach (BrepFace face in brep.Faces) if (!face.TryGetPlane(out Plane facePlane, tolerance) || new[] { Math.Abs(facePlane.ZAxis * plane.XAxis), Math.Abs(facePlane.ZAxis * plane.YAxis), Math.Abs(facePlane.ZAxis * plane.ZAxis) }.Max() < 0.99999999) return false;
            return brep.Vertices.All(v => IsCorner(plane, bounds, v.Location, tolerance));
        }
        using Mesh? mesh = (geometry as Mesh)?.DuplicateMesh(); mesh?.Vertices.CombineIdentical(true, true);
        if (mesh is null || !mesh.IsClosed || !mesh.IsManifold(true, out bool oriented, out bool boundary) || !oriented || boundary || mesh.Vertices.Count < 8 || !mesh.Vertices.All(v => IsCorner(plane, bounds, new Point3d(v), tolerance))) return false;
        foreach (MeshFace face in mesh.Faces)
        {
            // A triangle repeats C as D, so the duplicated corner leaves the face's extents
            // unchanged.
            Point3d[] corners = new[] { face.A, face.B, face.C, face.D }.Select(i => { plane.RemapToPlaneSpace(mesh.Vertices.Point3dAt(i), out Point3d corner); return corner; }).ToArray();
            // Each face must be flat along at least one plane axis. A face spanning all three axes
            // beyond tolerance is not a box side.
            if (corners.Max(p => p.X) - corners.Min(p => p.X) > tolerance && corners.Max(p => p.Y) - corners.Min(p => p.Y) > tolerance && corners.Max(p => p.Z) - corners.Min(p => p.Z) > tolerance) return false;
        }
        using VolumeMassProperties volume = VolumeMassProperties.Compute(mesh); using AreaMassProperties areaproperties = AreaMassProperties.Compute(mesh);
        double w = member.Profile.WidthMetres / scale, d = member.Profile.DepthMetres / scale, l = member.SweepMetres / scale;
        // For example, with w=200, d=300, l=3000 mm and tolerance 1, the volume 180,000,000 may
        // deviate by 1,560,000 and the area 3,120,000 by 42,000.
        return volume is not null && areaproperties is not null && Math.Abs(Math.Abs(volume.Volume) - w * d * l) <= tolerance * (w * d + w * l + d * l)
            && Math.Abs(areaproperties.Area - 2 * (w * d + w * l + d * l)) <= tolerance * (w + d + l) * 12;
    }

    /// <summary>
    /// Checks the maximum deviation in both directions, so a curve matching only part of the other
    /// curve fails.
    /// </summary>
    private static bool SameCurve(Curve source, Curve expected, double tolerance)
    {
        return source.IsClosed && expected.IsClosed
            && Curve.GetDistancesBetweenCurves(source, expected, tolerance, out double forward, out _, out _, out _, out _, out _) && forward <= tolerance
            && Curve.GetDistancesBetweenCurves(expected, source, tolerance, out double reverse, out _, out _, out _, out _, out _) && reverse <= tolerance;
    }

    /// <summary>
    /// Builds a closed, orthogonal outline centred on the origin in world XY, rounds selected
    /// corners with arcs, then moves it onto the plane.
    /// </summary>
    internal static Curve CreateSection(SourceProfile p, Plane plane, double scale, double tolerance)
    {
        double w = p.WidthMetres / scale, d = p.DepthMetres / scale, web = p.WebMetres / scale, flange = p.FlangeMetres / scale, girth = p.GirthMetres / scale;
        (double X, double Y)[] outline = p.Family switch
        {
            ProfileFamily.Rectangle => [(-w / 2, -d / 2), (w / 2, -d / 2), (w / 2, d / 2), (-w / 2, d / 2)],
            ProfileFamily.I => [(-w / 2, -d / 2), (w / 2, -d / 2), (w / 2, -d / 2 + flange), (web / 2, -d / 2 + flange), (web / 2, d / 2 - flange), (w / 2, d / 2 - flange), (w / 2, d / 2), (-w / 2, d / 2), (-w / 2, d / 2 - flange), (-web / 2, d / 2 - flange), (-web / 2, -d / 2 + flange), (-w / 2, -d / 2 + flange)],
            ProfileFamily.U => [(-w / 2, -d / 2), (w / 2, -d / 2), (w / 2, -d / 2 + flange), (-w / 2 + web, -d / 2 + flange), (-w / 2 + web, d / 2 - flange), (w / 2, d / 2 - flange), (w / 2, d / 2), (-w / 2, d / 2)],
            ProfileFamily.C => [(-w / 2, -d / 2), (w / 2, -d / 2), (w / 2, -d / 2 + girth), (w / 2 - web, -d / 2 + girth), (w / 2 - web, -d / 2 + web), (-w / 2 + web, -d / 2 + web), (-w / 2 + web, d / 2 - web), (w / 2 - web, d / 2 - web), (w / 2 - web, d / 2 - girth), (w / 2, d / 2 - girth), (w / 2, d / 2), (-w / 2, d / 2)],
            _ => throw new InvalidOperationException("Unsupported section.")
        };
        var points = outline.Select(v => new Point3d(v.X, v.Y, 0)).ToArray(); var inset = new Point3d[points.Length]; var center = new Point3d[points.Length]; var apex = new Point3d[points.Length]; var arc = new bool[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            // previous is the unit edge entering the vertex and next is the unit edge leaving it.
            Vector3d previous = points[i] - points[(i + points.Length - 1) % points.Length], next = points[(i + 1) % points.Length] - points[i]; previous.Unitize(); next.Unitize();
            // On a counterclockwise outline, a negative cross product marks a concave corner.
            bool reentrant = Vector3d.CrossProduct(previous, next).Z < 0;
            // Concave corners take the root radius. The C outer corners 0, 1, 10 and 11 take
            // radius plus thickness, so each outer arc shares its centre with the inner bend and
            // the thickness stays constant.
            double joinRadius = p.Family == ProfileFamily.Rectangle ? 0
                : reentrant ? p.RadiusMetres / scale
                : p.Family == ProfileFamily.C && i is 0 or 1 or 10 or 11 ? (p.RadiusMetres + p.WebMetres) / scale
                : 0;
            // inset is where the arc starts on the incoming edge, and center[i] is where it ends
            // on the outgoing edge. diagonal is the arc's circle centre; adding (previous −
            // next)·r/√2, a vector of length r on right-angle corners, gives the arc midpoint. At
            // zero radius all three equal the vertex.
            arc[i] = joinRadius > tolerance; inset[i] = points[i] - previous * joinRadius; center[i] = points[i] + next * joinRadius; Point3d diagonal = points[i] - previous * joinRadius + next * joinRadius; apex[i] = diagonal + (previous - next) * (joinRadius / Math.Sqrt(2));
        }
        var section = new PolyCurve();
        try
        {
            for (int i = 0; i < points.Length; i++)
            {
                // Draws a line from the previous vertex's arc end to this vertex's arc start.
                // Without arcs this reproduces the plain polygon.
                section.Append(new Line(center[(i + points.Length - 1) % points.Length], inset[i]));
                if (arc[i]) section.Append(new Arc(inset[i], apex[i], center[i]));
            }
            // A failed transform throws, and the catch disposes the partly built curve on any
            // exception.
            return !section.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane)) ? throw new InvalidOperationException("Invalid section transform.") : section;
        }
        catch { section.Dispose(); throw; }
    }

    /// <summary>
    /// Tries, in order: a valid stored frame, the plane of a single flat Brep face, a planar
    /// surface, the extrusion's profile plane, and finally world XY.
    /// </summary>
    static Plane SourcePlane(RhinoObject obj, RhinoDoc document, double scale)
    {
        SourceFrame? frame = ReadConfiguration<SourceFrame>(obj.Attributes.GetUserString(FrameKey));
        if (frame is not null && TryPlane(frame, scale, out Plane stored)) return stored;
        GeometryBase geometry = obj.Geometry;
        if (geometry is Brep { Faces.Count: 1 } brep && brep.Faces[0].TryGetPlane(out Plane planar, document.ModelAbsoluteTolerance) && brep.GetBoundingBox(planar).Diagonal.Z <= document.ModelAbsoluteTolerance)
            return planar;
        if (geometry is Surface surface && surface.TryGetPlane(out planar, document.ModelAbsoluteTolerance)) return planar;
        if (geometry is Extrusion extrusion)
        {
            Plane profilePlane = extrusion.GetProfilePlane(0);
            if (profilePlane.IsValid) return profilePlane;
        }
        return Plane.WorldXY;
    }

    /// <summary>Deserializes viewer object metadata under a UTF-16 character ceiling.</summary>
    internal static T? ReadConfiguration<T>(string? text) where T : class
    {
        // Null, blank, or text longer than 16384 characters returns null without parsing.
        if (text is null || string.IsNullOrWhiteSpace(text) || text.Length > ConfigurationCharacterLimit) return null;
        // Nesting is limited to 16 levels. Only JsonException becomes null; other exceptions
        // propagate.
        try { return JsonSerializer.Deserialize<T>(text, new JsonSerializerOptions { MaxDepth = 16 }); } catch (JsonException) { return null; }
    }

    internal static bool TryPlane(SourceFrame frame, double scale, out Plane plane)
    {
        // Axes are used as stored; only the origin is converted from metres.
        var xa = new Vector3d(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z);
        var ya = new Vector3d(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z);
        var za = new Vector3d(frame.ZAxis.X, frame.ZAxis.Y, frame.ZAxis.Z);
        plane = new Plane(new Point3d(frame.OriginMetres.X / scale, frame.OriginMetres.Y / scale, frame.OriginMetres.Z / scale), xa, ya);
        // Axes must be unit length and orthogonal within 1e-8, and the stored Z must equal X × Y,
        // which rejects left-handed frames. The plane itself is built from X and Y only.
        return plane.IsValid && Math.Abs(xa.Length - 1) < 1e-8 && Math.Abs(ya.Length - 1) < 1e-8 && Math.Abs(za.Length - 1) < 1e-8 && Math.Abs(xa * ya) < 1e-8
            && Vector3d.Multiply(Vector3d.CrossProduct(xa, ya), za) > 0.99999999;
    }

    /// <summary>
    /// A point counts as a corner when each plane-space coordinate lies within tolerance of that
    /// axis's minimum or maximum.
    /// </summary>
    static bool IsCorner(Plane plane, BoundingBox bounds, Point3d point, double tolerance)
    {
        plane.RemapToPlaneSpace(point, out Point3d p);
        return Math.Min(Math.Abs(p.X - bounds.Min.X), Math.Abs(p.X - bounds.Max.X)) <= tolerance
            && Math.Min(Math.Abs(p.Y - bounds.Min.Y), Math.Abs(p.Y - bounds.Max.Y)) <= tolerance
            && Math.Min(Math.Abs(p.Z - bounds.Min.Z), Math.Abs(p.Z - bounds.Max.Z)) <= tolerance;
    }

    internal static bool ValidProfile(SourceProfile p, double tolerance)
    {
        // Every dimension must be finite, including the ones a family does not use.
        double[] values = [p.WidthMetres, p.DepthMetres, p.WebMetres, p.FlangeMetres, p.RadiusMetres, p.GirthMetres];
        return values.All(NumericCompatibility.IsFinite) && p.WidthMetres > tolerance && p.DepthMetres > tolerance && p.RadiusMetres >= 0
            && (p.Family == ProfileFamily.Rectangle || (p.WebMetres > tolerance && p.FlangeMetres > tolerance && p.WebMetres < p.WidthMetres && p.FlangeMetres * 2 < p.DepthMetres
                && p.RadiusMetres <= Math.Min((p.DepthMetres - 2 * p.FlangeMetres) / 2, (p.WidthMetres - p.WebMetres) / (p.Family == ProfileFamily.I ? 2 : 1))))
            && (p.Family != ProfileFamily.C || (p.WebMetres == p.FlangeMetres && p.GirthMetres > p.WebMetres && p.GirthMetres < p.DepthMetres / 2));
    }

    /// <summary>
    /// Points are scaled to metres, but Vector leaves directions unscaled.
    /// </summary>
    static Vertex3 Point(Point3d p, double scale) => new(p.X * scale, p.Y * scale, p.Z * scale);
    static Vertex3 Vector(Vector3d v) => new(v.X, v.Y, v.Z);
}
