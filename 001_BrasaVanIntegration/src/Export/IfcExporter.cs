/*
 * Turns a geometry snapshot into an IFC4 file and a receipt of the identities it wrote. Write
 * first validates every mesh and registers object, type, roof, window, door, stair and ramp
 * identities in one reserved set, so any clash stops the export before a model exists. It then
 * merges the levels into storeys and builds the project, site, building and storey tree.
 * Standalone elements come next, then window and door fills inside their hosts, then stair parts.
 * Each written element queues a check keyed by its planned GlobalId. After the model is saved, the
 * file is hashed and re-opened, and every queued check runs against what was actually written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.Export;

/// <summary>
/// Validates a snapshot, writes every object through the writer its source calls for, saves the
/// IFC4 file, then re-opens it and checks each written element against its source.
/// </summary>
public sealed class IfcExporter : IIfcWriter
{
    /// <summary>
    /// Light grey fallback used by Proxy when a mesh has no per-triangle appearances and no
    /// editable appearance.
    /// </summary>
    private static readonly SourceAppearance Neutral = new(200, 200, 200, 0, null!, null!, "Export");

    public ExportResult Write(GeometrySnapshot snapshot, string finalPath, CancellationToken cancellationToken)
    {
        // ToDictionary throws on a repeated SourceId, so duplicate object ids stop the export
        // here.
        var objects = snapshot.Objects.ToDictionary(mesh => mesh.SourceId);
        foreach (var mesh in snapshot.Objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every mesh is validated before any IFC entity is created, with cancellation checked
            // once per object.
            EditableIfcWriter.Validate(mesh);
        }
        // Starts as the set of all object ids; each later identity is added with Add, and a false
        // result marks a collision.
        var reserved = new HashSet<Guid>(objects.Keys);
        // Each object gives its wall type id, or else its panel type id. Distinct lets many walls
        // share one type, but a type id equal to any object id fails Add and throws.
        var typeIds = snapshot.Objects.Select(mesh => mesh.EditableSource?.WallConstruction?.TypeId ?? mesh.EditableSource?.PanelConstruction?.TypeId).OfType<Guid>();
        if (typeIds.Distinct().Any(id => !reserved.Add(id))) throw new InvalidOperationException("A wall or panel type identity collides with an exported object.");
        // Returns a map from roof member id to its roof, and shares the reserved set with the
        // bindings that follow.
        var roofOwners = ArchitecturalRoofAssemblyIfcWriter.Validate(snapshot.RoofAssemblies, objects, reserved);
        var windows = ArchitecturalWindowBinding.Resolve(snapshot.Windows, objects, roofOwners, reserved);
        var windowParts = new HashSet<Guid>(windows.Values.SelectMany(window => window.Parts.Select(part => part.Id)));
        // The door binding also receives the window part ids and the window opening ids.
        var doors = ArchitecturalDoorBinding.Resolve(snapshot.Doors, objects, roofOwners, reserved, windowParts,
            new HashSet<Guid>(snapshot.Windows.Select(window => window.OpeningId)));
        var stairs = ArchitecturalStairBinding.Resolve(snapshot, objects, reserved);
        var ramps = ArchitecturalRampAssembly.Paths(snapshot.RampAssemblies);
        // Each ramp group must add both its Id and its TypeId as new identities. Each panel in a
        // ramp path must be an exported object that carries a RampConstruction.
        if (snapshot.RampAssemblies.Any(group => !reserved.Add(group.Id) || !reserved.Add(group.TypeId))
            || ramps.Keys.Any(id => !objects.TryGetValue(id, out var panel) || panel.EditableSource?.RampConstruction is null))
            throw new InvalidOperationException("A ramp assembly collides with another identity or owns a missing or non-ramp panel.");
        // Keyed by window or door opening id; the fill loops below index it with
        // cuts[definition.OpeningId].
        var cuts = ArchitecturalOpeningOwnership.FillCuts(snapshot, cancellationToken);
        // Windows, doors and stair parts are written with their assemblies; window and door parts inside their fill.
        var assembled = new HashSet<Guid>(windowParts
            .Concat(doors.Values.SelectMany(door => door.Parts.Select(part => part.Id))).Concat(windows.Keys).Concat(doors.Keys).Concat(stairs.Keys));
        // Everything not written as part of a window, door or stair assembly.
        var standalone = snapshot.Objects.Where(mesh => !assembled.Contains(mesh.SourceId)).ToArray();

        // One storey per level, named as the sources name it; its GlobalId comes from the storey id the sources carry.
        var levels = new Dictionary<string, (SourceLevel Level, Guid? Id)>(StringComparer.Ordinal);
        // Merges levels by ordinal name. Elevations must be exactly equal, and ids conflict only
        // when both are set and differ; the first non-null id is kept. For example, "L1" at 3.0
        // with no id and then with id X stores X, and a later "L1" with id Y throws.
        void Level(SourceLevel? level, Guid? id)
        {
            if (level is null) return;
            if (levels.TryGetValue(level.Name, out var known) && (known.Level.ElevationMetres != level.ElevationMetres || known.Id is { } first && id is { } other && first != other))
                throw new InvalidOperationException($"Level '{level.Name}' has conflicting elevations or storey ids.");
            levels[level.Name] = (level, known.Id ?? id);
        }
        // Snapshot levels carry no storey id of their own.
        foreach (var level in snapshot.Levels) Level(level, null);
        foreach (var source in snapshot.Objects.Select(mesh => mesh.EditableSource))
        {
            Level(source?.Member?.BaseLevel, null);
            Level(source?.WallConstruction?.TopLevel, source?.WallConstruction?.TopStoreyId);
            Level(source?.PanelConstruction?.Level, source?.PanelConstruction?.StoreyId);
        }
        foreach (var group in snapshot.RampAssemblies) Level(group.Level, group.StoreyId);
        foreach (var level in snapshot.Stairs.SelectMany(stair => stair.Levels)) Level(level.Level, level.Id);
        // Objects without a level are placed in world coordinates, on a storey at elevation 0.
        var ground = levels.Values.Select(known => known.Level).FirstOrDefault(level => level.ElevationMetres == 0) ?? new SourceLevel("Level 0", 0);
        // Meshes with no editable source also lack a BaseLevel, so the ground storey exists
        // whenever any standalone mesh would be looked up by its name.
        if (standalone.Any(mesh => mesh.EditableSource?.BaseLevel is null)) Level(ground, null);

        var model = IfcStore.Create();
        // A single 3D "Model" context with 1e-5 precision and a world frame at the origin.
        var context = model.Instances.New<IfcGeometricRepresentationContext>(c =>
        {
            c.ContextType = "Model";
            c.CoordinateSpaceDimension = 3;
            c.Precision = 1e-5;
            c.WorldCoordinateSystem = EditableIfcWriter.Placement(model, Frame(0));
        });
        var project = model.Instances.New<IfcProject>(p =>
        {
            p.Name = snapshot.DocumentName;
            p.RepresentationContexts.Add(context);
            // Only a length unit is assigned, the metre, so all coordinates are read as metres.
            p.UnitsInContext = model.Instances.New<IfcUnitAssignment>(u => u.Units.Add(model.Instances.New<IfcSIUnit>(unit =>
            {
                unit.UnitType = IfcUnitEnum.LENGTHUNIT;
                unit.Name = IfcSIUnitName.METRE;
            })));
        });
        var site = model.Instances.New<IfcSite>(s => { s.Name = "Site"; s.ObjectPlacement = Placement(model, null, 0); });
        var building = model.Instances.New<IfcBuilding>(b => { b.Name = snapshot.DocumentName; b.ObjectPlacement = Placement(model, site.ObjectPlacement, 0); });
        // Storeys are ordered by elevation. A level with no collected id gets a fresh Guid on each
        // export, and its GlobalId is the IFC base-64 form of that Guid.
        var storeyIds = levels.Values.OrderBy(known => known.Level.ElevationMetres)
            .Select(known => new ExportStoreyIdentity(known.Id ?? Guid.NewGuid(), null!, known.Level))
            .Select(storey => storey with { GlobalId = IfcGloballyUniqueId.ConvertToBase64(storey.Id) }).ToArray();
        // Keyed by level name with ordinal comparison; every storeys[...] lookup below throws if a
        // name was never collected.
        var storeys = storeyIds.ToDictionary(storey => storey.Level.Name, storey => model.Instances.New<IfcBuildingStorey>(s =>
        {
            s.GlobalId = storey.GlobalId;
            s.Name = storey.Level.Name;
            s.Elevation = storey.Level.ElevationMetres;
            s.ObjectPlacement = Placement(model, building.ObjectPlacement, storey.Level.ElevationMetres);
        }), StringComparer.Ordinal);
        // Project aggregates site, site aggregates building, and building aggregates storeys;
        // placements chain the same way, and each storey sits at its elevation.
        Aggregate(model, project, [site]);
        Aggregate(model, site, [building]);
        Aggregate(model, building, storeys.Values);

        var containment = new Dictionary<IfcBuildingStorey, IfcRelContainedInSpatialStructure>();
        // Creates one containment relation per storey on first use and appends the product to it
        // after that.
        void Contain(IfcBuildingStorey storey, IfcProduct product)
        {
            if (!containment.TryGetValue(storey, out var relation))
                containment.Add(storey, relation = model.Instances.New<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure = storey));
            relation.RelatedElements.Add(product);
        }
        var occurrences = new List<ExportOccurrenceIdentity>();
        var checks = new List<Action<IReadOnlyDictionary<string, IIfcBuildingElement>>>();
        // Sets the GlobalId from the planned id, keeps any name the writer already set, and writes
        // the editable descriptor when there is a source. The occurrence lane falls back to
        // "Affine" when the source gives none.
        ExportOccurrenceIdentity Plan(Guid id, IfcBuildingElement product, EditableSource? source)
        {
            // The planned id becomes the emitted GlobalId; the receipt proves it.
            product.GlobalId = IfcGloballyUniqueId.ConvertToBase64(id);
            product.Name ??= objects[id].Name;
            if (source is not null) EditableIfcWriter.WriteDescriptor(model, product, source);
            return new ExportOccurrenceIdentity(id, product.GlobalId.ToString(), source?.Lane ?? "Affine", 1, EditableIfcWriter.DefinitionDigest(source!))
            { HasHostOpenings = source?.WallConstruction?.Openings is not null };
        }

        // Each roof is placed on the storey named by the panel level of its first panel.
        var roofs = snapshot.RoofAssemblies.ToDictionary(roof => roof.Id, roof =>
            ArchitecturalRoofAssemblyIfcWriter.Write(model, roof, storeys[objects[roof.PanelIds[0]].EditableSource!.PanelConstruction!.Level.Name]));
        var rampGroups = ArchitecturalRampAssemblyIfcWriter.Write(model, snapshot.RampAssemblies, storeys);
        // Walls, panels and ramps keep one type entity per TypeId, so no GlobalId is written twice.
        var types = new Dictionary<Guid, IfcRelDefinesByType>();
        var products = new Dictionary<Guid, IfcBuildingElement>();
        foreach (var mesh in standalone)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = mesh.EditableSource;
            // Uses the member's base level, or the ground storey for meshes without one.
            var storey = storeys[(source?.BaseLevel ?? ground).Name];
            IfcBuildingElement product;
            // Dispatch order matters: anything with a Member is written as analytic, even if it
            // also has panel data; then ramp, then panel; anything else becomes a proxy.
            if (source?.Member is { } member)
            {
                product = EditableIfcWriter.WriteAnalytic(model, mesh, context, storey, types);
                if (source.WallConstruction?.TopLevel is { } top) ArchitecturalWallIfcWriter.WriteConstraints(model, product, member, storey, storeys[top.Name]);
            }
            else if (source?.RampConstruction is not null) product = ArchitecturalRampIfcWriter.Write(model, mesh, context, storey, types);
            else if (source?.PanelConstruction is not null) product = ArchitecturalPanelIfcWriter.Write(model, mesh, context, storey, types);
            else product = Proxy(model, mesh, context, storey);
            // Kept so that window and door fills can find their host products, which is why
            // standalone elements must be written before the fill loops.
            products.Add(mesh.SourceId, product);
            var occurrence = Plan(mesh.SourceId, product, source);
            occurrences.Add(occurrence);
            // Deferred until the saved file is re-opened; a GlobalId missing from the file makes
            // the lookup throw.
            checks.Add(found => EditableIfcWriter.Verify(found[occurrence.GlobalId], mesh));
            // Each product gets exactly one parent: its roof, its ramp group (the first link of
            // its chain), or its storey.
            if (roofOwners.TryGetValue(mesh.SourceId, out var roof))
            {
                // Roof members hang from their roof, which stands at the storey's origin, instead of the storey.
                var aggregate = roofs[roof.Id];
                ((IfcLocalPlacement)product.ObjectPlacement).PlacementRelTo = ((IfcProduct)aggregate.RelatingObject).ObjectPlacement;
                aggregate.RelatedObjects.Add(product);
            }
            else if (ramps.TryGetValue(mesh.SourceId, out var chain))
                ArchitecturalRampAssemblyIfcWriter.Attach(model, product, source!.RampConstruction!.ReferenceFrame, rampGroups[chain[0].Id], chain[0].Frame);
            else Contain(storey, product);
        }
        // Roof and ramp group aggregates are checked by the GlobalId derived from their own ids.
        foreach (var roof in snapshot.RoofAssemblies)
            checks.Add(found => ArchitecturalRoofAssemblyIfcWriter.Verify(found[IfcGloballyUniqueId.ConvertToBase64(roof.Id)], roof));
        foreach (var group in snapshot.RampAssemblies)
            checks.Add(found => ArchitecturalRampAssemblyIfcWriter.Verify(found[IfcGloballyUniqueId.ConvertToBase64(group.Id)], group));

        // Shared by windows and doors.
        var fillTypes = new Dictionary<Guid, IfcRelDefinesByType>();
        // Places the fill in its host's opening, contains it on its level's storey, and records
        // the source under DoorSource or WindowSource. Its check runs both the writer's own verify
        // and the descriptor verify.
        void Fill(Guid id, Guid hostId, Guid openingId, SourceLevel level, IfcBuildingElement product, EditableSource source, Action<IIfcBuildingElement> verify, bool door)
        {
            ArchitecturalFillIfcWriter.Fill(model, products[hostId], product, openingId);
            Contain(storeys[level.Name], product);
            var occurrence = Plan(id, product, source);
            occurrences.Add(door ? occurrence with { DoorSource = source } : occurrence with { WindowSource = source });
            checks.Add(found =>
            {
                verify(found[occurrence.GlobalId]);
                EditableIfcWriter.VerifyDescriptor(found[occurrence.GlobalId], source);
            });
        }
        foreach (var window in windows.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var definition = window.Definition;
            // The window's source records its placement, captured parts and the cut group of its
            // opening; cuts[...] throws if FillCuts found no group for that opening.
            Fill(definition.Id, definition.HostId, definition.OpeningId, window.Level,
                ArchitecturalWindowIfcWriter.Write(model, window, context, storeys[window.Level.Name], fillTypes),
                window.Source with { WindowSource = new(window.Placement, window.Parts.Select(ArchitecturalFillPartSource.Capture).ToArray(), cuts[definition.OpeningId]) },
                element => ArchitecturalWindowIfcWriter.Verify(element, window), false);
        }
        foreach (var door in doors.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var definition = door.Definition;
            Fill(definition.Id, definition.HostId, definition.OpeningId, door.Level,
                ArchitecturalDoorIfcWriter.Write(model, door, context, storeys[door.Level.Name], fillTypes),
                door.Source with { DoorSource = new(door.Placement, door.Parts.Select(ArchitecturalFillPartSource.Capture).ToArray(), cuts[definition.OpeningId]) },
                element => ArchitecturalDoorIfcWriter.Verify(element, door), true);
        }
        // Each stair's aggregate is written first, and each part is then written under it with a
        // shared type map.
        var stairTypes = new Dictionary<Guid, IfcRelDefinesByType>();
        foreach (var stair in snapshot.Stairs)
        {
            var aggregate = ArchitecturalStairIfcWriter.WriteAssembly(model, stair, storeys);
            foreach (var binding in stair.Parts.Select(part => stairs[part.Id]))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var occurrence = Plan(binding.Part.Id, ArchitecturalStairIfcWriter.WritePart(model, binding, context, aggregate, stairTypes), binding.Source);
                occurrences.Add(occurrence with { StairSource = binding.Source });
                checks.Add(found => ArchitecturalStairIfcWriter.Verify(found[occurrence.GlobalId], binding));
            }
        }

        // The digest is taken from the bytes as saved, so the receipt describes exactly this file.
        model.SaveAs(finalPath);
        var digest = CryptographyCompatibility.Sha256Hex(File.ReadAllBytes(finalPath));
        // Building elements are indexed by ordinal GlobalId; a GlobalId repeated in the file makes
        // ToDictionary throw.
        var written = IfcStore.Open(finalPath).Instances.OfType<IIfcBuildingElement>().ToDictionary(element => element.GlobalId.ToString(), StringComparer.Ordinal);
        foreach (var check in checks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            check(written);
        }
        // The count covers standalone elements, windows, doors and stair parts; roof and ramp
        // aggregates are not included.
        return new ExportResult(finalPath, occurrences.Count)
        {
            IdentityReceipt = new ExportIdentityReceipt(Guid.NewGuid(), digest, occurrences, storeyIds, reserved, snapshot.RoofAssemblies,
                cuts.Values.SelectMany(group => group.Select(cut => cut.Opening.Id)).Distinct())
        };
    }

    /// <summary>A mesh without an editable form: one face set per appearance, so triangle colours survive.</summary>
    private static IfcBuildingElement Proxy(IfcStore model, MeshObject mesh, IfcGeometricRepresentationContext context, IfcBuildingStorey storey)
    {
        // Placed with an identity frame relative to the storey.
        var proxy = model.Instances.New<IfcBuildingElementProxy>(p => p.ObjectPlacement = ArchitecturalFillIfcWriter.Place(model, Frame(0), storey));
        var appearances = mesh.TriangleAppearances;
        // Each triangle takes its own appearance when the list is non-empty (by triangle index),
        // otherwise the source appearance or Neutral. Triangles are grouped into one part per
        // appearance, and every part shares the full vertex list. For example, triangles coloured
        // A, B, A, B give two parts of two triangles each.
        var parts = mesh.Triangles
            .Select((triangle, index) => (Triangle: triangle, Appearance: appearances.Count == 0 ? mesh.EditableSource?.Appearance ?? Neutral : appearances[index]))
            .GroupBy(face => face.Appearance, face => face.Triangle)
            .Select(group => new ArchitecturalFillPart(mesh.SourceId, "Body", group.Key, mesh.VerticesMetres, group.ToArray())).ToArray();
        ArchitecturalFillIfcWriter.WriteBody(model, proxy, context, parts);
        return proxy;
    }

    /// <summary>
    /// Creates one IfcRelAggregates per call.
    /// </summary>
    private static void Aggregate(IfcStore model, IfcObjectDefinition parent, IEnumerable<IfcObjectDefinition> children) =>
        model.Instances.New<IfcRelAggregates>(r =>
        {
            r.RelatingObject = parent;
            foreach (var child in children) r.RelatedObjects.Add(child);
        });

    /// <summary>
    /// relativeTo is null only for the site, which makes the site's placement the top of the chain.
    /// </summary>
    private static IfcLocalPlacement Placement(IfcStore model, IfcObjectPlacement? relativeTo, double elevation) =>
        model.Instances.New<IfcLocalPlacement>(p =>
        {
            p.PlacementRelTo = relativeTo!;
            p.RelativePlacement = EditableIfcWriter.Placement(model, Frame(elevation));
        });

    /// <summary>
    /// Origin raised to the given elevation, with axes aligned to the world.
    /// </summary>
    private static SourceFrame Frame(double elevation) => new(new(0, 0, elevation), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
}
