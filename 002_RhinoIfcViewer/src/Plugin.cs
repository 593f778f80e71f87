using System.Diagnostics;
using System.Runtime.InteropServices;
using BrasaVan.Integration.Upload;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

// The plug-in id that the installer registers (PluginRegistrationReader).
[assembly: Guid("5f99a061-1094-4edf-a28a-c88b4c0d3391")]

namespace RhinoIfcViewer;

/// <summary>
/// The plug-in: its load registers the BrasaVan panel, and the panel asks it for its content.
/// </summary>
public sealed class Plugin : PlugIn
{
    private HeaderExportOperation? _operation;
    private IfcPlatformUploader? _uploader;
    private HostEventSubscriptions? _events;
    private PlatformPanelContent? _content;
    private DocumentRevisionState? _revisions;

    public Plugin() => Instance = this;

    public static Plugin Instance { get; private set; } = null!;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(ViewerPanel), "BrasaVan", SystemIcons.Application);
        StartExport();
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Throws when the panel cannot be shown; the command reports that.
    /// </summary>
    public void OpenViewer()
    {
        if (!Panels.OpenPanel(ViewerPanel.PanelId))
            throw new InvalidOperationException("The BrasaVan panel is not registered.");
    }

    /// <summary>
    /// Throws when the content cannot be created; the panel then shows its Retry view.
    /// </summary>
    public Control CreatePanelContent()
    {
        var content = new PlatformPanelContent(new Uri(BrasaVanConfig.PlatformUrl), _operation!, _revisions!);
        _content = content;
        // A closed panel's session results go with it.
        content.Disposed += (_, _) =>
        {
            if (_content == content) _content = null;
            _operation?.ClearOwnedSessionResults();
        };
        return content;
    }

    protected override void OnShutdown()
    {
        _operation?.ClearOwnedSessionResults();
        _operation?.Dispose();
        _events?.Dispose();
        _uploader?.Dispose();
    }

    /// <summary>
    /// One revision state shared by the capture, the operation, the tracker and the panel's reverse writer. The export goes to
    /// the open panel's page, or is uploaded and opened in its web view; each edit of the active
    /// document after an export marks it changed.
    /// </summary>
    private void StartExport()
    {
        var revisions = _revisions = new DocumentRevisionState();
        var scheduler = new UiCaptureScheduler(action => RhinoApp.InvokeOnUiThread(action));
        _uploader = PlatformUploadComposition.Create();
        var operation = _operation = new HeaderExportOperation(
            HeaderExportComposition.CreateService(revisions, scheduler), new HeaderActionState(), new HeaderStatusState(),
            RhinoApp.WriteLine, _uploader,
            (upload, isCurrent, token) => _content?.OpenUploadAsync(upload, isCurrent, token) ?? Task.FromResult(false),
            () => _content?.UpdateHeader(),
            Stopwatch.GetTimestamp, MonotonicClock.GetElapsedTime, revisions,
            (result, stamp, isCurrent, token) => _content?.Bridge.DeliverAsync(result, stamp, isCurrent, token) ?? Task.FromResult(false));
        _events = new HostEventSubscriptions(RhinoApp.WriteLine);
        new RhinoDocumentRevisionTracker(serial => operation.MarkDocumentChanged(serial, _content?.Bridge.OwnsNativeRevision(serial) == true),
            RhinoApp.WriteLine).Register(_events);
        _events.Add(() => RhinoDoc.NewDocument += OnActiveDocument, () => RhinoDoc.NewDocument -= OnActiveDocument);
        _events.Add(() => RhinoDoc.EndOpenDocument += OnActiveDocument, () => RhinoDoc.EndOpenDocument -= OnActiveDocument);
        _events.Add(() => RhinoDoc.CloseDocument += OnActiveDocument, () => RhinoDoc.CloseDocument -= OnActiveDocument);
        operation.ChangeDocument(RhinoDoc.ActiveDoc?.RuntimeSerialNumber);
    }

    /// <summary>The active document changes when one is created, opened or closed.</summary>
    private void OnActiveDocument(object? sender, DocumentEventArgs e) =>
        _operation?.ChangeDocument(RhinoDoc.ActiveDoc?.RuntimeSerialNumber);
}
