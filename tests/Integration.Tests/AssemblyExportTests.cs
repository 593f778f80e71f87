/*
 * Checks that the exporter writes each stored assembly as its IFC entity aggregating its parts.
 * Stair, Ramp and Roof build a snapshot from meshes plus an assembly record, and IfcExporter
 * writes it to a file. The test reopens that file with IfcStore, finds the entity by GlobalId and
 * compares its type name and the type names of its parts, in order.
 */
using BrasaVan.Integration.Export;
using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.UtilityResource;
using Xunit;

namespace Integration.Tests;

/// <summary>Stairs, ramp assemblies and roof assemblies as the configure commands store them, through the exporter.</summary>
public partial class ExportTests
{
    public static TheoryData<string, string[]> Assemblies => new()
    {
        { "IfcStair", ["IfcStairFlight", "IfcSlab"] },
        { "IfcRamp", ["IfcRampFlight", "IfcSlab"] },
        { "IfcRoof", ["IfcSlab", "IfcCovering"] },
    };

    [Theory]
    [MemberData(nameof(Assemblies))]
    public void Export_WritesAnAssemblyAggregatingItsParts(string entity, string[] parts)
    {
        var (snapshot, id) = entity switch { "IfcStair" => Stair(), "IfcRamp" => Ramp(), _ => Roof() };

        var result = new IfcExporter().Write(snapshot, Path.Combine(_directory, "assembly.ifc"), default);

        // ConvertToBase64 gives the 22-character IFC form of the Guid, which is the form GlobalId
        // holds.
        var assembly = IfcStore.Open(result.FilePath).Instances.OfType<IIfcObjectDefinition>().Single(e => e.GlobalId == IfcGloballyUniqueId.ConvertToBase64(id));
        Assert.Equal(entity, assembly.GetType().Name);
        // Single fails unless exactly one decomposing relation exists, and the part types must
        // come in the order of the TheoryData row.
        Assert.Equal(parts, assembly.IsDecomposedBy.Single().RelatedObjects.Select(part => part.GetType().Name));
    }

    // A flight of two 0.2 × 0.3 m steps as two blocks, and a landing at its head.
    private static (GeometrySnapshot, Guid) Stair()
    {
        // The first box spans y 0 to 0.3 and z 0 to 0.2, and the second spans y 0.3 to 0.6 and z 0
        // to 0.4. The landing continues from y 0.6 to 1.6 at z 0.2 to 0.4.
        var flight = Blocks("Flight", [0, 0, 0, 1, 0.3, 0.2], [0, 0.3, 0, 1, 0.6, 0.4]);
        var landing = Blocks("Landing", [0, 0.6, 0.2, 1, 1.6, 0.4]);
        var stair = new ArchitecturalStair(Guid.NewGuid(), Guid.NewGuid(), "Stair", Origin, StoreyId)
        {
            Parts = [new(flight.SourceId, ArchitecturalStairRole.Flight, Guid.NewGuid(), "Flight", new(0, 0, 0), new(1, 0.6, 0.4), 2, 2, 0.2, 0.3),
                new(landing.SourceId, ArchitecturalStairRole.Landing, Guid.NewGuid(), "Landing", new(0, 0.6, 0.2), new(1, 1.6, 0.4))],
            Levels = [new(StoreyId, Level1)]
        };
        return (Snapshot(flight, landing) with { Stairs = [stair] }, stair.Id);
    }

    private static (GeometrySnapshot, Guid) Ramp()
    {
        MeshObject flight = Panel(ArchitecturalPanelRole.RampFlight, 0.1), landing = Panel(ArchitecturalPanelRole.RampLanding);
        var ramp = new ArchitecturalRampAssembly(Guid.NewGuid(), Guid.NewGuid(), "Ramp", [flight.SourceId, landing.SourceId], [], Origin, StoreyId, Level1);
        return (Snapshot(flight, landing) with { RampAssemblies = [ramp] }, ramp.Id);
    }

    private static (GeometrySnapshot, Guid) Roof()
    {
        MeshObject slab = Panel(ArchitecturalPanelRole.RoofSlab), roofing = Panel(ArchitecturalPanelRole.Roofing);
        var roof = new ArchitecturalRoofAssembly(Guid.NewGuid(), Guid.NewGuid(), "Roof", [slab.SourceId, roofing.SourceId]);
        return (Snapshot(slab, roofing) with { RoofAssemblies = [roof] }, roof.Id);
    }

    /// <summary>Boxes given as min x, y, z and max x, y, z, in one closed mesh of no configuration.</summary>
    private static MeshObject Blocks(string name, params double[][] boxes)
    {
        var cube = Box(name, null);
        // Each Box vertex is used as a fraction along each axis, so cube vertex (1,1,1) lands at
        // (1, 0.6, 0.4) for the second step. Each box adds eight vertices, so the triangle indices
        // of box i shift by 8 × i.
        return cube with
        {
            VerticesMetres = boxes.SelectMany(b => cube.VerticesMetres.Select(v => new Vertex3(b[0] + v.X * (b[3] - b[0]), b[1] + v.Y * (b[4] - b[1]), b[2] + v.Z * (b[5] - b[2])))).ToArray(),
            Triangles = boxes.SelectMany((_, i) => cube.Triangles.Select(t => new Triangle(t.A + 8 * i, t.B + 8 * i, t.C + 8 * i))).ToArray(),
            EditableSource = new EditableSource(SourceGeometryKind.Mesh, Origin, new(1, 1, 1), 0.001, Grey)
        };
    }

    /// <summary>A 4 × 2 m panel 0.2 m thick, its walking or exterior plane rising along Y by the slope.</summary>
    private static MeshObject Panel(ArchitecturalPanelRole role, double slope = 0)
    {
        var mesh = Box(role.ToString(), null);
        // Dividing by sqrt(1 + slope²) keeps both frame axes unit length. For the ramp's 0.1
        // slope, Y becomes about (0, 0.995, 0.0995) and Z about (0, −0.0995, 0.995), still at
        // right angles.
        var length = Math.Sqrt(1 + slope * slope);
        var frame = new SourceFrame(new(0, 0, 0.2), new(1, 0, 0), new(0, 1 / length, slope / length), new(0, -slope / length, 1 / length));
        var panel = new ArchitecturalPanelConstruction(mesh.SourceId, Guid.NewGuid(), StoreyId, frame, Level1, 0.2,
            [new(0, 0), new(4, 0), new(4, 2), new(0, 2)], [], [new("Concrete", 0.2)]) { Role = role };
        var source = new EditableSource(SourceGeometryKind.Brep, frame, new(4, 2, 0.2), 0.001, Grey);
        // Roof roles carry the panel as RoofConstruction, and every other role as
        // RampConstruction.
        return mesh with { EditableSource = role is ArchitecturalPanelRole.RoofSlab or ArchitecturalPanelRole.Roofing ? source with { RoofConstruction = panel } : source with { RampConstruction = panel } };
    }
}
