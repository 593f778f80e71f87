/*
 * Tests ReverseSyncProtocol.TryParse on single JSON message strings. Each kind is accepted only
 * with exactly its own fields; anything else returns false and a default JsonElement. Head, Bind
 * and Request are shared prefixes that each case completes with a kind and its fields. Because of
 * this, version 1, channel and generation are written only once.
 */
using BrasaVan.Integration.ReverseSync;
using Xunit;

namespace Integration.Tests;

public class ReverseSyncProtocolTests
{
    /// <summary>
    /// The channel is 32 lowercase hex characters. The same text in upper case is refused below,
    /// and Digest is 64 of them.
    /// </summary>
    private const string Channel = "0123456789abcdef0123456789abcdef";
    private const string Digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The GUID in its hyphenated form. A copy with the hyphens moved is refused.
    /// </summary>
    private const string ExportId = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private const string Head = "{\"version\":1,\"channel\":\"" + Channel + "\",\"generation\":1,";
    private const string Bind = Head + "\"kind\":\"bind-request\",\"sessionId\":\"session-1\",\"sourceGeneration\":1,\"sourceDigest\":\"" + Digest + "\",";
    private const string Request = Head + "\"requestId\":\"r-1\",\"payloadDigest\":\"" + Digest + "\",";

    /// <summary>
    /// The index 63 and byteLength 131073 with two chunks here are the in-range side of limits
    /// tested below.
    /// </summary>
    [Theory]
    [InlineData("{\"kind\":\"hello\",\"version\":1}", "hello")]
    [InlineData(Head + "\"kind\":\"source-ack\",\"transferId\":\"t-1\",\"index\":0}", "source-ack")]
    [InlineData(Bind + "\"exportId\":\"" + ExportId + "\"}", "bind-request")]
    [InlineData(Request + "\"kind\":\"reverse-begin\",\"byteLength\":131073,\"chunkCount\":2}", "reverse-begin")]
    [InlineData(Request + "\"kind\":\"reverse-chunk\",\"index\":63,\"data\":\"QUJD\"}", "reverse-chunk")]
    public void TryParse_AcceptsEachKindWithExactlyItsFields(string json, string kind)
    {
        // The returned element is the parsed message, so its kind can be read back.
        Assert.True(ReverseSyncProtocol.TryParse(json, out var message));
        Assert.Equal(kind, message.GetProperty("kind").GetString());
    }

    /// <summary>
    /// Among the refusals: a duplicate property, nesting that is too deep, and hello carrying a
    /// channel. Also refused: chunk index 64, 131073 bytes sent in one chunk, 8388609 bytes in 65
    /// chunks, and data whose length is not a multiple of four.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{\"kind\":\"hello\",\"version\":1")]
    [InlineData("[{\"kind\":\"hello\",\"version\":1}]")]
    [InlineData("{\"kind\":\"hello\",\"version\":1,\"a\":[[[[[[1]]]]]]}")]
    [InlineData("{\"kind\":1,\"version\":1}")]
    [InlineData("{\"kind\":\"goodbye\",\"version\":1}")]
    [InlineData("{\"kind\":\"hello\",\"version\":2}")]
    [InlineData("{\"kind\":\"hello\",\"version\":1,\"version\":1}")]
    [InlineData("{\"kind\":\"hello\",\"version\":1,\"channel\":\"" + Channel + "\"}")]
    [InlineData("{\"version\":1,\"channel\":\"0123456789ABCDEF0123456789ABCDEF\",\"generation\":1,\"kind\":\"source-ready\"}")]
    [InlineData(Head + "\"kind\":\"source-ack\",\"transferId\":\"t 1\",\"index\":0}")]
    [InlineData(Head + "\"kind\":\"source-ack\",\"transferId\":\"t-1\",\"index\":-1}")]
    [InlineData(Head + "\"kind\":\"source-ack\",\"transferId\":\"t-1\",\"index\":\"0\"}")]
    [InlineData(Bind + "\"exportId\":\"0f8fad5bd9cb-469f-a165-70867728950e-\"}")]
    [InlineData(Head + "\"kind\":\"bind-request\",\"sessionId\":\"session-1\",\"sourceGeneration\":0,\"sourceDigest\":\"" + Digest + "\",\"exportId\":\"" + ExportId + "\"}")]
    [InlineData(Head + "\"kind\":\"bind-ack\",\"bindingId\":\"" + Digest + "\",\"index\":0}")]
    [InlineData(Head + "\"kind\":\"unbind\",\"sessionId\":\"session 1\"}")]
    [InlineData(Head + "\"kind\":\"reverse-apply\",\"requestId\":\"r-1\",\"payloadDigest\":\"" + Channel + "\"}")]
    [InlineData(Request + "\"kind\":\"reverse-begin\",\"byteLength\":131073,\"chunkCount\":1}")]
    [InlineData(Request + "\"kind\":\"reverse-begin\",\"byteLength\":8388609,\"chunkCount\":65}")]
    [InlineData(Request + "\"kind\":\"reverse-chunk\",\"index\":64,\"data\":\"QUJD\"}")]
    [InlineData(Request + "\"kind\":\"reverse-chunk\",\"index\":0,\"data\":\"QUJ\"}")]
    [InlineData(Request + "\"kind\":\"reverse-chunk\",\"index\":0,\"data\":3}")]
    public void TryParse_RejectsMalformedOrUnexpectedMessages(string json)
    {
        Assert.False(ReverseSyncProtocol.TryParse(json, out var message));
        // The default JsonValueKind is Undefined, so no element comes back with a refusal.
        Assert.Equal(default, message.ValueKind);
    }

    [Fact]
    public void TryParse_RejectsAMessageOverItsByteLimit() =>
        Assert.False(ReverseSyncProtocol.TryParse("{\"kind\":\"hello\",\"version\":1" + new string(' ', ReverseSyncProtocol.MessageBytes) + "}", out _));
}
