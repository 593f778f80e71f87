// Replaces part of the Xbim toolkit (IFC4 enumerations and the interfaces the checks read): written from this project's callers.
using Xbim.Common;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.Interfaces
{
    /// <summary>
    /// Each enumeration keeps only the members this project uses, where IFC4 defines many more:
    /// IfcWallTypeEnum, for one, also has SHEAR, PARAPET, USERDEFINED and NOTDEFINED, and
    /// IfcDirectionSenseEnum also has NEGATIVE.
    /// </summary>
    public enum IfcBeamTypeEnum { BEAM }
    public enum IfcColumnTypeEnum { COLUMN }
    public enum IfcCoveringTypeEnum { CEILING, ROOFING }
    public enum IfcDirectionSenseEnum { POSITIVE }
    public enum IfcDoorTypeEnum { DOOR }
    public enum IfcDoorTypeOperationEnum { SINGLE_SWING_LEFT, SINGLE_SWING_RIGHT, DOUBLE_DOOR_SINGLE_SWING }
    public enum IfcLayerSetDirectionEnum { AXIS2, AXIS3 }
    public enum IfcMemberTypeEnum { STRINGER }
    public enum IfcOpeningElementTypeEnum { OPENING, RECESS }
    public enum IfcProfileTypeEnum { AREA }
    public enum IfcRampFlightTypeEnum { STRAIGHT }
    public enum IfcRampTypeEnum { STRAIGHT_RUN_RAMP, NOTDEFINED }
    public enum IfcReflectanceMethodEnum { NOTDEFINED }
    public enum IfcRoofTypeEnum { FLAT_ROOF, SHED_ROOF, NOTDEFINED }
    public enum IfcSlabTypeEnum { FLOOR, ROOF, LANDING }
    public enum IfcStairFlightTypeEnum { STRAIGHT }
    public enum IfcStairTypeEnum { STRAIGHT_RUN_STAIR, HALF_TURN_STAIR }
    public enum IfcSurfaceSide { BOTH }
    public enum IfcTransitionCode { CONTINUOUS }
    public enum IfcTrimmingPreference { CARTESIAN }
    public enum IfcWallTypeEnum { STANDARD }
    public enum IfcWindowTypeEnum { WINDOW }
    public enum IfcWindowTypePartitioningEnum { SINGLE_PANEL, DOUBLE_PANEL_VERTICAL, DOUBLE_PANEL_HORIZONTAL, USERDEFINED }
    public enum IfcUnitEnum { LENGTHUNIT }
    public enum IfcSIUnitName { METRE }

    /// <summary>
    /// These interfaces declare only the attributes the checks read, and return the stub's concrete
    /// Ifc4 classes where Xbim's interfaces return interfaces: IIfcRoot here lacks OwnerHistory and
    /// Description, and IIfcProduct's ObjectPlacement is an IfcObjectPlacement rather than an
    /// IIfcObjectPlacement.
    /// </summary>
    public interface IIfcRoot : IPersistEntity { IfcGloballyUniqueId GlobalId { get; } IfcLabel? Name { get; } }
    public interface IIfcObjectDefinition : IIfcRoot
    {
        IEnumerable<IfcRelAssociates> HasAssociations { get; }
        IEnumerable<IfcRelAggregates> Decomposes { get; }
        IEnumerable<IfcRelAggregates> IsDecomposedBy { get; }
    }
    public interface IIfcObject : IIfcObjectDefinition { IEnumerable<IfcRelDefinesByType> IsTypedBy { get; } IEnumerable<IfcRelDefinesByProperties> IsDefinedBy { get; } }
    public interface IIfcProduct : IIfcObject { IfcObjectPlacement ObjectPlacement { get; } IfcProductRepresentation Representation { get; } }
    public interface IIfcElement : IIfcProduct
    {
        IEnumerable<IfcRelContainedInSpatialStructure> ContainedInStructure { get; }
        IEnumerable<IfcRelFillsElement> FillsVoids { get; }
        IEnumerable<IfcRelVoidsElement> HasOpenings { get; }
    }
    public interface IIfcBuildingElement : IIfcElement { }
    public interface IIfcBuildingElementProxy : IIfcBuildingElement { }
    public interface IIfcWall : IIfcBuildingElement { }
    public interface IIfcColumn : IIfcBuildingElement { }
    public interface IIfcBeam : IIfcBuildingElement { }
    public interface IIfcSlab : IIfcBuildingElement { IfcSlabTypeEnum? PredefinedType { get; } }
    public interface IIfcCovering : IIfcBuildingElement { IfcCoveringTypeEnum? PredefinedType { get; } }
    public interface IIfcRoof : IIfcBuildingElement { IfcRoofTypeEnum? PredefinedType { get; } }
    public interface IIfcRamp : IIfcBuildingElement { IfcRampTypeEnum? PredefinedType { get; } }
    public interface IIfcRampFlight : IIfcBuildingElement { IfcRampFlightTypeEnum? PredefinedType { get; } }
    public interface IIfcMember : IIfcBuildingElement { IfcMemberTypeEnum? PredefinedType { get; } }
    public interface IIfcStairFlight : IIfcBuildingElement
    {
        IfcInteger? NumberOfRisers { get; }
        IfcInteger? NumberOfTreads { get; }
        IfcPositiveLengthMeasure? RiserHeight { get; }
        IfcPositiveLengthMeasure? TreadLength { get; }
    }
    public interface IIfcDoor : IIfcBuildingElement
    {
        IfcPositiveLengthMeasure? OverallHeight { get; }
        IfcPositiveLengthMeasure? OverallWidth { get; }
        IfcDoorTypeOperationEnum? OperationType { get; }
    }
    public interface IIfcWindow : IIfcBuildingElement { IfcPositiveLengthMeasure? OverallHeight { get; } IfcPositiveLengthMeasure? OverallWidth { get; } }
    public interface IIfcOpeningElement : IIfcElement { IfcOpeningElementTypeEnum? PredefinedType { get; } }
    public interface IIfcSpatialElement : IIfcProduct { }
    public interface IIfcBuildingStorey : IIfcSpatialElement { IfcLengthMeasure? Elevation { get; } }
    public interface IIfcTypeObject : IIfcObjectDefinition { }
    public interface IIfcSlabType : IIfcTypeObject { IfcSlabTypeEnum PredefinedType { get; } }
    public interface IIfcCoveringType : IIfcTypeObject { IfcCoveringTypeEnum PredefinedType { get; } }
    public interface IIfcRoofType : IIfcTypeObject { IfcRoofTypeEnum PredefinedType { get; } }
    public interface IIfcDoorType : IIfcTypeObject { IfcDoorTypeOperationEnum OperationType { get; } }
    public interface IIfcWindowType : IIfcTypeObject { IfcWindowTypePartitioningEnum PartitioningType { get; } }
    public interface IIfcRelAssociatesMaterial : IIfcRoot { IfcMaterialSelect RelatingMaterial { get; } }
    public interface IIfcPropertySet : IIfcRoot { IItemSet<IfcProperty> HasProperties { get; } }
    /// <summary>
    /// Derives straight from IPersistEntity here, not from the property interfaces as in IFC4, and
    /// lacks the Unit attribute.
    /// </summary>
    public interface IIfcPropertySingleValue : IPersistEntity { IfcIdentifier Name { get; } IfcValue NominalValue { get; } }
    public interface IIfcMaterialLayerSetUsage : IPersistEntity
    {
        IfcMaterialLayerSet ForLayerSet { get; }
        IfcLayerSetDirectionEnum LayerSetDirection { get; }
        IfcDirectionSenseEnum DirectionSense { get; }
        IfcLengthMeasure OffsetFromReferenceLine { get; }
    }
    public interface IIfcProductDefinitionShape : IPersistEntity { IItemSet<IfcRepresentation> Representations { get; } IEnumerable<IfcShapeAspect> HasShapeAspects { get; } }
    public interface IIfcLocalPlacement : IPersistEntity { IfcObjectPlacement PlacementRelTo { get; } IfcAxis2Placement RelativePlacement { get; } }
    public interface IIfcAxis2Placement3D : IPersistEntity { IfcCartesianPoint Location { get; } IfcDirection Axis { get; } IfcDirection RefDirection { get; } }
    public interface IIfcDirection : IPersistEntity { IItemSet<IfcReal> DirectionRatios { get; } }
    public interface IIfcRepresentationItem : IPersistEntity { }
    public interface IIfcExtrudedAreaSolid : IIfcRepresentationItem
    {
        IfcProfileDef SweptArea { get; }
        IfcAxis2Placement3D Position { get; }
        IfcDirection ExtrudedDirection { get; }
        IfcPositiveLengthMeasure Depth { get; }
    }
    public interface IIfcTriangulatedFaceSet : IIfcRepresentationItem { IItemSet<IItemSet<IfcPositiveInteger>> CoordIndex { get; } }
    public interface IIfcCurve : IIfcRepresentationItem { }
    public interface IIfcPolyline : IIfcCurve { IItemSet<IfcCartesianPoint> Points { get; } }
    public interface IIfcCompositeCurve : IIfcCurve { IItemSet<IfcCompositeCurveSegment> Segments { get; } }
    public interface IIfcTrimmedCurve : IIfcCurve { IfcCurve BasisCurve { get; } }
    public interface IIfcCircle : IIfcCurve { IfcPositiveLengthMeasure Radius { get; } }
    public interface IIfcProfileDef : IPersistEntity { }
    public interface IIfcArbitraryClosedProfileDef : IIfcProfileDef { IfcCurve OuterCurve { get; } }
    public interface IIfcArbitraryProfileDefWithVoids : IIfcArbitraryClosedProfileDef { IItemSet<IfcCurve> InnerCurves { get; } }
    public interface IIfcParameterizedProfileDef : IIfcProfileDef { IfcAxis2Placement2D Position { get; } }
    public interface IIfcRectangleProfileDef : IIfcParameterizedProfileDef { IfcPositiveLengthMeasure XDim { get; } IfcPositiveLengthMeasure YDim { get; } }
    /// <summary>
    /// Derives straight from IIfcProfileDef, so it has no Position, as do the U- and C-shape
    /// interfaces below; in IFC4 all three are parameterized profiles, which carry one.
    /// </summary>
    public interface IIfcIShapeProfileDef : IIfcProfileDef
    {
        IfcPositiveLengthMeasure OverallWidth { get; }
        IfcPositiveLengthMeasure OverallDepth { get; }
        IfcPositiveLengthMeasure WebThickness { get; }
        IfcPositiveLengthMeasure FlangeThickness { get; }
        IfcNonNegativeLengthMeasure? FilletRadius { get; }
    }
    public interface IIfcUShapeProfileDef : IIfcProfileDef
    {
        IfcPositiveLengthMeasure Depth { get; }
        IfcPositiveLengthMeasure FlangeWidth { get; }
        IfcPositiveLengthMeasure WebThickness { get; }
        IfcPositiveLengthMeasure FlangeThickness { get; }
        IfcNonNegativeLengthMeasure? FilletRadius { get; }
    }
    public interface IIfcCShapeProfileDef : IIfcProfileDef
    {
        IfcPositiveLengthMeasure Depth { get; }
        IfcPositiveLengthMeasure Width { get; }
        IfcPositiveLengthMeasure WallThickness { get; }
        IfcPositiveLengthMeasure Girth { get; }
        IfcNonNegativeLengthMeasure? InternalFilletRadius { get; }
    }
}
