// Replaces part of the Xbim toolkit (IFC4 kernel, product extension and shared building elements): written from this project's callers.
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.Kernel
{
    /// <summary>
    /// Declares the IFC4 kernel, spatial-structure and building-element entity classes as plain
    /// settable properties and item-set lists, each tagged with a Step attribute that lists
    /// attribute names. Links between objects are stored only on the relationship entities
    /// (aggregation, typing, property definition, containment, voids and fills, material
    /// association). The inverse properties on objects and elements hold nothing themselves: each
    /// read calls Inverse with a predicate that picks the relationships referencing this instance.
    /// </summary>
    public interface IfcDefinitionSelect { }
    public interface IfcPropertySetDefinitionSelect { }

    [Step("GlobalId OwnerHistory Name Description")]
    public abstract class IfcRoot : PersistEntity, IIfcRoot
    {
        public IfcGloballyUniqueId GlobalId { get; set; }
        public IfcLabel? Name { get; set; }
    }

    public abstract class IfcObjectDefinition : IfcRoot, IIfcObjectDefinition, IfcDefinitionSelect
    {
        public IEnumerable<IfcRelAssociates> HasAssociations => Inverse<IfcRelAssociates>(r => r.RelatedObjects.Contains(this));
        public IEnumerable<IfcRelAggregates> Decomposes => Inverse<IfcRelAggregates>(r => r.RelatedObjects.Contains(this));
        public IEnumerable<IfcRelAggregates> IsDecomposedBy => Inverse<IfcRelAggregates>(r => r.RelatingObject == this);
    }

    [Step("ObjectType")]
    public abstract class IfcObject : IfcObjectDefinition, IIfcObject
    {
        public IEnumerable<IfcRelDefinesByType> IsTypedBy => Inverse<IfcRelDefinesByType>(r => r.RelatedObjects.Contains(this));
        public IEnumerable<IfcRelDefinesByProperties> IsDefinedBy => Inverse<IfcRelDefinesByProperties>(r => r.RelatedObjects.Contains(this));
    }

    [Step("ObjectPlacement Representation")]
    public abstract class IfcProduct : IfcObject, IIfcProduct
    {
        public IfcObjectPlacement ObjectPlacement { get; set; } = null!;
        public IfcProductRepresentation Representation { get; set; } = null!;
    }

    /// <summary>The project with its context attributes (IfcContext) in schema order.</summary>
    [Step("ObjectType LongName Phase RepresentationContexts UnitsInContext")]
    public sealed class IfcProject : IfcObjectDefinition
    {
        /// <summary>
        /// Xbim's IfcContext takes any IfcRepresentationContext in this list. This stub only takes
        /// IfcGeometricRepresentationContext.
        /// </summary>
        public IItemSet<IfcGeometricRepresentationContext> RepresentationContexts { get; } = new ItemSet<IfcGeometricRepresentationContext>();
        public IfcUnitAssignment UnitsInContext { get; set; } = null!;
    }

    [Step("ApplicableOccurrence HasPropertySets")]
    public abstract class IfcTypeObject : IfcObjectDefinition, IIfcTypeObject { }

    /// <summary>Also carries IfcElementType's ElementType, since every type here is an element type.</summary>
    [Step("RepresentationMaps Tag ElementType")]
    public abstract class IfcTypeProduct : IfcTypeObject { }

    [Step("HasProperties")]
    public sealed class IfcPropertySet : IfcRoot, IIfcPropertySet, IfcPropertySetDefinitionSelect
    {
        public IItemSet<PropertyResource.IfcProperty> HasProperties { get; } = new ItemSet<PropertyResource.IfcProperty>();
    }

    [Step("RelatingObject RelatedObjects")]
    public sealed class IfcRelAggregates : IfcRoot
    {
        public IfcObjectDefinition RelatingObject { get; set; } = null!;
        public IItemSet<IfcObjectDefinition> RelatedObjects { get; } = new ItemSet<IfcObjectDefinition>();
    }

    [Step("RelatedObjects RelatingType")]
    public sealed class IfcRelDefinesByType : IfcRoot
    {
        public IItemSet<IfcObject> RelatedObjects { get; } = new ItemSet<IfcObject>();
        public IfcTypeObject RelatingType { get; set; } = null!;
    }

    [Step("RelatedObjects RelatingPropertyDefinition")]
    public sealed class IfcRelDefinesByProperties : IfcRoot
    {
        public IItemSet<IfcObjectDefinition> RelatedObjects { get; } = new ItemSet<IfcObjectDefinition>();
        public IfcPropertySetDefinitionSelect RelatingPropertyDefinition { get; set; } = null!;
    }

    [Step("RelatedObjects")]
    public abstract class IfcRelAssociates : IfcRoot
    {
        public IItemSet<IfcDefinitionSelect> RelatedObjects { get; } = new ItemSet<IfcDefinitionSelect>();
    }
}

