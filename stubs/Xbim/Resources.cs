// Replaces part of the Xbim toolkit (IFC4 geometry, representation, material, property and presentation resources): written from this project's callers.
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.RepresentationResource;

namespace Xbim.Ifc4.GeometryResource
{
    /// <summary>
    /// Declares the IFC4 geometry, placement, profile, representation, material, unit, property,
    /// quantity and presentation entities as classes with plain settable properties and item-set
    /// lists, each tagged with a Step attribute that lists attribute names. Points and directions
    /// are filled by SetXY or SetXYZ, which clear the list before adding, so calling them again
    /// replaces the coordinates. A product definition shape finds its shape aspects by calling
    /// Inverse with a reference-equality predicate on PartOfProductDefinitionShape.
    /// </summary>
    public interface IfcAxis2Placement { }
    public interface IfcTrimmingSelect { }

    /// <summary>
    /// Xbim's IfcRepresentationItem exposes StyledByItem and LayerAssignment inverses. This stub
    /// has neither, so a style is linked to an item only by setting IfcStyledItem.Item.
    /// </summary>
    public abstract class IfcRepresentationItem : PersistEntity, IIfcRepresentationItem { }

    [Step("Coordinates")]
    public sealed class IfcCartesianPoint : IfcRepresentationItem, IfcTrimmingSelect
    {
        public IItemSet<IfcLengthMeasure> Coordinates { get; } = new ItemSet<IfcLengthMeasure>();
        /// <summary>NaN where the point has no such coordinate.</summary>
        public double X => Coordinates.Count > 0 ? Coordinates[0] : double.NaN;
        public double Y => Coordinates.Count > 1 ? Coordinates[1] : double.NaN;
        public double Z => Coordinates.Count > 2 ? Coordinates[2] : double.NaN;
        public void SetXY(double x, double y) { Coordinates.Clear(); Coordinates.AddRange([x, y]); }
        public void SetXYZ(double x, double y, double z) { Coordinates.Clear(); Coordinates.AddRange([x, y, z]); }
    }

    [Step("DirectionRatios")]
    public sealed class IfcDirection : IfcRepresentationItem, IIfcDirection
    {
        public IItemSet<IfcReal> DirectionRatios { get; } = new ItemSet<IfcReal>();
        public void SetXYZ(double x, double y, double z) { DirectionRatios.Clear(); DirectionRatios.AddRange([x, y, z]); }
    }

    [Step("Location")]
    public abstract class IfcPlacement : IfcRepresentationItem
    {
        public IfcCartesianPoint Location { get; set; } = null!;
    }

    [Step("RefDirection")]
    public sealed class IfcAxis2Placement2D : IfcPlacement, IfcAxis2Placement { }

    [Step("Axis RefDirection")]
    public sealed class IfcAxis2Placement3D : IfcPlacement, IfcAxis2Placement, IIfcAxis2Placement3D
    {
        public IfcDirection Axis { get; set; } = null!;
        public IfcDirection RefDirection { get; set; } = null!;
    }

    public abstract class IfcCurve : IfcRepresentationItem, IIfcCurve { }

    [Step("Points")]
    public sealed class IfcPolyline : IfcCurve, IIfcPolyline
    {
        public IItemSet<IfcCartesianPoint> Points { get; } = new ItemSet<IfcCartesianPoint>();
    }

    [Step("BasisCurve Trim1 Trim2 SenseAgreement MasterRepresentation")]
    public sealed class IfcTrimmedCurve : IfcCurve, IIfcTrimmedCurve
    {
        public IfcCurve BasisCurve { get; set; } = null!;
        public IItemSet<IfcTrimmingSelect> Trim1 { get; } = new ItemSet<IfcTrimmingSelect>();
        public IItemSet<IfcTrimmingSelect> Trim2 { get; } = new ItemSet<IfcTrimmingSelect>();
        public IfcBoolean SenseAgreement { get; set; }
        public IfcTrimmingPreference MasterRepresentation { get; set; }
    }

    [Step("Position")]
    public abstract class IfcConic : IfcCurve
    {
        public IfcAxis2Placement Position { get; set; } = null!;
    }

    [Step("Radius")]
    public sealed class IfcCircle : IfcConic, IIfcCircle
    {
        public IfcPositiveLengthMeasure Radius { get; set; }
    }

    [Step("Segments SelfIntersect")]
    public sealed class IfcCompositeCurve : IfcCurve, IIfcCompositeCurve
    {
        public IItemSet<IfcCompositeCurveSegment> Segments { get; } = new ItemSet<IfcCompositeCurveSegment>();
        public IfcLogical SelfIntersect { get; set; }
    }

