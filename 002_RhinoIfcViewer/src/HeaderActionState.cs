namespace RhinoIfcViewer;

/// <summary>
/// The header button's state for the active document: Import IFC until an export commits, then
/// Refresh. One export ticket is outstanding at a time; a document change or Dispose voids it.
/// </summary>
internal sealed class HeaderActionState : IDisposable
{
    private readonly object _gate = new();
    private HeaderActionStateKind _kind;
    private HeaderActionStateKind _beforeExport;
    private HeaderExportTicket? _ticket;
    private uint? _activeDocumentSerial;

    internal HeaderActionStateKind Kind { get { lock (_gate) return _kind; } }

    internal uint? ActiveDocumentSerial { get { lock (_gate) return _activeDocumentSerial; } }

    /// <summary>Another document starts at Import IFC.</summary>
    internal void ChangeDocument(uint? documentSerial)
    {
        lock (_gate)
        {
            if (_kind == HeaderActionStateKind.Disposed) return;
            _activeDocumentSerial = documentSerial;
            _kind = HeaderActionStateKind.ImportIfc;
            _ticket = null;
        }
    }

    /// <summary>
    /// Refused while an export runs, after Dispose, or for a document other than the active one.
    /// With no active document the first export adopts its serial.
    /// </summary>
    internal bool TryBeginExport(uint documentSerial, out HeaderExportTicket ticket)
    {
        lock (_gate)
        {
            ticket = new HeaderExportTicket(Guid.NewGuid(), documentSerial);
            if (_kind is HeaderActionStateKind.Exporting or HeaderActionStateKind.Disposed ||
                (_activeDocumentSerial ?? documentSerial) != documentSerial)
                return false;
            _activeDocumentSerial = documentSerial;
            _beforeExport = _kind;
            _kind = HeaderActionStateKind.Exporting;
            _ticket = ticket;
            return true;
        }
    }

    /// <summary>The state before the export comes back; false for a ticket that is no longer current.</summary>
    internal bool TryRollbackFailure(HeaderExportTicket ticket) => TryEnd(ticket, success: false);

    internal bool TryCommitSuccess(HeaderExportTicket ticket) => TryEnd(ticket, success: true);

    public void Dispose()
    {
        lock (_gate)
        {
            _kind = HeaderActionStateKind.Disposed;
            _ticket = null;
        }
    }

    private bool TryEnd(HeaderExportTicket ticket, bool success)
    {
        lock (_gate)
        {
            if (_ticket != ticket) return false;
            _ticket = null;
            _kind = success ? HeaderActionStateKind.Refresh : _beforeExport;
            return true;
        }
    }
}

/// <summary>The outcome the header's status line shows, with its detail text.</summary>
internal sealed class HeaderStatusState
{
    private readonly object _gate = new();
    private HeaderActionOutcomeKind _kind;
    private string? _detail;

    internal HeaderActionOutcomeKind Kind { get { lock (_gate) return _kind; } }

    internal string? Detail { get { lock (_gate) return _detail; } }

    internal void SetActionOutcome(HeaderActionOutcomeKind kind, string? detail)
    {
        lock (_gate) (_kind, _detail) = (kind, detail);
    }

    internal void ClearActionOutcome() => SetActionOutcome(HeaderActionOutcomeKind.None, null);
}
