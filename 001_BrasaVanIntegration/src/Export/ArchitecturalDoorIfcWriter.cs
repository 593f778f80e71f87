/*
 * Writes a door binding into an IFC4 model as an IfcDoor with placement, door type, materials and
 * body geometry, and checks a reopened door against its source binding. Write shares one
 * IfcRelDefinesByType per definition TypeId through the caller's dictionary, so the door type and
 * its materials are created only for the first door of each type, and later doors join that
 * relationship. Verify compares the type GlobalId, the operation on both door and type, and the
 * width and height, then hands the host, opening, level and part checks to
 * ArchitecturalFillIfcWriter.Verify.
 */
namespace BrasaVan.Integration.Export
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BrasaVan.Integration.Models;
    using Xbim.Ifc;
    using Xbim.Ifc4.GeometricConstraintResource;
    using Xbim.Ifc4.GeometricModelResource;
    using Xbim.Ifc4.GeometryResource;
    using Xbim.Ifc4.Interfaces;
    using Xbim.Ifc4.Kernel;
    using Xbim.Ifc4.MaterialResource;
    using Xbim.Ifc4.MeasureResource;
    using Xbim.Ifc4.ProductExtension;
    using Xbim.Ifc4.PropertyResource;
    using Xbim.Ifc4.QuantityResource;
    using Xbim.Ifc4.RepresentationResource;
    using Xbim.Ifc4.SharedBldgElements;
    using Xbim.Ifc4.UtilityResource;

    internal static class ArchitecturalDoorIfcWriter
    {
        internal static IfcDoor Write(
            IfcStore model,
            ArchitecturalDoorBinding door,
            IfcGeometricRepresentationContext context,
            IfcBuildingStorey storey,
            IDictionary<Guid, IfcRelDefinesByType> types)
        {
            var definition = door.Definition;
            // The operation is computed once so the door and its type get the same value, and an
            // unsupported operation throws before any instance is created.
            var operation = Operation(definition.Operation);
            var element = model.Instances.New<IfcDoor>(d =>
            {
                d.Name = definition.Name;
                d.PredefinedType = IfcDoorTypeEnum.DOOR;
                d.OperationType = operation;
                d.OverallWidth = door.Opening.WidthMetres;
                d.OverallHeight = door.Opening.HeightMetres;
                d.ObjectPlacement = ArchitecturalFillIfcWriter.Place(model, door.Placement, storey);
            });
            // The dictionary must be kept by the caller across all doors of the model; the type's
            // GlobalId is derived from TypeId, which is what Verify later compares.
            if (!types.TryGetValue(definition.TypeId, out var relationship))
            {
                var type = model.Instances.New<IfcDoorType>(t =>
                {
                    t.GlobalId = IfcGloballyUniqueId.ConvertToBase64(definition.TypeId);
                    t.Name = definition.TypeName;
                    t.PredefinedType = IfcDoorTypeEnum.DOOR;
                    t.OperationType = operation;
                });
                relationship = model.Instances.New<IfcRelDefinesByType>(r => r.RelatingType = type);
                // Type materials use each part's appearance, replaced by the TypeAppearances entry
                // for its role when one exists; parts with no entry keep their own appearance.
                ArchitecturalFillIfcWriter.AssignMaterials(
                    model,
                    type,
                    door.Parts.Select(part => definition.TypeAppearances is not null &&
                        definition.TypeAppearances.TryGetValue(part.Role, out var appearance)
                        ? part with { Appearance = appearance }
                        : part).ToArray(),
                    context);
                types.Add(definition.TypeId, relationship);
            }
            relationship.RelatedObjects.Add(element);
            // The occurrence gets materials from the unmodified parts and no context, unlike the
            // type above.
            ArchitecturalFillIfcWriter.AssignMaterials(model, element, door.Parts, null);
            ArchitecturalFillIfcWriter.WriteBody(model, element, context, door.Parts, true);
            return element;
        }

        internal static void Verify(IIfcBuildingElement element, ArchitecturalDoorBinding source)
        {
            var definition = source.Definition;
            if (element is IIfcDoor door)
            {
                // Single throws InvalidOperationException itself if the door has zero or several
                // typing relationships.
                var type = door.IsTypedBy.Single().RelatingType as IIfcDoorType;
                // A missing OverallWidth or OverallHeight counts as 0, so it passes only when the
                // source dimension is within 1e-9 metres of zero.
                if (type is not null &&
                    type.GlobalId == IfcGloballyUniqueId.ConvertToBase64(definition.TypeId) &&
                    door.OperationType == Operation(definition.Operation) &&
                    type.OperationType == Operation(definition.Operation) &&
                    Math.Abs((door.OverallWidth ?? 0) - source.Opening.WidthMetres) <= .000000001 &&
                    Math.Abs((door.OverallHeight ?? 0) - source.Opening.HeightMetres) <= .000000001)
                {
                    ArchitecturalFillIfcWriter.Verify(
                        door,
                        definition.HostId,
                        definition.OpeningId,
                        source.Level,
                        source.Parts);
                    return;
                }
            }
            // Reached when the element is not a door, its type is not a door type, or any
            // comparison fails.
            throw new InvalidOperationException("Reopened door has a different type, handing or aperture dimensions.");
        }

        /// <summary>
        /// DoubleSwing maps to DOUBLE_DOOR_SINGLE_SWING, and any other value throws.
        /// </summary>
        private static IfcDoorTypeOperationEnum Operation(ArchitecturalDoorOperation operation) => operation switch
        {
            ArchitecturalDoorOperation.SingleSwingLeft => IfcDoorTypeOperationEnum.SINGLE_SWING_LEFT,
            ArchitecturalDoorOperation.SingleSwingRight => IfcDoorTypeOperationEnum.SINGLE_SWING_RIGHT,
            ArchitecturalDoorOperation.DoubleSwing => IfcDoorTypeOperationEnum.DOUBLE_DOOR_SINGLE_SWING,
            _ => throw new InvalidOperationException("Unsupported door operation.")
        };
    }
}