    [Step("Transition SameSense ParentCurve")]
    public sealed class IfcCompositeCurveSegment : IfcRepresentationItem
    {
        public IfcTransitionCode Transition { get; set; }
        public IfcBoolean SameSense { get; set; }
        public IfcCurve ParentCurve { get; set; } = null!;
    }

    [Step("CoordList")]
    public sealed class IfcCartesianPointList3D : IfcRepresentationItem
    {
        public IItemSet<IItemSet<IfcLengthMeasure>> CoordList { get; } = new ItemSet<IItemSet<IfcLengthMeasure>>();
    }
}

namespace Xbim.Ifc4.GeometricConstraintResource
{
    public abstract class IfcObjectPlacement : PersistEntity { }

    [Step("PlacementRelTo RelativePlacement")]
    public sealed class IfcLocalPlacement : IfcObjectPlacement, IIfcLocalPlacement
    {
        public IfcObjectPlacement PlacementRelTo { get; set; } = null!;
        public IfcAxis2Placement RelativePlacement { get; set; } = null!;
    }
}

namespace Xbim.Ifc4.GeometricModelResource
{
    [Step("SweptArea Position ExtrudedDirection Depth")]
    public sealed class IfcExtrudedAreaSolid : IfcRepresentationItem, IIfcExtrudedAreaSolid
    {
        public IfcProfileDef SweptArea { get; set; } = null!;
        public IfcAxis2Placement3D Position { get; set; } = null!;
        public IfcDirection ExtrudedDirection { get; set; } = null!;
        public IfcPositiveLengthMeasure Depth { get; set; }
    }

    [Step("Coordinates Normals Closed CoordIndex PnIndex")]
    public sealed class IfcTriangulatedFaceSet : IfcRepresentationItem, IIfcTriangulatedFaceSet
    {
        public IfcCartesianPointList3D Coordinates { get; set; } = null!;
        public IfcBoolean? Closed { get; set; }
        public IItemSet<IItemSet<IfcPositiveInteger>> CoordIndex { get; } = new ItemSet<IItemSet<IfcPositiveInteger>>();
    }
}

namespace Xbim.Ifc4.ProfileResource
{
    [Step("ProfileType ProfileName")]
    public abstract class IfcProfileDef : PersistEntity, IIfcProfileDef
    {
        public IfcProfileTypeEnum ProfileType { get; set; }
    }

    [Step("OuterCurve")]
    public class IfcArbitraryClosedProfileDef : IfcProfileDef, IIfcArbitraryClosedProfileDef
    {
        public IfcCurve OuterCurve { get; set; } = null!;
    }

    [Step("InnerCurves")]
    public sealed class IfcArbitraryProfileDefWithVoids : IfcArbitraryClosedProfileDef, IIfcArbitraryProfileDefWithVoids
    {
        public IItemSet<IfcCurve> InnerCurves { get; } = new ItemSet<IfcCurve>();
    }

    [Step("Position")]
    public abstract class IfcParameterizedProfileDef : IfcProfileDef, IIfcParameterizedProfileDef
    {
        public IfcAxis2Placement2D Position { get; set; } = null!;
    }

    [Step("XDim YDim")]
    public sealed class IfcRectangleProfileDef : IfcParameterizedProfileDef, IIfcRectangleProfileDef
    {
        public IfcPositiveLengthMeasure XDim { get; set; }
        public IfcPositiveLengthMeasure YDim { get; set; }
    }

    [Step("OverallWidth OverallDepth WebThickness FlangeThickness FilletRadius FlangeEdgeRadius FlangeSlope")]
    public sealed class IfcIShapeProfileDef : IfcParameterizedProfileDef, IIfcIShapeProfileDef
    {
        public IfcPositiveLengthMeasure OverallWidth { get; set; }
        public IfcPositiveLengthMeasure OverallDepth { get; set; }
        public IfcPositiveLengthMeasure WebThickness { get; set; }
        public IfcPositiveLengthMeasure FlangeThickness { get; set; }
        public IfcNonNegativeLengthMeasure? FilletRadius { get; set; }
    }

    [Step("Depth FlangeWidth WebThickness FlangeThickness FilletRadius EdgeRadius FlangeSlope")]
    public sealed class IfcUShapeProfileDef : IfcParameterizedProfileDef, IIfcUShapeProfileDef
    {
        public IfcPositiveLengthMeasure Depth { get; set; }
        public IfcPositiveLengthMeasure FlangeWidth { get; set; }
        public IfcPositiveLengthMeasure WebThickness { get; set; }
        public IfcPositiveLengthMeasure FlangeThickness { get; set; }
        public IfcNonNegativeLengthMeasure? FilletRadius { get; set; }
        public IfcNonNegativeLengthMeasure? EdgeRadius { get; set; }
    }

