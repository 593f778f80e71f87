/*
 * Checks that OptIfcConfigureRoofAssembly groups two configured roofing panels into one roof,
 * stored as JSON under BrasaVan.RoofAssemblies.v1, and that Remove leaves an empty array. Panels
 * on different levels, or a single pick, make the command cancel without writing the key.
 */
using System.Text.Json;
using BrasaVan.Integration.Models;
using Rhino.Commands;
using Xunit;

namespace Plugin.Tests;

public sealed class ConfigureRoofAssemblyTests : CommandHost
{
    [Theory]
    [InlineData("Roof|3", "Panel 1|Panel 2|", null)]
    [InlineData("Upper|4", "Panel 1|Panel 2|", "All roof panels must share an authored storey.")]
    // A single panel: Enter does not end the selection before a second, and the command ends unsaved.
    [InlineData("Roof|3", "Panel 1|", "")]
    public void RoofAssemblyOfTwoRoofingPanelsIsSetAndRemoved(string secondLevel, string picks, string? refusal)
    {
        // Two 2 × 4 m panels side by side, meeting at X 2, each 0.1 thick with its top at 3.1; the
        // edit answers give that top corner as each panel's origin.
        var panels = new[] { Add("Panel 1", Box("0,0,3,2,4,3.1")), Add("Panel 2", Box("2,0,3,4,4,3.1")) };
        Assert.Equal(Result.Success, Run("OptIfcConfigureEdit", "Panel 1", "ArchitecturalRoofing", "0,0,3.1", "Roof|3", "1|Membrane|0.1", "").Result);
        Assert.Equal(Result.Success, Run("OptIfcConfigureEdit", "Panel 2", "ArchitecturalRoofing", "2,0,3.1", secondLevel, "1|Membrane|0.1", "").Result);

        var (result, output) = Run("OptIfcConfigureRoofAssembly", "Set", "Roof", picks);

        if (refusal is not null)
        {
            // An empty refusal matches any output, so the single-pick row checks only the cancel
            // and the unwritten key.
            Assert.Equal((Result.Cancel, null), (result, Document.Strings.GetValue("BrasaVan.RoofAssemblies.v1")));
            Assert.Contains(refusal, output);
            return;
        }
        Assert.Equal(Result.Success, result);
        Assert.Equal(panels, Assert.Single(JsonSerializer.Deserialize<ArchitecturalRoofAssembly[]>(Document.Strings.GetValue("BrasaVan.RoofAssemblies.v1")!)!).PanelIds);
        Assert.Equal(Result.Success, Run("OptIfcConfigureRoofAssembly", "Remove", "Roof").Result);
        Assert.Equal("[]", Document.Strings.GetValue("BrasaVan.RoofAssemblies.v1"));
    }
}
