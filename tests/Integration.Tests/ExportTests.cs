/*
 * Tests the IFC export end to end on small snapshots built by the helpers: an open plain box, an
 * analytic column, a layered wall with a door opening and a two-layer floor panel. Each test
 * passes them to IfcExporter, either directly or through IfcExportService, and reads the written
 * text back. Entities are counted by their "=NAME(" prefix, and GlobalIds are found as quoted
 * 22-character strings. The constructor creates a temporary directory and Dispose deletes it with
 * its contents, so a refused or cancelled export can be checked by its file being absent.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BrasaVan.Integration.Export;
using BrasaVan.Integration.Models;
using Xbim.Ifc4.UtilityResource;
using Xunit;

namespace Integration.Tests;

public partial class ExportTests : IDisposable
{
    private static readonly SourceFrame Origin = Frame(0, 0, 0);
    private static readonly SourceAppearance Grey = new(128, 128, 128, 0, "Concrete", "Concrete", "Rhino");
    private static readonly SourceLevel Level1 = new("L1", 0);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own fresh directory.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));

    public ExportTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Uses the world axes at the given point, so every source in these tests is axis-aligned.
    /// </summary>
    private static SourceFrame Frame(double x, double y, double z) => new(new(x, y, z), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));

    /// <summary>
    /// A unit cube with corners from 0 to 1, stored as eight vertices and twelve triangles, two per
    /// face. Passing closed false marks the same faces as open, which is how the tests build an
    /// invalid solid.
    /// </summary>
    private static MeshObject Box(string name, EditableSource? source, bool closed = true) => new(Guid.NewGuid(), name,
        [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0), new(0, 0, 1), new(1, 0, 1), new(1, 1, 1), new(0, 1, 1)],
        [new(0, 2, 1), new(0, 3, 2), new(4, 5, 6), new(4, 6, 7), new(0, 1, 5), new(0, 5, 4), new(1, 2, 6), new(1, 6, 5), new(2, 3, 7), new(2, 7, 6), new(3, 0, 4), new(3, 4, 7)], closed)
    { EditableSource = source };

    /// <summary>
    /// The mesh stays the unit cube. The source describes a 0.3 × 0.3 × 3 column at x = 5, and the
    /// analytic member repeats that frame with a 0.3 × 0.3 rectangle, a 3 m sweep and Level1.
    /// </summary>
    private static MeshObject Column(bool closed = true) => Box("Column", new EditableSource(SourceGeometryKind.Extrusion, Frame(5, 0, 0), new(0.3, 0.3, 3), 0.001, Grey)
    { Member = new AnalyticMember(MemberCategory.Column, new SourceProfile(ProfileFamily.Rectangle, 0.3, 0.3), Frame(5, 0, 0), 3, Level1) }, closed);

    // Layer names exercise the file's string escapes: a quote, a backslash and non-ASCII letters.
    private static MeshObject Wall(double secondLayer = 0.1, Guid typeId = default)
    {
        var mesh = Box("Wall", null);
        // The layers are 0.2 + 0.1 = 0.3, which matches the wall's 0.3 m depth. Passing
        // secondLayer 0.2 gives 0.4, which InvalidSources expects to be refused. A default typeId
        // draws a fresh type for each wall.
        var construction = new ArchitecturalWallConstruction(mesh.SourceId, typeId == default ? Guid.NewGuid() : typeId, [new("Béton 'C30'", 0.2), new("Plâtre \\ Ø", secondLayer)])
        { Openings = [new(Guid.NewGuid(), "Door opening", 0.5, 0, 0.9, 2.1, 0, null, false)] };
        // The with expression copies the mesh record and replaces only its EditableSource.
        return mesh with
        {
            EditableSource = new EditableSource(SourceGeometryKind.Extrusion, Origin, new(4, 0.3, 2.7), 0.001, Grey)
            {
                Member = new AnalyticMember(MemberCategory.Wall, new SourceProfile(ProfileFamily.Rectangle, 4, 0.3), Origin, 2.7, Level1),
                WallConstruction = construction
            }
        };
    }

    /// <summary>
    /// Every floor panel built here uses this one storey id.
    /// </summary>
    private static readonly Guid StoreyId = Guid.NewGuid();

    private static MeshObject Floor(Guid typeId = default)
    {
        var mesh = Box("Floor", null);
        // The panel frame sits at z 0.25 with a 6 × 5 outline and a thickness of 0.25, and the
        // layers add up to it: 0.05 + 0.2.
        var panel = new ArchitecturalPanelConstruction(mesh.SourceId, typeId == default ? Guid.NewGuid() : typeId, StoreyId, Frame(0, 0, 0.25), Level1, 0.25,
            [new(0, 0), new(6, 0), new(6, 5), new(0, 5)], [], [new("Screed", 0.05), new("Slab", 0.2)]) { Role = ArchitecturalPanelRole.Floor };
        return mesh with { EditableSource = new EditableSource(SourceGeometryKind.Brep, panel.ReferenceFrame, new(6, 5, 0.25), 0.001, Grey) { FloorConstruction = panel } };
    }

    private static GeometrySnapshot Snapshot(params MeshObject[] objects) => new("Test model", objects, []) { Levels = [Level1] };

    /// <summary>
    /// Splitting on "=IFCWALL(" gives one more piece than there are matches, so two matches give
    /// three pieces and a count of 2. The "=" and "(" stop IFCWALL from matching IFCWALLTYPE.
    /// </summary>
    private static int Count(string text, string entity) => text.Split(["=" + entity + "("], StringSplitOptions.None).Length - 1;

    [Fact]
    public async Task Export_WritesEveryObjectKindAndProvesTheFileItReopened()
    {
        // Of the four objects, only this open box has no editable source. It carries a quote and a
        // non-ASCII letter in its name.
        var plain = Box("Mesh 'β'", null, closed: false);
        var result = await new IfcExportService(new IfcExporter(), _directory).ExportAsync(Snapshot(plain, Column(), Wall(), Floor()), default);

        var text = File.ReadAllText(result.FilePath);
        Assert.Contains("FILE_SCHEMA(('IFC4'));", text);
        // The wall's one door opening accounts for the IFCOPENINGELEMENT, and the single Level1
        // accounts for the one storey.
        Assert.Equal([1, 1, 1, 1, 1, 1], new[] { "IFCBUILDINGELEMENTPROXY", "IFCCOLUMN", "IFCWALL", "IFCOPENINGELEMENT", "IFCSLAB", "IFCBUILDINGSTOREY" }.Select(e => Count(text, e)));
        // The count covers the four snapshot objects, not the opening.
        Assert.Equal(4, result.ExportedCount);
        var receipt = result.IdentityReceipt!;
        // The receipt must hold the lower-case hex SHA-256 of the exact bytes on disk.
        using (var sha = SHA256.Create())
            Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(result.FilePath))).Replace("-", "").ToLowerInvariant(), receipt.ExportedByteSha256);
        Assert.All(receipt.Occurrences, occurrence => Assert.Contains($"('{occurrence.GlobalId}',", text));
        // The lanes come back in the same order as the snapshot's objects.
        Assert.Equal(["Affine", "Analytic", "ArchitecturalWall", "ArchitecturalFloor"], receipt.Occurrences.Select(o => o.Lane));
    }

    [Fact]
    public void Export_WritesOneTypeForElementsSharingATypeId()
    {
        Guid wallType = Guid.NewGuid(), floorType = Guid.NewGuid();
        // Two walls share one type id and two floors share another.
        var result = new IfcExporter().Write(Snapshot(Wall(typeId: wallType), Wall(typeId: wallType), Floor(floorType), Floor(floorType)), Path.Combine(_directory, "shared.ifc"), default);

        var text = File.ReadAllText(result.FilePath);
        Assert.Equal([2, 1, 2, 1], new[] { "IFCWALL", "IFCWALLTYPE", "IFCSLAB", "IFCSLABTYPE" }.Select(e => Count(text, e)));
        // Matches a 22-character GlobalId whose first character is 0 to 3, taken only where it is
        // the quoted first argument of an entity.
        var globalIds = Regex.Matches(text, @"\('([0-3][0-9A-Za-z_$]{21})',").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        // Each shared type's GlobalId is its Guid converted with ConvertToBase64, and it must
        // appear exactly once.
        Assert.All(new[] { wallType, floorType }, id => Assert.Single(globalIds, IfcGloballyUniqueId.ConvertToBase64(id)));
        Assert.Equal(globalIds.Length, globalIds.Distinct().Count());
    }

    public static TheoryData<MeshObject, string> InvalidSources => new()
    {
        { Column(closed: false), "An analytic solid requires closed geometry and uniform appearance." },
        { Wall(secondLayer: 0.2), "Architectural wall construction is invalid, copied or disagrees with the verified thickness." },
    };

    [Theory]
    [MemberData(nameof(InvalidSources))]
    public void Export_RefusesAnInvalidSourceWithItsWritersMessage(MeshObject invalid, string message)
    {
        var path = Path.Combine(_directory, "refused.ifc");
        // A valid column comes first, so the refusal must come from the invalid object and leave
        // no file behind.
        var error = Assert.Throws<InvalidOperationException>(() => new IfcExporter().Write(Snapshot(Column(), invalid), path, default));
        Assert.Equal(message, error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Export_StopsWhenCancelled()
    {
        var path = Path.Combine(_directory, "cancelled.ifc");
        // The token is already cancelled before Write starts.
        Assert.ThrowsAny<OperationCanceledException>(() => new IfcExporter().Write(Snapshot(Column()), path, new CancellationToken(true)));
        Assert.False(File.Exists(path));
    }
}
