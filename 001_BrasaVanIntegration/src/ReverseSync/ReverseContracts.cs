/*
 * Immutable records for reverse-sync traffic: a binding ties an export to a session, source
 * generation and acknowledged revision; a delta batch carries per-occurrence JSON state under that
 * binding through a revision; a write outcome reports status and applied ids.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrasaVan.Integration.ReverseSync
{
    public sealed record ReverseBinding(
        string BindingId,
        string ExportId,
        string SourceDigest,
        string SessionId,
        long SourceGeneration,
        string HostStamp,
        long AcknowledgedRevision,
        IReadOnlyList<ReverseMappedSource> Sources);

    /// <summary>
    /// Holds a payload's digest, byte length and chunk count; these records do not check them
    /// against each other.
    /// </summary>
    public sealed record ReverseRequestHeader(
        string RequestId,
        string PayloadDigest,
        int ByteLength,
        int ChunkCount);

    /// <summary>
    /// State stays a raw JsonElement, so this type does not fix its shape.
    /// </summary>
    public sealed record ReverseOccurrence(
        string GlobalId,
        JsonElement State);

    public sealed record ReverseDeltaBatch(
        string RequestId,
        ReverseBinding Binding,
        long ThroughRevision,
        bool MetadataOnly,
        IReadOnlyList<ReverseOccurrence> Occurrences);

    public sealed record ReverseWriteOutcome(
        string Status,
        IReadOnlyList<string> AppliedGlobalIds,
        string HostStamp);
}
