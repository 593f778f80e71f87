/*
 * Declares the contracts for writing a reverse-sync delta batch into the native document. A
 * binding reports whether it is current, owns a revision serial and applies a batch under a commit
 * guard. A write batch exposes preflight, begin, write, verify and end steps with undo and
 * restore. Two enums name the candidate failures and the write steps.
 */
using BrasaVan.Integration.ReverseSync;

namespace RhinoIfcViewer;

internal interface INativeReverseBinding : IDisposable
{
    bool IsCurrent { get; }
    string HostStamp { get; }
    bool OwnsRevision(uint serial);
    Task<ReverseWriteOutcome> ApplyAsync(ReverseDeltaBatch batch, ReverseCommitGuard guard);
}

internal enum NativeCandidateFailure
{
    None,
    InvalidState,
    UnsupportedGeometry,
    UnsupportedUserData,
    ResourceLimit,
    NativeValidation
}

internal interface INativeWriteBatch
{
    bool ForeignChanges { get; }
    bool Preflight();
    uint Begin();
    bool Write();
    bool VerifyApplied();
    bool End(uint serial);
    bool CanUndoOwned(uint serial);
    bool Undo(uint serial);
    bool Restore();
    bool VerifyRestored();
    void Redraw();
}

internal enum NativeWriteStep
{
    Material,
    Replace,
    Attributes,
    End
}