    [Step("Depth Width WallThickness Girth InternalFilletRadius")]
    public sealed class IfcCShapeProfileDef : IfcParameterizedProfileDef, IIfcCShapeProfileDef
    {
        public IfcPositiveLengthMeasure Depth { get; set; }
        public IfcPositiveLengthMeasure Width { get; set; }
        public IfcPositiveLengthMeasure WallThickness { get; set; }
        public IfcPositiveLengthMeasure Girth { get; set; }
        public IfcNonNegativeLengthMeasure? InternalFilletRadius { get; set; }
    }
}

namespace Xbim.Ifc4.RepresentationResource
{
    public interface IfcProductRepresentationSelect { }

    /// <summary>With IfcRepresentationContext's attributes, the only context kind written.</summary>
    [Step("ContextIdentifier ContextType CoordinateSpaceDimension Precision WorldCoordinateSystem TrueNorth")]
    public sealed class IfcGeometricRepresentationContext : PersistEntity
    {
        public IfcLabel? ContextIdentifier { get; set; }
        public IfcLabel? ContextType { get; set; }
        public long CoordinateSpaceDimension { get; set; }
        public double? Precision { get; set; }
        public IfcAxis2Placement WorldCoordinateSystem { get; set; } = null!;
    }

    [Step("ContextOfItems RepresentationIdentifier RepresentationType Items")]
    public abstract class IfcRepresentation : PersistEntity
    {
        public IfcGeometricRepresentationContext ContextOfItems { get; set; } = null!;
        public IfcLabel? RepresentationIdentifier { get; set; }
        public IfcLabel? RepresentationType { get; set; }
        public IItemSet<IfcRepresentationItem> Items { get; } = new ItemSet<IfcRepresentationItem>();
    }

    public abstract class IfcShapeModel : IfcRepresentation { }
    public sealed class IfcShapeRepresentation : IfcShapeModel { }
    public sealed class IfcStyledRepresentation : IfcRepresentation { }

    [Step("Name Description Representations")]
    public abstract class IfcProductRepresentation : PersistEntity
    {
        public IItemSet<IfcRepresentation> Representations { get; } = new ItemSet<IfcRepresentation>();
    }

    public sealed class IfcProductDefinitionShape : IfcProductRepresentation, IIfcProductDefinitionShape, IfcProductRepresentationSelect
    {
        public IEnumerable<IfcShapeAspect> HasShapeAspects => Inverse<IfcShapeAspect>(a => a.PartOfProductDefinitionShape == (object)this);
    }

    [Step("RepresentedMaterial")]
    public sealed class IfcMaterialDefinitionRepresentation : IfcProductRepresentation
    {
        public IfcMaterial RepresentedMaterial { get; set; } = null!;
    }

    [Step("ShapeRepresentations Name Description ProductDefinitional PartOfProductDefinitionShape")]
    public sealed class IfcShapeAspect : PersistEntity
    {
        public IItemSet<IfcShapeModel> ShapeRepresentations { get; } = new ItemSet<IfcShapeModel>();
        public IfcLabel? Name { get; set; }
        public IfcLogical ProductDefinitional { get; set; }
        public IfcProductRepresentationSelect PartOfProductDefinitionShape { get; set; } = null!;
    }
}

namespace Xbim.Ifc4.MaterialResource
{
    public interface IfcMaterialSelect { }

    [Step("Name Description Category")]
    public sealed class IfcMaterial : PersistEntity, IfcMaterialSelect
    {
        public IfcLabel Name { get; set; }
        public IfcLabel? Category { get; set; }
    }

    [Step("Material LayerThickness IsVentilated Name Description Category Priority")]
    public sealed class IfcMaterialLayer : PersistEntity
    {
        public IfcMaterial Material { get; set; } = null!;
        public IfcNonNegativeLengthMeasure LayerThickness { get; set; }
        public IfcLabel? Name { get; set; }
    }

    [Step("MaterialLayers LayerSetName Description")]
    public sealed class IfcMaterialLayerSet : PersistEntity, IfcMaterialSelect
    {
        public IItemSet<IfcMaterialLayer> MaterialLayers { get; } = new ItemSet<IfcMaterialLayer>();
    }

    [Step("ForLayerSet LayerSetDirection DirectionSense OffsetFromReferenceLine ReferenceExtent")]
    public sealed class IfcMaterialLayerSetUsage : PersistEntity, IfcMaterialSelect, IIfcMaterialLayerSetUsage
    {
        public IfcMaterialLayerSet ForLayerSet { get; set; } = null!;
        public IfcLayerSetDirectionEnum LayerSetDirection { get; set; }
        public IfcDirectionSenseEnum DirectionSense { get; set; }
        public IfcLengthMeasure OffsetFromReferenceLine { get; set; }
    }

