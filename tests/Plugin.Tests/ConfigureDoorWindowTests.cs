/*
 * Tests the door and window commands on a wall built with two real cuts. The constructor adds Wall
 * A and four small part boxes, then runs OptIfcConfigureEdit so the wall stores two named
 * openings. Each test runs OptIfcConfigureDoor or OptIfcConfigureWindow with scripted answers. It
 * then reads the JSON the commands store on the wall and in the document's string table.
 */
using System.Text.Json;
using BrasaVan.Integration.Models;
using Rhino.Commands;
using Xunit;

namespace Plugin.Tests;

public sealed class ConfigureDoorWindowTests : CommandHost
{
    /// <summary>
    /// The answers are in prompt order, and "" is Enter. Index 6 names the opening, which the
    /// refusal test swaps.
    /// </summary>
    static readonly string[] SetDoor = ["Set", "Door frame", "", "", "", "Wall A", "Door 1", "", "Door leaf", "", "", ""];
    static readonly string[] SetWindow = ["Set", "Window frame", "", "", "", "Wall A", "Window 1", "", "Window pane", ""];

    public ConfigureDoorWindowTests()
    {
        // A door cut from below the wall's base and a window cut, both through the wall.
        Add("Wall A", Wall((0.3, -0.01, 0.9, 2.1, 0), (2.4, 0.9, 1.2, 2.1, 0)));
        foreach (var part in new[] { "Door frame", "Door leaf", "Window frame", "Window pane" }) Add(part, Box("0,0,0,0.1,0.1,0.1"));
        // Centres are relative to the wall's middle at x 2. The door cut spans 0.3 to 1.2, centre
        // 0.75, giving -1.25. The window spans 2.4 to 3.6, centre 3, giving 1 with a height of 2.1
        // - 0.9 = 1.2.
        Assert.Equal(Result.Success, Run("OptIfcConfigureEdit", WallAnswers("Door 1|-1.25|0|0.9|2.1|0|", "Window 1|1|0.9|1.2|1.2|0|")).Result);
    }

    [Fact]
    public void DoorAndWindowAreSetInTheirOpeningsAndRemoved()
    {
        Assert.Equal(Result.Success, Run("OptIfcConfigureDoor", SetDoor).Result);
        Assert.Equal(Result.Success, Run("OptIfcConfigureWindow", SetWindow).Result);

        var openings = JsonSerializer.Deserialize<ArchitecturalWallConstruction>(Stored("Wall A", "BrasaVan.ArchitecturalWall.v1")!)!.Openings!;
        var door = Assert.Single(JsonSerializer.Deserialize<ArchitecturalDoor[]>(Document.Strings.GetValue("BrasaVan.Doors.v1")!)!);
        var window = Assert.Single(JsonSerializer.Deserialize<ArchitecturalWindow[]>(Document.Strings.GetValue("BrasaVan.Windows.v1")!)!);
        // The stored door and window refer to openings by id, and those ids must resolve to the
        // right names.
        Assert.Equal(("Door 1", "Window 1"), (openings.Single(o => o.Id == door.OpeningId).Name, openings.Single(o => o.Id == window.OpeningId).Name));

        Assert.Equal(Result.Success, Run("OptIfcConfigureDoor", "Remove", "Door frame").Result);
        Assert.Equal(Result.Success, Run("OptIfcConfigureWindow", "Remove", "Window frame").Result);
        // Removal leaves empty JSON arrays rather than deleting the keys.
        Assert.Equal(("[]", "[]"), (Document.Strings.GetValue("BrasaVan.Doors.v1"), Document.Strings.GetValue("BrasaVan.Windows.v1")));
    }

    [Fact]
    public void DoorInTheCutAWindowFillsIsRefused()
    {
        Assert.Equal(Result.Success, Run("OptIfcConfigureWindow", SetWindow).Result);

        // Keeps every door answer except index 6, which now names the opening the window already
        // fills.
        var (result, output) = Run("OptIfcConfigureDoor", [.. SetDoor.Take(6), "Window 1", .. SetDoor.Skip(7)]);

        Assert.Equal(Result.Cancel, result);
        Assert.Contains("exclusive aperture", output);
        Assert.Null(Document.Strings.GetValue("BrasaVan.Doors.v1"));
    }
}
