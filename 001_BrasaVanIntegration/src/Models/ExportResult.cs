using System;

namespace BrasaVan.Integration.Models;

/// <summary>Result of writing a neutral IFC4 coordination artifact.</summary>
public sealed record ExportResult(string FilePath, int ExportedCount)
{
    /// <summary>Backend-neutral receipt proving planned global IDs became the emitted IDs.</summary>
    public ExportIdentityReceipt? IdentityReceipt { get; init; }
}

/// <summary>One planned occurrence's stable identity, proven against the emitted artifact.</summary>
public sealed record ExportOccurrenceIdentity(
    Guid SourceId,
    string GlobalId,
    string Lane,
    int CapabilityVersion,
    string DefinitionSha256)
{
    /// <summary>True for opening-bearing hosts whose consumer identity is compound.</summary>
    public bool HasHostOpenings { get; init; }

    /// <summary>Planned source for the emitted window element.</summary>
    public EditableSource? WindowSource { get; init; }

    /// <summary>Planned source for the emitted door element.</summary>
    public EditableSource? DoorSource { get; init; }

    /// <summary>Planned source for the emitted stair element.</summary>
    public EditableSource? StairSource { get; init; }
}
