/*
 * Hosts panel content that is built lazily from the plugin when the panel becomes visible or gets
 * its handle while visible. If building throws, an error view with a Retry button is shown
 * instead. At most one of the content and the error view is held at a time. Each rebuild removes
 * and disposes the previous one first, and disposing the panel does the same.
 */
using System.Runtime.InteropServices;

namespace RhinoIfcViewer;

/// <summary>
/// The attribute and PanelId carry the same GUID, so changing one means changing both.
/// </summary>
[Guid("E3A24814-5394-46BB-A607-F137BA9F93F2")]
public sealed class ViewerPanel : UserControl
{
    public static readonly Guid PanelId = new("E3A24814-5394-46BB-A607-F137BA9F93F2");

    private Control? _contentControl;
    private Control? _errorControl;
    public ViewerPanel()
    {
        SuspendLayout();
        Dock = DockStyle.Fill;
        BackColor = SystemColors.Window;
        ResumeLayout(false);
    }
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Both fields null means nothing has been built yet; once the error view exists,
        // visibility changes no longer retry, and only the Retry button does.
        if (Visible && _contentControl is null && _errorControl is null)
        {
            EnsureContentCreated();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Same check when the handle is created, for the case where visibility was set first.
        if (Visible && _contentControl is null && _errorControl is null)
        {
            EnsureContentCreated();
        }
    }

    private void EnsureContentCreated()
    {
        // Clears any earlier content or error view so that a retry does not stack controls.
        CleanupContent();
        try
        {
            // Any exception from creating, docking or adding the content is caught. If adding
            // throws after the field is set, ShowError's cleanup still disposes that content.
            Control content = Plugin.Instance.CreatePanelContent();
            content.Dock = DockStyle.Fill;
            _contentControl = content;
            Controls.Add(content);
        }
        catch (Exception)
        {
            ShowError();
        }
    }

    private void ShowError()
    {
        CleanupContent();

        var errorTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16),
            BackColor = SystemColors.Window
        };
        errorTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        errorTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A fixed 12-pixel gap row separates the message in row 0 from the button in row 2.
        errorTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));
        errorTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var messageLabel = new Label
        {
            Text = "Unable to load the BrasaVan platform view. Select Retry to try again.",
            Dock = DockStyle.Top,
            AutoSize = true,
            ForeColor = SystemColors.ControlText
        };

        Button retryButton = new()
        {
            Text = "Retry",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        // Retry runs the same rebuild, which first removes and disposes this error view.
        retryButton.Click += (_, _) => EnsureContentCreated();

        errorTable.Controls.Add(messageLabel, 0, 0);
        errorTable.Controls.Add(retryButton, 0, 2);

        _errorControl = errorTable;
        Controls.Add(errorTable);
    }

    /// <summary>
    /// Each control is removed before it is disposed, and its field is nulled, so a second call
    /// does nothing and the visibility checks see an empty panel again.
    /// </summary>
    private void CleanupContent()
    {
        if (_contentControl is not null)
        {
            Controls.Remove(_contentControl);
            _contentControl.Dispose();
            _contentControl = null;
        }

        if (_errorControl is not null)
        {
            Controls.Remove(_errorControl);
            _errorControl.Dispose();
            _errorControl = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Child views are cleaned up only on explicit disposal, not from a finalizer.
        if (disposing)
        {
            CleanupContent();
        }

        base.Dispose(disposing);
    }
}
