/*
 * Holds the identities recorded for one export: its id, a hash string, occurrences, storeys, roof
 * assemblies, protected opening ids and reserved ids. The constructor takes a one-time copy of
 * every sequence, so later changes to the caller's collections don't show through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Integration.Models;

public sealed record ExportStoreyIdentity(Guid Id, string GlobalId, SourceLevel Level);

public sealed class ExportIdentityReceipt
{
    /// <summary>
    /// Each sequence is enumerated once into a new array and wrapped read-only. Omitted or null
    /// optional sequences become empty lists, while a null occurrences argument makes ToArray throw
    /// ArgumentNullException.
    /// </summary>
    public ExportIdentityReceipt(
        Guid exportId,
        string exportedByteSha256,
        IEnumerable<ExportOccurrenceIdentity> occurrences,
        IEnumerable<ExportStoreyIdentity>? storeys = null,
        IEnumerable<Guid>? reservedIds = null,
        IEnumerable<ArchitecturalRoofAssembly>? roofAssemblies = null,
        IEnumerable<Guid>? protectedOpeningIds = null)
    {
        ExportId = exportId;
        // Stored as given; no format check is made here.
        ExportedByteSha256 = exportedByteSha256;
        Occurrences = Array.AsReadOnly(occurrences.ToArray());
        Storeys = Array.AsReadOnly((storeys ?? Array.Empty<ExportStoreyIdentity>()).ToArray());
        RoofAssemblies = Array.AsReadOnly((roofAssemblies ?? Array.Empty<ArchitecturalRoofAssembly>()).ToArray());
        ProtectedOpeningIds = Array.AsReadOnly((protectedOpeningIds ?? Array.Empty<Guid>()).ToArray());
        ReservedIds = Array.AsReadOnly((reservedIds ?? Array.Empty<Guid>()).ToArray());
    }

    public Guid ExportId { get; }
    public string ExportedByteSha256 { get; }
    public IReadOnlyList<ExportOccurrenceIdentity> Occurrences { get; }
    public IReadOnlyList<ExportStoreyIdentity> Storeys { get; }
    public IReadOnlyList<ArchitecturalRoofAssembly> RoofAssemblies { get; }
    public IReadOnlyList<Guid> ProtectedOpeningIds { get; }
    public IReadOnlyList<Guid> ReservedIds { get; }
}
