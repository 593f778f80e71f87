using BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

internal interface IActiveModelSnapshotSource
{
    Task<ModelSnapshot> CaptureAsync(CancellationToken token);
}

/// <summary>
/// Capture and export are separate calls, and the snapshot from capture is what ExportAsync
/// receives.
/// </summary>
internal interface IHeaderExportService
{
    Task<ModelSnapshot> CaptureAsync(CancellationToken token);
    Task<ExportResult> ExportAsync(ModelSnapshot snapshot, CancellationToken token);
}

internal enum HeaderActionStateKind
{
    ImportIfc,
    Exporting,
    Refresh,
    Disposed
}

internal enum HeaderActionOutcomeKind
{
    None,
    Busy,
    Success,
    EmptyGeometry,
    NoDocument,
    Failure,
    Uploading,
    Uploaded,
    UploadFailure,
    DisplayUnavailable,
    ActionFailure,
    Sending,
    Opened,
    SendFailure
}

/// <summary>
/// Joins the header's controls to the export operation: the action button runs Import IFC or
/// Refresh on the active document, Upload &amp; Open uploads the latest export, and Update shows the
/// operation's state.
/// </summary>
internal sealed class HeaderActionController
{
    private readonly HeaderExportOperation _operation;
    private readonly HeaderActionButton _action;
    private readonly Button _upload;
    private readonly Label _status;

    internal HeaderActionController(HeaderExportOperation operation, HeaderActionButton action, Button upload, Label status)
    {
        (_operation, _action, _upload, _status) = (operation, action, upload, status);
        action.Click += (_, _) => _ = operation.ExecuteAsync(ActiveDocumentSerial);
        upload.Click += (_, _) => _ = operation.RetryUploadAsync(ActiveDocumentSerial);
        Update();
    }

    internal void Update()
    {
        if (_operation.IsUploading) _action.UpdateUploadingVisualState();
        else _action.UpdateVisualState(_operation.ActionState.Kind);
        _upload.Enabled = _operation.CanRetryUpload;
        // Each new outcome is also written to the command line, as the panel may be hidden.
        string text = StatusText(_operation.StatusState.Kind, _operation.StatusState.Detail);
        if (text == _status.Text) return;
        _status.Text = text;
        if (text.Length > 0) Rhino.RhinoApp.WriteLine(text);
    }

    private static uint? ActiveDocumentSerial() => Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber;

    /// <summary>The outcome's detail where it has one; the outcome itself otherwise.</summary>
    internal static string StatusText(HeaderActionOutcomeKind kind, string? detail) => kind switch
    {
        HeaderActionOutcomeKind.EmptyGeometry => detail is null ? "Nothing to export." : $"Nothing to export ({detail}).",
        _ when detail is not null => detail,
        HeaderActionOutcomeKind.Busy => "Exporting the active Rhino document…",
        HeaderActionOutcomeKind.NoDocument => "No active Rhino document.",
        HeaderActionOutcomeKind.Uploading => "Uploading the IFC file to BrasaVan…",
        HeaderActionOutcomeKind.Uploaded => "Uploaded and opened in the BrasaVan panel.",
        HeaderActionOutcomeKind.Opened => "Opened in the BrasaVan panel.",
        HeaderActionOutcomeKind.SendFailure => "The BrasaVan panel did not take the IFC file. Use Refresh to send it again.",
        HeaderActionOutcomeKind.None => string.Empty,
        _ => "The action failed."
    };
}
