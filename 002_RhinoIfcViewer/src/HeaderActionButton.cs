/*
 * Owner-drawn rounded header button that moves through import, exporting, uploading and refresh
 * states. UpdateVisualState and UpdateUploadingVisualState set its text, enabled flag, accessible
 * name and tooltip. It tracks hover, mouse press and Space press itself, and OnPaint uses these
 * flags to pick fill, text and border colors, either from a fixed palette or from system colors in
 * high contrast. GetPreferredSize measures all four labels, so the button keeps one width as its
 * state changes. All sizes are logical 96-DPI values scaled by the DPI read from the control's
 * Graphics.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RhinoIfcViewer;

internal sealed class HeaderActionButton : Button
{
    /// <summary>
    /// Logical sizes at 96 DPI, multiplied by DeviceDpi / 96 at layout and paint time.
    /// </summary>
    private const float LogicalCornerRadius = 7f;
    private const float LogicalBorderWidth = 1f;
    private const int LogicalHeight = 24;
    private const int LogicalHorizontalPadding = 6;

    /// <summary>
    /// Palette used only outside high contrast.
    /// </summary>
    private static readonly Color NormalBackColor = Color.FromArgb(235, 238, 242);
    private static readonly Color HoverBackColor = Color.FromArgb(255, 255, 255);
    private static readonly Color PressedBackColor = Color.FromArgb(209, 213, 219);
    private static readonly Color BorderColor = Color.FromArgb(209, 213, 219);
    private static readonly Color NormalTextColor = Color.FromArgb(31, 41, 55);
    private static readonly Color DisabledTextColor = Color.FromArgb(107, 114, 128);

    /// <summary>
    /// Font owned by this button and disposed in Dispose.
    /// </summary>
    private readonly Font _boldFont;
    private bool _isHighContrast;
    private bool _isHovered;
    private bool _isMouseDown;
    private bool _isSpaceKeyDown;
    /// <summary>
    /// Empty until ApplyTheme runs; OnPaint then falls back to the parent's BackColor, or
    /// SystemColors.Control when there is no parent.
    /// </summary>
    private Color _parentHeaderColor = Color.Empty;

    public HeaderActionButton()
    {
        // UserPaint with AllPaintingInWmPaint means OnPaint draws the whole button, double
        // buffering avoids flicker, and ResizeRedraw repaints on every resize.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint,
            true);

        _boldFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        Font = _boldFont;

        // Size comes from GetPreferredSize.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Cursor = Cursors.Hand;
        TabStop = true;
        AutoEllipsis = true;

        Padding = Padding.Empty;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ToolTip? ToolTip { get; set; }

    /// <summary>
    /// Hides Control.DeviceDpi, which Mono's Windows Forms lacks: the DPI is read from the control's
    /// Graphics.
    /// </summary>
    private new int DeviceDpi
    {
        get
        {
            using Graphics g = CreateGraphics();
            // For example, 144 DPI gives a scale of 1.5 wherever this is divided by 96; a new
            // Graphics is created on each read.
            return (int)Math.Round(g.DpiX);
        }
    }

    /// <summary>
    /// A mouse press shows as pressed only while the pointer is over the button and capture is
    /// held, so dragging off looks released; a held Space always shows as pressed.
    /// </summary>
    private bool IsPressed => (_isMouseDown && _isHovered && Capture) || _isSpaceKeyDown;

    public void ApplyTheme(Color parentHeaderColor, bool isHighContrast)
    {
        _parentHeaderColor = parentHeaderColor;
        _isHighContrast = isHighContrast;

        // In high contrast the button takes the header's color and system text color; otherwise it
        // uses the fixed palette.
        if (isHighContrast)
        {
            BackColor = parentHeaderColor;
            ForeColor = SystemColors.ControlText;
        }
        else
        {
            BackColor = NormalBackColor;
            ForeColor = NormalTextColor;
        }
        Invalidate();
    }

    public void UpdateVisualState(HeaderActionStateKind state)
    {
        string tooltip;
        switch (state)
        {
            // The three main states set text, enabled flag and tooltip together.
            case HeaderActionStateKind.ImportIfc:
                Text = "Import IFC";
                Enabled = true;
                tooltip = "Capture, export, and upload the active Rhino document. The web workspace may show an earlier snapshot. Import or Refresh sends the active Rhino document.";
                break;
            case HeaderActionStateKind.Exporting:
                Text = "Exporting…";
                Enabled = false;
                tooltip = "Exporting…";
                break;
            case HeaderActionStateKind.Refresh:
                Text = "Refresh";
                Enabled = true;
                tooltip = "Capture a new IFC snapshot of the active Rhino document and upload it. The web workspace may show an earlier snapshot. Import or Refresh sends the active Rhino document.";
                break;
            case HeaderActionStateKind.Disposed:
                // The Disposed state disables the button but keeps its current text.
                Enabled = false;
                tooltip = string.Empty;
                break;
            default:
                tooltip = string.Empty;
                break;
        }

        AccessibleName = Text;
        // An empty tooltip, as for Disposed or an unknown state, leaves the previously set tooltip
        // in place.
        if (ToolTip is not null && !string.IsNullOrEmpty(tooltip))
        {
            ToolTip.SetToolTip(this, tooltip);
        }

        Invalidate();
    }

    internal void UpdateUploadingVisualState()
    {
        Text = "Uploading…";
        Enabled = false;
        AccessibleName = Text;
        ToolTip?.SetToolTip(
            this,
            "Uploading the exported IFC snapshot to BrasaVan…");

        Invalidate();
    }

    /// <summary>
    /// Ignores proposedSize and sizes for the widest and tallest of the four labels, so switching
    /// state never resizes the header. At 144 DPI: padding 9 and border ceil(1.5)=2, so width =
    /// widest + 22 and height = max(36, tallest + 6).
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        float scale = DeviceDpi / 96f;
        int paddingOffset = (int)Math.Round(LogicalHorizontalPadding * scale);
        int borderOffset = (int)Math.Ceiling(LogicalBorderWidth * scale);

        using Graphics g = CreateGraphics();

        Size importSize = TextRenderer.MeasureText(
            g,
            "Import IFC",
            Font,
            Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        Size exportingSize = TextRenderer.MeasureText(
            g,
            "Exporting…",
            Font,
            Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        Size uploadingSize = TextRenderer.MeasureText(
            g,
            "Uploading…",
            Font,
            Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        Size refreshSize = TextRenderer.MeasureText(
            g,
            "Refresh",
            Font,
            Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        int maxWidth = Math.Max(
            importSize.Width,
            Math.Max(exportingSize.Width, Math.Max(uploadingSize.Width, refreshSize.Width)));

        int maxHeight = Math.Max(
            importSize.Height,
            Math.Max(exportingSize.Height, Math.Max(uploadingSize.Height, refreshSize.Height)));

        int width = maxWidth + (2 * (paddingOffset + borderOffset));
        int physicalHeight = Math.Max(
            (int)Math.Round(LogicalHeight * scale),
            maxHeight + (int)Math.Round(4 * scale));

        return new Size(width, physicalHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Nothing is drawn when the button is one pixel or less in either direction.
        if (Width <= 1 || Height <= 1)
            return;

        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

        // The header color fills the corners left outside the rounded shape so they blend with the
        // header.
        Color headerColor = _parentHeaderColor.IsEmpty ? Parent?.BackColor ?? SystemColors.Control : _parentHeaderColor;

        using (SolidBrush bgBrush = new SolidBrush(headerColor))
        {
            g.FillRectangle(bgBrush, ClientRectangle);
        }

        float scale = DeviceDpi / 96f;
        float cornerRadius = LogicalCornerRadius * scale;
        // The border is at least one pixel, and the rectangle is inset by half of it so the
        // centered pen stroke stays inside the client area.
        float borderWidth = Math.Max(1f, LogicalBorderWidth * scale);
        float inset = borderWidth / 2f;

        RectangleF rect = new RectangleF(
            inset,
            inset,
            Width - borderWidth,
            Height - borderWidth);

        // Keeps the arcs from overlapping on small buttons. For example, a 10 px high button at 96
        // DPI gives a 9 px rectangle, so the limit is 3.5 and the 7 px radius drops to 3.5; the
        // radius never goes below 1.
        float maxCornerRadius = Math.Min(rect.Width, rect.Height) / 2f - 1f;
        if (cornerRadius > maxCornerRadius)
        {
            cornerRadius = Math.Max(1f, maxCornerRadius);
        }

        Color fillColor, textColor, borderActiveColor;
        // States are checked in the order disabled, pressed, hovered, normal, so a disabled button
        // never shows as pressed or hovered.
        if (_isHighContrast)
        {
            if (!Enabled)
            {
                fillColor = SystemColors.Control;
                textColor = SystemColors.GrayText;
                borderActiveColor = SystemColors.ControlDark;
            }
            else if (IsPressed)
            {
                fillColor = SystemColors.HotTrack;
                textColor = SystemColors.HighlightText;
                borderActiveColor = SystemColors.Highlight;
            }
            else if (_isHovered)
            {
                fillColor = SystemColors.Highlight;
                textColor = SystemColors.HighlightText;
                borderActiveColor = SystemColors.Highlight;
            }
            else
            {
                fillColor = SystemColors.Control;
                textColor = SystemColors.ControlText;
                borderActiveColor = SystemColors.ControlDark;
            }
        }
        else
        {
            if (!Enabled)
            {
                fillColor = NormalBackColor;
                textColor = DisabledTextColor;
                borderActiveColor = BorderColor;
            }
            else if (IsPressed)
            {
                fillColor = PressedBackColor;
                textColor = NormalTextColor;
                borderActiveColor = BorderColor;
            }
            else if (_isHovered)
            {
                fillColor = HoverBackColor;
                textColor = NormalTextColor;
                borderActiveColor = BorderColor;
            }
            else
            {
                fillColor = NormalBackColor;
                textColor = NormalTextColor;
                borderActiveColor = BorderColor;
            }
        }

        using (GraphicsPath path = CreateRoundedRectanglePath(rect, cornerRadius))
        {
            using (SolidBrush bgBrush = new SolidBrush(fillColor))
            {
                g.FillPath(bgBrush, path);
            }

            using (Pen borderPen = new Pen(borderActiveColor, borderWidth))
            {
                g.DrawPath(borderPen, path);
            }
        }

        if (!string.IsNullOrEmpty(Text))
        {
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter |
                                    TextFormatFlags.VerticalCenter |
                                    TextFormatFlags.SingleLine |
                                    TextFormatFlags.NoPrefix;

            // Text is centered over the full client rectangle, and NoPrefix draws '&' literally.
            TextRenderer.DrawText(
                g,
                Text,
                Font,
                ClientRectangle,
                textColor,
                flags | TextFormatFlags.NoPadding);
        }

        if (Focused && ShowFocusCues)
        {
            // Places the focus rectangle inside the border with a scaled gap; at 96 DPI the inset
            // is 1 + 2 = 3 px.
            int focusInset = (int)Math.Ceiling(borderWidth) + (int)Math.Max(1, Math.Round(2 * scale));
            Rectangle focusRect = new Rectangle(
                focusInset,
                focusInset,
                Math.Max(1, Width - (focusInset * 2)),
                Math.Max(1, Height - (focusInset * 2)));

            ControlPaint.DrawFocusRectangle(g, focusRect);
        }
    }

    /// <summary>
    /// Builds four quarter arcs, starting at the top-left corner and going clockwise; CloseFigure
    /// adds the remaining straight edge, and the figure's edges connect the arcs.
    /// </summary>
    private static GraphicsPath CreateRoundedRectanglePath(RectangleF bounds, float radius)
    {
        GraphicsPath path = new GraphicsPath();
        float diameter = radius * 2f;
        RectangleF arc = new RectangleF(bounds.Location, new SizeF(diameter, diameter));

        path.AddArc(arc, 180f, 90f);

        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270f, 90f);

        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0f, 90f);

        arc.X = bounds.Left;
        path.AddArc(arc, 90f, 90f);

        path.CloseFigure();
        return path;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _isHovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _isHovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _isMouseDown = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _isMouseDown = false;
            Invalidate();
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hover is recomputed only while the mouse is held, because capture keeps mouse events
        // coming after the pointer leaves.
        if (_isMouseDown)
        {
            bool isOver = ClientRectangle.Contains(e.Location);
            if (_isHovered != isOver)
            {
                _isHovered = isOver;
                Invalidate();
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // Losing capture, for example to another window, ends the mouse press so the button cannot
        // stay drawn pressed.
        if (!Capture)
        {
            _isMouseDown = false;
            Invalidate();
        }
        base.OnMouseCaptureChanged(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The flag check ignores key auto-repeat, so only the first KeyDown triggers a repaint.
        if (e.KeyCode == Keys.Space && !_isSpaceKeyDown)
        {
            _isSpaceKeyDown = true;
            Invalidate();
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space && _isSpaceKeyDown)
        {
            _isSpaceKeyDown = false;
            Invalidate();
        }
        base.OnKeyUp(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        // Press flags are cleared because a KeyUp or MouseUp may go to another control after focus
        // moves.
        _isMouseDown = false;
        _isSpaceKeyDown = false;
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // All interaction flags are reset so the button comes back enabled in its normal look.
        _isHovered = false;
        _isMouseDown = false;
        _isSpaceKeyDown = false;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        Invalidate();
        base.OnSizeChanged(e);
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // The preferred size depends on DPI, so the parent is asked to lay out again after a DPI
        // change.
        Parent?.PerformLayout(this, "PreferredSize");
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _boldFont?.Dispose();
        }
        base.Dispose(disposing);
    }
}
