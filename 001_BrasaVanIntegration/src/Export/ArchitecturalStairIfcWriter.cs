/*
 * Writes an architectural stair into an IFC4 model as an IfcStair assembly with flight, landing
 * and stringer parts, and checks reopened parts against their source. WriteAssembly creates the
 * stair with its marker property set, type, base-storey containment and optional upper-storey
 * reference, and returns an empty aggregation relation. WritePart then adds one product per
 * binding to that relation, so it must run after WriteAssembly for the same stair. Parts share
 * type relations through the caller's dictionary keyed by part type id. Verify reads a product
 * back and throws when its role facts, parent stair or type no longer match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;
using Xbim.Ifc4.PropertyResource;

namespace BrasaVan.Integration.Export;

internal static class ArchitecturalStairIfcWriter
{
    internal static IfcRelAggregates WriteAssembly(IfcStore model, ArchitecturalStair source,
        IReadOnlyDictionary<string, IfcBuildingStorey> storeys)
    {
        // Single throws unless exactly one level has the base storey id; the level's name then
        // keys the storeys dictionary, which throws if that storey was not written.
        var level = source.Levels.Single(level => level.Id == source.BaseStoreyId).Level;
        var storey = storeys[level.Name];
        var root = model.Instances.New<IfcStair>(stair =>
        {
            stair.GlobalId = IfcGloballyUniqueId.ConvertToBase64(source.Id);
            stair.Name = source.Name;
            // Exactly one flight gives a straight run; zero, two or more flights all map to
            // half-turn, e.g. two flights joined by a landing give HALF_TURN_STAIR.
            stair.PredefinedType = source.Parts.Count(part =>
                part.Role == ArchitecturalStairRole.Flight) == 1
                ? IfcStairTypeEnum.STRAIGHT_RUN_STAIR
                : IfcStairTypeEnum.HALF_TURN_STAIR;
            stair.ObjectPlacement = ArchitecturalFillIfcWriter.Place(model, source.Frame, storey);
        });
        // A named property set with a Lane label marks the stair as this assembly kind; it is
        // attached to the stair by the relation that follows.
        var marker = model.Instances.New<IfcPropertySet>(set =>
        {
            set.Name = "BrasaVan_RhinoStairAssembly_v1";
            set.HasProperties.Add(model.Instances.New<IfcPropertySingleValue>(property =>
            {
                property.Name = "Lane";
                property.NominalValue = new IfcLabel("ArchitecturalStairAssembly");
            }));
        });
        model.Instances.New<IfcRelDefinesByProperties>(relation =>
        {
            relation.RelatingPropertyDefinition = marker;
            relation.RelatedObjects.Add(root);
        });
        var type = model.Instances.New<IfcStairType>(stairType =>
        {
            stairType.GlobalId = IfcGloballyUniqueId.ConvertToBase64(source.TypeId);
            stairType.Name = source.Name;
            // The type copies the occurrence's predefined type, which is always set a few lines
            // above, so the null-forgiving Value read holds.
            stairType.PredefinedType = root.PredefinedType!.Value;
        });
        model.Instances.New<IfcRelDefinesByType>(relation =>
        {
            relation.RelatingType = type;
            relation.RelatedObjects.Add(root);
        });
        model.Instances.New<IfcRelContainedInSpatialStructure>(relation =>
        {
            relation.RelatingStructure = storey;
            relation.RelatedElements.Add(root);
        });
        // A stair reaching a top storey is only referenced there, while containment stays with the
        // base storey.
        if (source.TopStoreyId is { } top)
        {
            var upper = source.Levels.Single(level => level.Id == top).Level;
            model.Instances.New<IfcRelReferencedInSpatialStructure>(relation =>
            {
                relation.RelatingStructure = storeys[upper.Name];
                relation.RelatedElements.Add(root);
            });
        }

        // The aggregation is returned with no related objects; WritePart fills it with the parts.
        return model.Instances.New<IfcRelAggregates>(relation => relation.RelatingObject = root);
    }

    internal static IfcBuildingElement WritePart(IfcStore model, ArchitecturalStairBinding source,
        IfcGeometricRepresentationContext context, IfcRelAggregates parent,
        IDictionary<Guid, IfcRelDefinesByType> types)
    {
        var definition = source.Part;
        IfcBuildingElement product;
        if (definition.Role == ArchitecturalStairRole.Flight)
        {
            product = model.Instances.New<IfcStairFlight>(flight =>
            {
                flight.PredefinedType = IfcStairFlightTypeEnum.STRAIGHT;
                // Each nullable step fact is passed through, so a missing source value leaves the
                // IFC attribute unset.
                flight.NumberOfRisers = definition.RiserCount is { } risers ? risers : null;
                flight.NumberOfTreads = definition.TreadCount is { } treads ? treads : null;
                flight.RiserHeight = definition.RiserM is { } rise
                    ? rise : null;
                flight.TreadLength = definition.TreadM is { } run ? run : null;
            });
        }
        else if (definition.Role == ArchitecturalStairRole.Landing)
        {
            product = model.Instances.New<IfcSlab>(slab => slab.PredefinedType = IfcSlabTypeEnum.LANDING);
        }
        else
        {
            product = model.Instances.New<IfcMember>(member =>
                member.PredefinedType = IfcMemberTypeEnum.STRINGER);
        }

        // The identity frame places each part at the stair's own origin and axes, so part bodies
        // are expressed in the stair's frame. The cast relies on the parent's relating object
        // being the IfcStair made by WriteAssembly.
        product.ObjectPlacement = model.Instances.New<IfcLocalPlacement>(placement =>
        {
            placement.PlacementRelTo = ((IfcStair)parent.RelatingObject).ObjectPlacement;
            placement.RelativePlacement = EditableIfcWriter.Placement(model,
                new SourceFrame(new Vertex3(0, 0, 0), new Vertex3(1, 0, 0), new Vertex3(0, 1, 0),
                    new Vertex3(0, 0, 1)));
        });
        // Only the first part with a given TypeId creates the type object and its relation; later
        // parts with that id reuse the stored relation.
        if (!types.TryGetValue(definition.TypeId, out var existing))
        {
            // Roles outside flight, landing and stringer throw here.
            IfcTypeObject type = definition.Role switch
            {
                ArchitecturalStairRole.Flight => model.Instances.New<IfcStairFlightType>(flightType =>
                    flightType.PredefinedType = IfcStairFlightTypeEnum.STRAIGHT),
                ArchitecturalStairRole.Landing => model.Instances.New<IfcSlabType>(slabType =>
                    slabType.PredefinedType = IfcSlabTypeEnum.LANDING),
                ArchitecturalStairRole.Stringer => model.Instances.New<IfcMemberType>(memberType =>
                    memberType.PredefinedType = IfcMemberTypeEnum.STRINGER),
                _ => throw new InvalidOperationException("Unknown stair part role.")
            };
            type.GlobalId = IfcGloballyUniqueId.ConvertToBase64(definition.TypeId);
            type.Name = definition.TypeName;
            existing = model.Instances.New<IfcRelDefinesByType>(relation => relation.RelatingType = type);
            // The type's material uses the part's type appearance when one is given, otherwise the
            // body's own appearance.
            var typeBody = source.Body with { Appearance = definition.TypeAppearance ?? source.Body.Appearance };
            ArchitecturalFillIfcWriter.AssignMaterials(model, type, [typeBody],
                context);
            types.Add(definition.TypeId, existing);
        }

        existing.RelatedObjects.Add(product);
        ArchitecturalFillIfcWriter.AssignMaterials(model, product, [source.Body],
            null);
        ArchitecturalFillIfcWriter.WriteBody(model, product, context,
            [source.Body], true);
        // Joining the aggregation makes the product's Decomposes point at the stair, which Verify
        // checks.
        parent.RelatedObjects.Add(product);
        return product;
    }

    internal static void Verify(IIfcBuildingElement product, ArchitecturalStairBinding source)
    {
        // For flights, riser and tread counts must match exactly and both lengths within 1e-9; an
        // unset IFC length reads as 0, and the source RiserM and TreadM must be present or the
        // Value read throws.
        var roleMatches = source.Part.Role switch
        {
            ArchitecturalStairRole.Flight => product is IIfcStairFlight flight &&
                flight.NumberOfRisers == source.Part.RiserCount &&
                flight.NumberOfTreads == source.Part.TreadCount &&
                Math.Abs((double)(flight.RiserHeight ?? 0d) - source.Part.RiserM!.Value) < 1e-9 &&
                Math.Abs((double)(flight.TreadLength ?? 0d) - source.Part.TreadM!.Value) < 1e-9,
            ArchitecturalStairRole.Landing => product is IIfcSlab { PredefinedType: IfcSlabTypeEnum.LANDING },
            ArchitecturalStairRole.Stringer => product is IIfcMember
                { PredefinedType: IfcMemberTypeEnum.STRINGER },
            _ => false
        };
        // Single throws unless the product has exactly one aggregation and one type relation;
        // parent and type are matched by the Base64 form of the source ids.
        if (!roleMatches ||
            product.Decomposes.Single().RelatingObject.GlobalId !=
                IfcGloballyUniqueId.ConvertToBase64(source.Assembly.Id) ||
            product.IsTypedBy.Single().RelatingType.GlobalId !=
                IfcGloballyUniqueId.ConvertToBase64(source.Part.TypeId))
        {
            throw new InvalidOperationException(
                "Reopened stair lost source membership, role or authored step facts.");
        }

        // The shared descriptor check runs only after role, parent and type have passed.
        EditableIfcWriter.VerifyDescriptor(product, source.Source);
    }
}
