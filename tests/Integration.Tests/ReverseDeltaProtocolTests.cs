/*
 * Tests ReverseDeltaProtocol.TryRead, which reads a UTF-8 JSON batch of edited occurrences against
 * a ReverseBinding that lists five GlobalIds, each with its lane. Batch and Occurrence build the
 * JSON by interpolation. Valid is one accepted batch holding an affine box with an appearance and
 * a prismatic column with a semantic name. Each refusal case makes one text replacement in Valid
 * so that a single rule is tested alone. A refused read must return false rather than throw.
 */
using System.Text;
using BrasaVan.Integration.ReverseSync;
using Xunit;

namespace Integration.Tests;

public class ReverseDeltaProtocolTests
{
    /// <summary>
    /// Only these five 22-character ids are bound, so any other id, such as the one ending in 9, is
    /// unknown.
    /// </summary>
    private const string Affine = "0000000000000000000001", Column = "0000000000000000000002", Stair = "0000000000000000000003",
        Door = "0000000000000000000004", Wall = "0000000000000000000005";
    private const string Look = """{"colorHex":"#808080","transparency":0,"materialName":"Concrete","materialClass":null}""";
    private const string Box = """{"kind":"source-affine-v1","sizes":[1,2,3],"anchorWorldZ":0}""";
    private const string Prism = """{"kind":"prismatic-v1","category":"IfcColumn","profile":{"kind":"rectangle","widthM":0.3,"depthM":0.3},"origin":[0,0,0],"axes":[[1,0,0],[0,1,0],[0,0,1]],"sweepM":3}""";

    /// <summary>
    /// The binding id is filled with 'b' and the host stamp with 'a'. This way "bbbb" and "aaaa" in
    /// the cases below each hit exactly one field. A batch at throughRevision 4 is refused while 5
    /// is read.
    /// </summary>
    private static readonly ReverseBinding Binding = new(new string('b', 32), Guid.NewGuid().ToString("D"), new string('d', 64), "session-1", 1,
        new string('a', 64), 4, [new(Affine, "affine", "x"), new(Column, "prismatic", "x"), new(Stair, "architectural-stair-part", "x"),
            new(Door, "architectural-door", "x"), new(Wall, "architectural-wall-openings", "x")]);

    /// <summary>
    /// impact.appearance is written true exactly when an appearance object is passed, so the built
    /// occurrences are consistent. semantic is always null here.
    /// </summary>
    private static string Occurrence(string id, string lane, string geometry, string appearance = "null") =>
        $$"""{"globalId":"{{id}}","lane":"{{lane}}","impact":{"geometry":true,"appearance":{{(appearance == "null" ? "false" : "true")}}},"geometry":{{geometry}},"semantic":null,"appearance":{{appearance}}}""";

    /// <summary>
    /// Takes the binding id and host stamp from Binding and fixes throughRevision at 5. With no
    /// occurrences, the result is a metadata-only batch.
    /// </summary>
    private static string Batch(params string[] occurrences) =>
        $$"""{"version":1,"requestId":"r-1","bindingId":"{{Binding.BindingId}}","hostStamp":"{{Binding.HostStamp}}","throughRevision":5,"occurrences":[{{string.Join(",", occurrences)}}]}""";

    /// <summary>
    /// The column gets its semantic by replacing the null that Occurrence always writes.
    /// </summary>
    private static readonly string Valid = Batch(Occurrence(Affine, "affine", Box, Look),
        Occurrence(Column, "prismatic", Prism).Replace("\"semantic\":null", "\"semantic\":{\"name\":\"C1\",\"typeGlobalIds\":[],\"noNativeEffect\":false}"));

    /// <summary>
    /// Encodes the JSON as UTF-8 bytes, the input TryRead takes.
    /// </summary>
    private static bool Read(string json, out ReverseDeltaBatch batch) => ReverseDeltaProtocol.TryRead(Encoding.UTF8.GetBytes(json), Binding, out batch);

    [Fact]
    public void TryRead_ReadsABatchAgainstTheBindingItWasGiven()
    {
        Assert.True(Read(Valid, out var batch));
        // The batch keeps the Binding instance it was given.
        Assert.Same(Binding, batch.Binding);
        Assert.Equal(("r-1", 5L, false), (batch.RequestId, batch.ThroughRevision, batch.MetadataOnly));
        Assert.Equal([Affine, Column], batch.Occurrences.Select(row => row.GlobalId));
        // State holds each occurrence's own JSON, so its fields can be read by property.
        Assert.Equal("prismatic", batch.Occurrences[1].State.GetProperty("lane").GetString());
        Assert.Equal("C1", batch.Occurrences[1].State.GetProperty("semantic").GetProperty("name").GetString());
        Assert.True(Read(Batch(), out var empty) && empty.MetadataOnly);
    }