namespace Xbim.Ifc4.ProductExtension
{
    [Step("Tag")]
    public abstract class IfcElement : IfcProduct, IIfcElement
    {
        public IEnumerable<IfcRelContainedInSpatialStructure> ContainedInStructure => Inverse<IfcRelContainedInSpatialStructure>(r => r.RelatedElements.Contains(this));
        public IEnumerable<IfcRelFillsElement> FillsVoids => Inverse<IfcRelFillsElement>(r => r.RelatedBuildingElement == this);
        public IEnumerable<IfcRelVoidsElement> HasOpenings => Inverse<IfcRelVoidsElement>(r => r.RelatingBuildingElement == this);
    }

    public abstract class IfcBuildingElement : IfcElement, IIfcBuildingElement { }

    public abstract class IfcFeatureElementSubtraction : IfcElement
    {
        /// <summary>
        /// Xbim's single-valued inverses return the first match. SingleOrDefault here throws
        /// InvalidOperationException if two IfcRelVoidsElement instances name the same opening.
        /// </summary>
        public IfcRelVoidsElement VoidsElements => Inverse<IfcRelVoidsElement>(r => r.RelatedOpeningElement == this).SingleOrDefault();
    }

    [Step("PredefinedType")]
    public sealed class IfcOpeningElement : IfcFeatureElementSubtraction, IIfcOpeningElement
    {
        public IfcOpeningElementTypeEnum? PredefinedType { get; set; }
    }

    /// <summary>With IfcSpatialStructureElement's CompositionType.</summary>
    [Step("LongName CompositionType")]
    public abstract class IfcSpatialElement : IfcProduct, IIfcSpatialElement { }

    [Step("RefLatitude RefLongitude RefElevation LandTitleNumber SiteAddress")]
    public sealed class IfcSite : IfcSpatialElement { }

    [Step("ElevationOfRefHeight ElevationOfTerrain BuildingAddress")]
    public sealed class IfcBuilding : IfcSpatialElement { }

    [Step("Elevation")]
    public sealed class IfcBuildingStorey : IfcSpatialElement, IIfcBuildingStorey
    {
        public IfcLengthMeasure? Elevation { get; set; }
    }

    [Step("RelatedElements RelatingStructure")]
    public sealed class IfcRelContainedInSpatialStructure : IfcRoot
    {
        public IItemSet<IfcProduct> RelatedElements { get; } = new ItemSet<IfcProduct>();
        public IfcSpatialElement RelatingStructure { get; set; } = null!;
    }

    [Step("RelatedElements RelatingStructure")]
    public sealed class IfcRelReferencedInSpatialStructure : IfcRoot
    {
        public IItemSet<IfcProduct> RelatedElements { get; } = new ItemSet<IfcProduct>();
        public IfcSpatialElement RelatingStructure { get; set; } = null!;
    }

    [Step("RelatingBuildingElement RelatedOpeningElement")]
    public sealed class IfcRelVoidsElement : IfcRoot
    {
        public IfcElement RelatingBuildingElement { get; set; } = null!;
        public IfcFeatureElementSubtraction RelatedOpeningElement { get; set; } = null!;
    }

    [Step("RelatingOpeningElement RelatedBuildingElement")]
    public sealed class IfcRelFillsElement : IfcRoot
    {
        public IfcOpeningElement RelatingOpeningElement { get; set; } = null!;
        public IfcElement RelatedBuildingElement { get; set; } = null!;
    }

    [Step("RelatingMaterial")]
    public sealed class IfcRelAssociatesMaterial : IfcRelAssociates, IIfcRelAssociatesMaterial
    {
        public IfcMaterialSelect RelatingMaterial { get; set; } = null!;
    }

    [Step("MethodOfMeasurement Quantities")]
    public sealed class IfcElementQuantity : IfcRoot, IfcPropertySetDefinitionSelect
    {
        public IItemSet<QuantityResource.IfcPhysicalQuantity> Quantities { get; } = new ItemSet<QuantityResource.IfcPhysicalQuantity>();
    }
}

namespace Xbim.Ifc4.SharedBldgElements
{
    using Xbim.Ifc4.ProductExtension;

