/*
 * Loads window definitions stored as JSON in a Rhino document and layers per-object overrides on
 * them, but only while each override still matches its base definition. It also runs native writes
 * as guarded transactions. Read validates the document-level array, and ReadEffective applies each
 * object's override, keyed by a digest of the base definition. Execute drives an INativeWriteBatch
 * through preflight, begin, commit, write, verification and end, and on failure tries undo and
 * then restore. The two purge predicates classify record serials against the transaction's
 * starting limit.
 */
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
namespace RhinoIfcViewer;
internal static class RhinoWindowSettings
{
    internal const string Key = "BrasaVan.Windows.v1";
    internal const string OverrideKey = "BrasaVan.WindowState.v1";
    internal const int CharacterLimit = 262_144;
    internal sealed record WindowState(
        string RegistryDigest,
        ArchitecturalWindow Definition);
    /// <summary>
    /// Any change to a serialized property yields a different digest, which invalidates overrides
    /// recorded against the old definition.
    /// </summary>
    internal static string DefinitionDigest(
        ArchitecturalWindow definition) =>
        CryptographyCompatibility.Sha256Hex(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(definition)));
    internal static IReadOnlyList<ArchitecturalWindow> ReadEffective(
        RhinoDoc document, string? raw) =>
        Array.AsReadOnly(Read(raw).Select(definition =>
        {
            var value = document.Objects.FindId(definition.Id)?
                .Attributes.GetUserString(OverrideKey);
            if (value is null)
                return definition;
            if (value.Length > 16_384)
                throw new InvalidOperationException(
                    "Window update metadata exceeds its limit.");
            WindowState? state = JsonSerializer.Deserialize<WindowState>(
                value, new JsonSerializerOptions { MaxDepth = 8 });
            if (state is null)
                throw new InvalidOperationException(
                    "Invalid window update metadata.");
            // A mismatch means the base definition changed after the override was written, so the
            // stale override is ignored rather than rejected.
            if (state.RegistryDigest != DefinitionDigest(definition))
                return definition;
            ArchitecturalWindow? accepted = state.Definition;
            // The override may change other properties, but it must keep id, opening, name,
            // partition and the exact order of part ids; otherwise it throws.
            if (accepted is null || !accepted.IsValid() ||
                accepted.Id != definition.Id ||
                accepted.OpeningId != definition.OpeningId ||
                accepted.Name != definition.Name ||
                accepted.Partition != definition.Partition ||
                !accepted.FramePartIds.SequenceEqual(
                    definition.FramePartIds) ||
                !accepted.GlazingPartIds.SequenceEqual(
                    definition.GlazingPartIds))
                throw new InvalidOperationException(
                    "Window update metadata changed source ownership.");
            return accepted;
        }).ToArray());
    /// <summary>
    /// Locked, deleted, referenced and block-definition objects are excluded.
    /// </summary>
    internal static bool IsOwned(RhinoObject obj) =>
        !obj.IsDeleted && !obj.IsLocked && !obj.IsReference && !obj.IsInstanceDefinitionGeometry;
    internal static IReadOnlyList<ArchitecturalWindow> Read(string? raw)
    {
        if (raw is null) return Array.Empty<ArchitecturalWindow>();
        if (raw.Length > CharacterLimit)
            throw new InvalidOperationException("Window ownership data exceeds the document limit.");
        try
        {
            var value = JsonSerializer.Deserialize<ArchitecturalWindow[]>(
                raw, new JsonSerializerOptions { MaxDepth = 8 });
            // A null array, too many rows, an invalid row or a repeated Id all reach the single
            // throw below, as does malformed JSON.
            if (value is not null && value.Length <= ArchitecturalWindow.MaximumWindows &&
                value.All(row => row is not null && row.IsValid()) &&
                value.Select(row => row.Id).Distinct().Count() == value.Length)
                return Array.AsReadOnly(value);
        }
        catch (JsonException) { }
        throw new InvalidOperationException("The document's window ownership definition is invalid.");
    }
}
internal static class NativeWriteTransaction
{
    /// <summary>
    /// Example: serial 5 with limit 9 and current 7 gives true, while serial 7 gives false. Serial
    /// 0 never qualifies.
    /// </summary>
    internal static bool IsRetiredPurge(
        bool closingOwnedRecord,
        bool deleted,
        uint serial,
        uint beginSerialLimit,
        uint? currentSerial) =>
        closingOwnedRecord && deleted && serial > 0 &&
        serial < beginSerialLimit && serial != currentSerial;
    /// <summary>
    /// Covers records created at or after the limit: serial 9 with limit 9 and current 10 gives
    /// true. A zero limit disables it.
    /// </summary>
    internal static bool IsRecoveryPurge(
        bool clearingOwnedRedo,
        bool deleted,
        uint serial,
        uint beginSerialLimit,
        uint? currentSerial) =>
        clearingOwnedRedo && deleted &&
        beginSerialLimit > 0 && serial >= beginSerialLimit &&
        serial != currentSerial;
    internal static string Execute(
        INativeWriteBatch batch,
        Func<bool> commit)
    {
        uint serial = 0;
        bool applied = false;
        bool settled = false;
        try
        {
            if (!batch.Preflight()) return "rejected";
            serial = batch.Begin();
            if (serial == 0) return "rejected";
            // A declined commit only needs the opened record closed. If closing fails, the
            // document needs recovery.
            if (!commit())
                return batch.End(serial) ? "rejected" : "recovery-required";
            applied = true;
            if (!batch.Write() || batch.ForeignChanges || !batch.VerifyApplied())
                throw new InvalidOperationException("Native postcondition failed.");
            // Checks repeat after End, since closing the record could reveal foreign edits.
            settled = batch.End(serial);
            if (!settled || batch.ForeignChanges || !batch.VerifyApplied())
                throw new InvalidOperationException("Native record settlement failed.");
            return "applied";
        }
        catch
        {
            if (serial == 0) return "rejected";
            if (!settled) settled = Try(() => batch.End(serial));
            if (!applied) return settled ? "rejected" : "recovery-required";
            // Rollback is not attempted over changes the batch does not own.
            if (batch.ForeignChanges) return "recovery-required";
            // Undo is tried first, only on a closed record the batch reports as its own. Restore
            // is the fallback.
            bool restored = settled &&
                Try(() => batch.CanUndoOwned(serial)) &&
                Try(() => batch.Undo(serial)) && Try(batch.VerifyRestored);
            if (!restored && !batch.ForeignChanges)
                restored = Try(batch.Restore) && Try(batch.VerifyRestored);
            if (!settled) settled = Try(() => batch.End(serial));
            return restored && settled && !batch.ForeignChanges
                ? "rolled-back" : "recovery-required";
        }
        finally
        {
            // Redraw runs only after a commit, and its failure never changes the returned status.
            if (applied)
                try { batch.Redraw(); } catch { }
        }
    }
    /// <summary>
    /// Turns exceptions into false so one failing recovery step does not skip the rest.
    /// </summary>
    private static bool Try(Func<bool> step)
    {
        try { return step(); }
        catch { return false; }
    }
}
/// <summary>
/// TryCommit only invokes the callback; nothing here checks Token.
/// </summary>
internal sealed class ReverseCommitGuard
{
    private readonly Func<bool> _commit;
    internal CancellationToken Token { get; }
    internal ReverseCommitGuard(CancellationToken token, Func<bool> commit)
    {
        Token = token;
        _commit = commit;
    }
    internal bool TryCommit() => _commit();
}