    // Each case changes one thing in a valid batch.
    [Theory]
    [InlineData("\"hostStamp\":\"aaaa", "\"hostStamp\":\"cccc")] // a batch against an older host stamp
    [InlineData("\"bindingId\":\"bbbb", "\"bindingId\":\"cccc")]
    [InlineData("\"throughRevision\":5", "\"throughRevision\":4")] // not past the acknowledged revision
    [InlineData("\"version\":1", "\"version\":2")]
    [InlineData("\"r-1\"", "\"r-1\\n\"")] // a `$` anchor would let the trailing newline through
    [InlineData("\"version\":1,", "\"version\":1,\"extra\":0,")]
    [InlineData("\"globalId\":\"0000000000000000000002\"", "\"globalId\":\"0000000000000000000009\"")] // not bound
    [InlineData("\"occurrences\":[", "\"occurrences\":[{\"globalId\":\"" + Affine + "\",\"lane\":\"affine\",\"impact\":{\"geometry\":false,\"appearance\":false},\"geometry\":" + Box + ",\"semantic\":null,\"appearance\":null},")] // twice
    [InlineData("\"lane\":\"affine\"", "\"lane\":\"prismatic\"")] // not its bound lane
    [InlineData("\"appearance\":true", "\"appearance\":false")] // an appearance the impact does not name
    [InlineData("\"noNativeEffect\":false", "\"noNativeEffect\":0")]
    [InlineData("\"sweepM\":3", "\"sweepM\":0")]
    public void TryRead_RefusesABatchThatBreaksARule(string find, string replace)
    {
        // Checks that each case really edits Valid. A stale find string would leave the batch
        // valid and fail the next assert for the wrong reason.
        Assert.Contains(find, Valid);
        Assert.False(Read(Valid.Replace(find, replace), out var batch));
        // On refusal, the out batch is null as well as the return false.
        Assert.Null(batch);
    }

    // Hostile values that used to throw inside the validators, and input that is not a batch at all.
    [Theory]
    [InlineData(Stair, "architectural-stair-part", """{"kind":"architectural-stair-part-v1","assemblyGlobalId":"0000000000000000000007","storeyGlobalId":"0000000000000000000008","origin":[0,0,0],"scale":[1,1,1],"shift":[0,0,0],"risers":"12","treads":11,"riserM":0.18,"treadM":0.28,"appearance":LOOK,"typeAppearance":LOOK}""")]
    [InlineData(Door, "architectural-door", """{"kind":"architectural-door-v1","origin":[0,0,0],"hostGlobalId":"0000000000000000000005","storeyGlobalId":"0000000000000000000008","widthM":1,"heightM":2,"parts":[],"roles":[],"operation":"0"}""")]
    [InlineData(Door, "architectural-door", """{"kind":"architectural-door-v1","origin":[0,0,0],"hostGlobalId":"0000000000000000000005","storeyGlobalId":"0000000000000000000008","widthM":1,"heightM":2,"parts":[7],"roles":[{"role":"Frame","appearance":LOOK,"typeAppearance":LOOK},{"role":"Leaf","appearance":LOOK,"typeAppearance":LOOK}],"operation":0}""")]
    [InlineData(Column, "prismatic", """{"kind":"prismatic-v1","category":"IfcColumn","profile":{"kind":1},"origin":[0,0,0],"axes":[[1,0,0],[0,1,0],[0,0,1]],"sweepM":3}""")]
    [InlineData(Wall, "architectural-wall-openings", """{"kind":"architectural-wall-openings-v1","origin":[0,0,0],"lengthM":4,"heightM":3,"layers":[{"materialName":"C","thicknessM":0.2}],"openings":[{"globalId":"0000000000000000000006\n","widthM":1,"heightM":2,"sillM":0}]}""")]
    [InlineData(null, null, "{\"version\":1")]
    public void TryRead_ReturnsFalseOnHostileInputWithoutThrowing(string? id, string? lane, string geometry)
    {
        // With a null id, the geometry string is the whole input, here a truncated object.
        // Otherwise, each LOOK is swapped for Look and the geometry is wrapped in a one-occurrence
        // batch.
        var json = id is null ? geometry : Batch(Occurrence(id, lane!, geometry.Replace("LOOK", Look)));
        Assert.False(Read(json, out _));
    }

    [Fact]
    public void TryRead_RefusesBytesThatAreNotABoundedUtf8Batch()
    {
        var bytes = Encoding.UTF8.GetBytes(Valid);
        // Valid is all ASCII, so a character index is also a byte index. 0xFF never occurs in
        // UTF-8, so writing it into "Concrete" leaves invalid bytes.
        bytes[Valid.IndexOf("Concrete")] = 0xFF;
        Assert.False(ReverseDeltaProtocol.TryRead(bytes, Binding, out _));
        // Padding with BatchBytes spaces keeps the JSON well formed but pushes the encoded size
        // past the limit.
        var large = Encoding.UTF8.GetBytes(Valid.Replace("\"r-1\"", "\"r-1\"" + new string(' ', ReverseDeltaProtocol.BatchBytes)));
        Assert.False(ReverseDeltaProtocol.TryRead(large, Binding, out _));
    }
}