    /// <summary>
    /// In Xbim, IfcBuildingElementProxy, IfcWall, IfcColumn and IfcBeam each have a nullable
    /// PredefinedType property. In this stub those four classes have no such property, although
    /// their Step attribute still names it.
    /// </summary>
    [Step("PredefinedType")] public sealed class IfcBuildingElementProxy : IfcBuildingElement, IIfcBuildingElementProxy { }
    [Step("PredefinedType")] public sealed class IfcWall : IfcBuildingElement, IIfcWall { }
    [Step("PredefinedType")] public sealed class IfcColumn : IfcBuildingElement, IIfcColumn { }
    [Step("PredefinedType")] public sealed class IfcBeam : IfcBuildingElement, IIfcBeam { }
    [Step("PredefinedType")] public sealed class IfcSlab : IfcBuildingElement, IIfcSlab { public IfcSlabTypeEnum? PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcCovering : IfcBuildingElement, IIfcCovering { public IfcCoveringTypeEnum? PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcRoof : IfcBuildingElement, IIfcRoof { public IfcRoofTypeEnum? PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcRamp : IfcBuildingElement, IIfcRamp { public IfcRampTypeEnum? PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcRampFlight : IfcBuildingElement, IIfcRampFlight { public IfcRampFlightTypeEnum? PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcStair : IfcBuildingElement { public IfcStairTypeEnum? PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcMember : IfcBuildingElement, IIfcMember { public IfcMemberTypeEnum? PredefinedType { get; set; } }

    [Step("NumberOfRisers NumberOfTreads RiserHeight TreadLength PredefinedType")]
    public sealed class IfcStairFlight : IfcBuildingElement, IIfcStairFlight
    {
        public IfcInteger? NumberOfRisers { get; set; }
        public IfcInteger? NumberOfTreads { get; set; }
        public IfcPositiveLengthMeasure? RiserHeight { get; set; }
        public IfcPositiveLengthMeasure? TreadLength { get; set; }
        public IfcStairFlightTypeEnum? PredefinedType { get; set; }
    }

    [Step("OverallHeight OverallWidth PredefinedType OperationType UserDefinedOperationType")]
    public sealed class IfcDoor : IfcBuildingElement, IIfcDoor
    {
        public IfcPositiveLengthMeasure? OverallHeight { get; set; }
        public IfcPositiveLengthMeasure? OverallWidth { get; set; }
        public IfcDoorTypeEnum? PredefinedType { get; set; }
        public IfcDoorTypeOperationEnum? OperationType { get; set; }
    }

    [Step("OverallHeight OverallWidth PredefinedType PartitioningType UserDefinedPartitioningType")]
    public sealed class IfcWindow : IfcBuildingElement, IIfcWindow
    {
        public IfcPositiveLengthMeasure? OverallHeight { get; set; }
        public IfcPositiveLengthMeasure? OverallWidth { get; set; }
        public IfcWindowTypeEnum? PredefinedType { get; set; }
        public IfcWindowTypePartitioningEnum? PartitioningType { get; set; }
        public IfcLabel? UserDefinedPartitioningType { get; set; }
    }

    [Step("PredefinedType")] public sealed class IfcWallType : IfcTypeProduct { public IfcWallTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcColumnType : IfcTypeProduct { public IfcColumnTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcBeamType : IfcTypeProduct { public IfcBeamTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcSlabType : IfcTypeProduct, IIfcSlabType { public IfcSlabTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcCoveringType : IfcTypeProduct, IIfcCoveringType { public IfcCoveringTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcRoofType : IfcTypeProduct, IIfcRoofType { public IfcRoofTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcRampType : IfcTypeProduct { public IfcRampTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcRampFlightType : IfcTypeProduct { public IfcRampFlightTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcStairType : IfcTypeProduct { public IfcStairTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcStairFlightType : IfcTypeProduct { public IfcStairFlightTypeEnum PredefinedType { get; set; } }
    [Step("PredefinedType")] public sealed class IfcMemberType : IfcTypeProduct { public IfcMemberTypeEnum PredefinedType { get; set; } }

    [Step("PredefinedType OperationType ParameterTakesPrecedence UserDefinedOperationType")]
    public sealed class IfcDoorType : IfcTypeProduct, IIfcDoorType
    {
        public IfcDoorTypeEnum PredefinedType { get; set; }
        public IfcDoorTypeOperationEnum OperationType { get; set; }
    }

    [Step("PredefinedType PartitioningType ParameterTakesPrecedence UserDefinedPartitioningType")]
    public sealed class IfcWindowType : IfcTypeProduct, IIfcWindowType
    {
        public IfcWindowTypeEnum PredefinedType { get; set; }
        public IfcWindowTypePartitioningEnum PartitioningType { get; set; }
        public IfcLabel? UserDefinedPartitioningType { get; set; }
    }
}
