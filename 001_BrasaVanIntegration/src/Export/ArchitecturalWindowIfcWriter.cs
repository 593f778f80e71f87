/*
 * Writes one window occurrence and links it to a window type that is shared by type id, then
 * checks a reopened window against its source binding. Write creates the occurrence, creates and
 * caches the type only on the first use of its id, and assigns materials and body geometry to the
 * occurrence. Partition maps the source partition to the IFC enumeration for both Write and
 * Verify, so a partition written one way is compared the same way on reopening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces; using Xbim.Ifc4.Kernel; using Xbim.Ifc4.UtilityResource; using Xbim.Ifc4.MaterialResource; using Xbim.Ifc4.ProductExtension; using Xbim.Ifc4.PropertyResource; using Xbim.Ifc4.RepresentationResource; using Xbim.Ifc4.SharedBldgElements;
using BrasaVan.Integration.Models;
namespace BrasaVan.Integration.Export;

/// <summary>Writes one editable window and one occurrence of its aperture type.</summary>
internal static class ArchitecturalWindowIfcWriter
{
    internal static IfcWindow Write(IfcStore model, ArchitecturalWindowBinding window,
        IfcGeometricRepresentationContext context,
        IfcBuildingStorey storey,
        IDictionary<Guid, IfcRelDefinesByType> types)
    {
        ArchitecturalWindow definition = window.Definition;
        IfcWindow element = model.Instances.New<IfcWindow>(w =>
        {
            w.Name = definition.Name; w.PredefinedType = IfcWindowTypeEnum.WINDOW;
            w.PartitioningType = Partition(definition.Partition);
            // The double-hung double case has no IFC enumeration value, so it maps to USERDEFINED
            // and the label is stored as text.
            if (definition.Partition == ArchitecturalWindowPartition.DoubleHungDouble)
                w.UserDefinedPartitioningType = "Double-hung double";
            w.OverallWidth = window.Opening.WidthMetres;
            w.OverallHeight = window.Opening.HeightMetres;
            w.ObjectPlacement = ArchitecturalFillIfcWriter.Place(model,
                window.Placement, storey);
        });
        // The caller-owned dictionary holds one type relationship per type id, so later windows of
        // the same type join the existing relationship.
        if (!types.TryGetValue(definition.TypeId, out var assignment))
        {
            IfcWindowType type = model.Instances.New<IfcWindowType>(t =>
            {
                // The GlobalId comes from the type id, which lets Verify recompute it and compare.
                t.GlobalId = IfcGloballyUniqueId.ConvertToBase64(definition.TypeId);
                t.Name = definition.TypeName; t.PredefinedType = IfcWindowTypeEnum.WINDOW;
                t.PartitioningType = Partition(definition.Partition);
                if (definition.Partition == ArchitecturalWindowPartition.DoubleHungDouble)
                    t.UserDefinedPartitioningType = "Double-hung double";
            });
            assignment = model.Instances.New<IfcRelDefinesByType>(r => r.RelatingType = type);
            // Type materials take the type-level frame appearance for parts with role "Frame" and
            // the glazing appearance for every other role, falling back to each part's own
            // appearance when the type value is null.
            ArchitecturalFillIfcWriter.AssignMaterials(model, type,
                window.Parts.Select(part => part with
                {
                    Appearance = (part.Role == "Frame"
                        ? definition.TypeFrameAppearance
                        : definition.TypeGlazingAppearance) ?? part.Appearance
                }).ToArray(), context);
            types.Add(definition.TypeId, assignment);
        }
        assignment.RelatedObjects.Add(element);
        // Occurrence materials keep each part's own appearance and pass no representation context,
        // unlike the type.
        ArchitecturalFillIfcWriter.AssignMaterials(model, element, window.Parts, null);
        ArchitecturalFillIfcWriter.WriteBody(model, element, context, window.Parts, true);
        return element;
    }

    private static IfcWindowTypePartitioningEnum Partition(
        ArchitecturalWindowPartition value) => value switch
        {
            ArchitecturalWindowPartition.Single => IfcWindowTypePartitioningEnum.SINGLE_PANEL,
            ArchitecturalWindowPartition.DoubleVertical => IfcWindowTypePartitioningEnum.DOUBLE_PANEL_VERTICAL,
            ArchitecturalWindowPartition.DoubleHorizontal => IfcWindowTypePartitioningEnum.DOUBLE_PANEL_HORIZONTAL,
            ArchitecturalWindowPartition.DoubleHungDouble => IfcWindowTypePartitioningEnum.USERDEFINED,
            _ => throw new InvalidOperationException("Unsupported window partition.")
        };

    internal static void Verify(IIfcBuildingElement element,
        ArchitecturalWindowBinding source)
    {
        ArchitecturalWindow original = source.Definition;
        // IsTypedBy must hold exactly one relationship or Single throws. A missing overall width
        // or height is read as 0, so it fails against any aperture larger than the 1e-9 tolerance.
        if (element is not IIfcWindow window || window.IsTypedBy.Single().RelatingType
            is not IIfcWindowType type || type.GlobalId
            != IfcGloballyUniqueId.ConvertToBase64(original.TypeId)
            || type.PartitioningType != Partition(original.Partition)
            || Math.Abs((double)(window.OverallWidth ?? 0.0) - source.Opening.WidthMetres) > 1e-9
            || Math.Abs((double)(window.OverallHeight ?? 0.0) - source.Opening.HeightMetres) > 1e-9)
            throw new InvalidOperationException(
                "Reopened window has a different type or aperture dimensions.");
        // Host, opening, level and part checks are handed to the shared fill verification.
        ArchitecturalFillIfcWriter.Verify(window, original.HostId, original.OpeningId,
            source.Level, source.Parts);
    }
}
