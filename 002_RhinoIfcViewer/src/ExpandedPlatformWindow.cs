/*
 * Shows a resizable, DPI-scaled form on the screen that holds a given control, with restore bounds
 * centered on that screen's working area, then opens it maximized and owned by the Rhino main
 * window when its handle is available.
 */
#nullable enable
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RhinoIfcViewer;

internal sealed class ExpandedPlatformWindow : Form
{
    public ExpandedPlatformWindow()
    {
        SuspendLayout();

        Text = "BrasaVan";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        ShowInTaskbar = false;
        TopMost = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(false);
    }

    internal void ShowExpanded(Control sourceControl)
    {
        ArgumentNullException.ThrowIfNull(sourceControl);

        var workingArea = Screen.FromControl(sourceControl).WorkingArea;
        // The window is 80% of the working area, clamped to 400–1200 wide and 300–800 high. For
        // example, a 1920×1040 area gives 1536→1200 by 832→800, and left = X + (1920−1200)/2 = X +
        // 360.
        var width = Math.Min(1200, Math.Max(400, (int)(workingArea.Width * 0.8)));
        var height = Math.Min(800, Math.Max(300, (int)(workingArea.Height * 0.8)));

        var left = workingArea.X + Math.Max(0, (workingArea.Width - width) / 2);
        var top = workingArea.Y + Math.Max(0, (workingArea.Height - height) / 2);

        Bounds = new Rectangle(left, top, width, height);
        // Bounds are set before maximizing so they serve as the size and position the window
        // returns to when restored.
        WindowState = FormWindowState.Maximized;

        // With an owner, the form stays above the Rhino main window; without a handle it is shown
        // unowned.
        var handle = Rhino.RhinoApp.MainWindowHandle();
        if (handle != IntPtr.Zero)
            Show(new WindowOwner(handle));
        else
            Show();
    }

    /// <summary>
    /// Adapts a raw window handle to the IWin32Window that Show expects.
    /// </summary>
    private sealed class WindowOwner(IntPtr handle) : IWin32Window
    {
        public IntPtr Handle { get; } = handle;
    }
}
