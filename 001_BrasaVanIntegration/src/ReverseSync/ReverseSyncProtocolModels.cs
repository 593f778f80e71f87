/*
 * Two immutable records with value equality carry reverse-sync outcomes; a request status pairs a
 * state string with an apply result and a separate host-current flag.
 */
namespace BrasaVan.Integration.ReverseSync
{
    /// <summary>
    /// Positional parameter order fixes constructor and deconstruction order, so reordering breaks
    /// positional callers.
    /// </summary>
    public sealed record ReverseApplyResult(
        int Version,
        string RequestId,
        string BindingId,
        string ExportId,
        string SourceDigest,
        string SessionId,
        long SourceGeneration,
        string PayloadDigest,
        long ThroughRevision,
        string Status,
        System.Collections.Generic.IReadOnlyList<string> AppliedGlobalIds,
        string HostStamp,
        bool HostCurrent);

    public sealed record ReverseRequestStatus(
        string State,
        ReverseApplyResult Result,
        bool HostCurrent);
}
