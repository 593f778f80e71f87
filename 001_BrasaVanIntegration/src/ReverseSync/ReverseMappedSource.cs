namespace BrasaVan.Integration.ReverseSync;

/// <summary>
/// Read-only source association consumed by reverse-sync. It contains no build method and infers no lane.
/// </summary>
public sealed record ReverseMappedSource(string GlobalId, string Lane, string SourceDescriptorDigest);