    [Step("Name Description MaterialConstituents")]
    public sealed class IfcMaterialConstituentSet : PersistEntity, IfcMaterialSelect
    {
        public IfcText? Description { get; set; }
        public IOptionalItemSet<IfcMaterialConstituent> MaterialConstituents { get; } = new ItemSet<IfcMaterialConstituent>();
    }

    [Step("Name Description Material Fraction Category")]
    public sealed class IfcMaterialConstituent : PersistEntity
    {
        public IfcLabel? Name { get; set; }
        public IfcMaterial Material { get; set; } = null!;
    }
}

namespace Xbim.Ifc4.MeasureResource
{
    [Step("*Dimensions UnitType Prefix Name")]
    public sealed class IfcSIUnit : PersistEntity
    {
        public IfcUnitEnum UnitType { get; set; }
        public IfcSIUnitName Name { get; set; }
    }

    [Step("Units")]
    public sealed class IfcUnitAssignment : PersistEntity
    {
        /// <summary>
        /// Xbim's Units list takes any IfcUnit select value, such as derived or monetary units.
        /// This stub only accepts IfcSIUnit.
        /// </summary>
        public IItemSet<IfcSIUnit> Units { get; } = new ItemSet<IfcSIUnit>();
    }
}

namespace Xbim.Ifc4.PropertyResource
{
    [Step("Name Description")]
    public abstract class IfcProperty : PersistEntity
    {
        public IfcIdentifier Name { get; set; }
    }

    [Step("NominalValue Unit")]
    public sealed class IfcPropertySingleValue : IfcProperty, IIfcPropertySingleValue
    {
        public IfcValue NominalValue { get; set; } = null!;
    }
}

namespace Xbim.Ifc4.QuantityResource
{
    [Step("Name Description")]
    public abstract class IfcPhysicalQuantity : PersistEntity
    {
        public IfcLabel Name { get; set; }
    }

    /// <summary>With IfcPhysicalSimpleQuantity's Unit.</summary>
    [Step("Unit LengthValue Formula")]
    public sealed class IfcQuantityLength : IfcPhysicalQuantity
    {
        public IfcLengthMeasure LengthValue { get; set; }
    }

    [Step("HasQuantities Discrimination Quality Usage")]
    public sealed class IfcPhysicalComplexQuantity : IfcPhysicalQuantity
    {
        public IItemSet<IfcPhysicalQuantity> HasQuantities { get; } = new ItemSet<IfcPhysicalQuantity>();
        public IfcLabel Discrimination { get; set; }
    }
}

namespace Xbim.Ifc4.PresentationAppearanceResource
{
    public interface IfcStyleAssignmentSelect { }
    public interface IfcSurfaceStyleElementSelect { }

    [Step("Item Styles Name")]
    public sealed class IfcStyledItem : IfcRepresentationItem
    {
        public IfcRepresentationItem Item { get; set; } = null!;
        public IItemSet<IfcStyleAssignmentSelect> Styles { get; } = new ItemSet<IfcStyleAssignmentSelect>();
    }

    /// <summary>With IfcPresentationStyle's Name.</summary>
    [Step("Name Side Styles")]
    public sealed class IfcSurfaceStyle : PersistEntity, IfcStyleAssignmentSelect
    {
        public IfcSurfaceSide Side { get; set; }
        public IItemSet<IfcSurfaceStyleElementSelect> Styles { get; } = new ItemSet<IfcSurfaceStyleElementSelect>();
    }

    /// <summary>With IfcSurfaceStyleShading's SurfaceColour and Transparency.</summary>
    [Step("SurfaceColour Transparency DiffuseColour TransmissionColour DiffuseTransmissionColour ReflectionColour SpecularColour SpecularHighlight ReflectanceMethod")]
    public sealed class IfcSurfaceStyleRendering : PersistEntity, IfcSurfaceStyleElementSelect
    {
        public IfcColourRgb SurfaceColour { get; set; } = null!;
        public IfcNormalisedRatioMeasure? Transparency { get; set; }
        public IfcReflectanceMethodEnum ReflectanceMethod { get; set; }
    }

    [Step("Name Red Green Blue")]
    public sealed class IfcColourRgb : PersistEntity
    {
        public IfcNormalisedRatioMeasure Red { get; set; }
        public IfcNormalisedRatioMeasure Green { get; set; }
        public IfcNormalisedRatioMeasure Blue { get; set; }
    }
}
