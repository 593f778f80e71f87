/*
 * Checks that OptIfcConfigureRampAssembly joins a configured flight and landing into one ramp,
 * stored as JSON under the document string BrasaVan.RampAssemblies.v1, and that Remove empties it.
 * Both bodies are first configured with OptIfcConfigureEdit. A landing on another level makes the
 * command cancel with a refusal and write nothing.
 */
using System.Text.Json;
using BrasaVan.Integration.Models;
using Rhino.Commands;
using Xunit;

namespace Plugin.Tests;

public sealed class ConfigureRampAssemblyTests : CommandHost
{
    [Theory]
    [InlineData("Ground|0", null)]
    [InlineData("Upper|0.5", "A ramp assembly must share one authored storey for both path parts.")]
    public void RampAssemblyOfAFlightAndALandingIsSetAndRemoved(string landingLevel, string? refusal)
    {
        // The flight's walking plane rises 0.28 in each 1 along the run, up to the landing's top.
        var flight = Add("Flight", Box("0,0,-0.2,1.2,4,0", new Rhino.Geometry.Plane(Rhino.Geometry.Point3d.Origin, new(1, 0, 0), new(0, 0.96, 0.28))));
        // The flight ends 4 × 0.96 = 3.84 along Y and 4 × 0.28 = 1.12 up, so this 0.2-thick
        // landing starts at Y 3.84 with its top at 1.12.
        var landing = Add("Landing", Box("0,3.84,0.92,1.2,5.04,1.12"));
        Assert.Equal(Result.Success, Run("OptIfcConfigureEdit", "Flight", "ArchitecturalRampFlight", "0,0,0,1,0,0,0,0.96,0.28", "Ground|0", "1|Concrete|0.2", "").Result);
        Assert.Equal(Result.Success, Run("OptIfcConfigureEdit", "Landing", "ArchitecturalRampLanding", "0,3.84,1.12", landingLevel, "1|Concrete|0.2", "").Result);

        var (result, output) = Run("OptIfcConfigureRampAssembly", "Set", "Ramp", "Flight|Landing");

        if (refusal is not null)
        {
            Assert.Equal((Result.Cancel, null), (result, Document.Strings.GetValue("BrasaVan.RampAssemblies.v1")));
            Assert.Contains(refusal, output);
            return;
        }
        Assert.Equal(Result.Success, result);
        var ramp = Assert.Single(JsonSerializer.Deserialize<ArchitecturalRampAssembly[]>(Document.Strings.GetValue("BrasaVan.RampAssemblies.v1")!)!);
        // The ids keep the order of the picks.
        Assert.Equal(new[] { flight, landing }, ramp.PanelIds);
        // The assembly's frame stays upright even though the flight's plane is tilted.
        Assert.Equal(("Ground", new Vertex3(0, 0, 1)), (ramp.Level.Name, ramp.Frame.ZAxis));
        Assert.Equal(Result.Success, Run("OptIfcConfigureRampAssembly", "Remove", "Ramp").Result);
        Assert.Equal("[]", Document.Strings.GetValue("BrasaVan.RampAssemblies.v1"));
    }
}
