/*
 * Builds a four-step flight and a landing, then runs OptIfcConfigureStair with scripted answers.
 * It checks the stair stored under BrasaVan.Stairs.v1: the roles and counts of its parts, an
 * identical string after a rerun, and a refusal when a second stair picks the same flight.
 */
using System.Text.Json;
using BrasaVan.Integration.Models;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace Plugin.Tests;

public sealed class ConfigureStairTests : CommandHost
{
    // The flight, Enter, no other bodies; the landing, Enter; base level; no further levels; no top level; 5 risers.
    static readonly string[] MainStair = ["Main stair", "Flight||", "Landing|", "Ground|0", "", "", "5"];

    [Fact]
    public void StairOfOneFlightAndALandingIsStoredRerunKeepsItsIdsAndAnotherStairCannotTakeItsFlight()
    {
        // Four 0.2 × 0.3 m steps rising along Y, 1.2 m wide, and a landing one riser above the last tread.
        var section = new Plane(Point3d.Origin, new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
        // Y and Z pairs in the section plane: the outline climbs 0.3 along and 0.2 up per step to
        // (1.2, 0.8), drops to the floor and returns to the origin.
        double[] steps = [0, 0, 0, 0.2, 0.3, 0.2, 0.3, 0.4, 0.6, 0.4, 0.6, 0.6, 0.9, 0.6, 0.9, 0.8, 1.2, 0.8, 1.2, 0, 0, 0];
        var outline = new PolylineCurve(Enumerable.Range(0, steps.Length / 2).Select(i => section.PointAt(steps[2 * i], steps[2 * i + 1])));
        // The section plane's normal is +X, so the solid spans X 0 to 1.2, matching the landing's
        // width.
        Add("Flight", Extrusion.Create(outline, section, 1.2, true)!);
        Add("Landing", Box("0,1.2,0.8,1.2,2.4,1"));

        Assert.Equal(Result.Success, Run("OptIfcConfigureStair", MainStair).Result);
        var stored = Document.Strings.GetValue("BrasaVan.Stairs.v1");
        var stair = Assert.Single(JsonSerializer.Deserialize<ArchitecturalStair[]>(stored!)!);
        // Five risers over four treads, because the fifth rise is the step up onto the landing.
        Assert.Equal(new (ArchitecturalStairRole, int?, int?)[] { (ArchitecturalStairRole.Flight, 5, 4), (ArchitecturalStairRole.Landing, null, null) },
            stair.Parts.Select(part => (part.Role, part.RiserCount, part.TreadCount)));

        // Rerunning the same answers leaves the stored JSON identical, ids included.
        Assert.Equal(Result.Success, Run("OptIfcConfigureStair", MainStair).Result);
        Assert.Equal(stored, Document.Strings.GetValue("BrasaVan.Stairs.v1"));

        var (result, output) = Run("OptIfcConfigureStair", "Other stair", "Flight||", "");
        Assert.Equal(Result.Failure, result);
        Assert.Contains("Another stair already owns a selected body.", output);
        Assert.Equal(stored, Document.Strings.GetValue("BrasaVan.Stairs.v1"));
    }
}
