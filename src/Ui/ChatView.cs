/*
 * Shows a chat transcript as a top-down stack of full-width row panels, each holding one coloured
 * label bubble. Add measures the text against a share of the row width, sizes the bubble to fit,
 * aligns it right for Me, centred for Sys and left otherwise, then scrolls it into view. Each
 * row's Tag keeps the kind and bubble width, so Reflow can widen rows and re-place bubbles
 * whenever the flow panel resizes. Clear removes every row and disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HostAgent.Ui;

/// <summary>Chat window content: message bubbles in a scrollable column.</summary>
public sealed class ChatView : Panel
{
    public enum Kind { Me, Them, Sys }

    static readonly Color Field = Color.FromArgb(13, 24, 44);
    static readonly Color Panel2 = Color.FromArgb(25, 41, 74);
    static readonly Color Ink = Color.FromArgb(233, 238, 247);
    static readonly Color Muted = Color.FromArgb(147, 161, 181);
    static readonly Color Accent = Color.FromArgb(6, 147, 227);

    readonly FlowLayoutPanel _flow;

    public ChatView()
    {
        BackColor = Field;
        BorderStyle = BorderStyle.FixedSingle;
        _flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Field,
            Padding = new Padding(6),
        };
        Controls.Add(_flow);
        // Keep rows spanning the full width as the user resizes the window
        // (otherwise the bubble rows stay at their first-add width).
        _flow.Resize += (_, _) => Reflow();
    }

    public void Clear()
    {
        // The removed rows are disposed, and with them their bubbles and fonts.
        var rows = new Control[_flow.Controls.Count];
        _flow.Controls.CopyTo(rows, 0);
        _flow.Controls.Clear();
        foreach (var row in rows) row.Dispose();
    }

    public void Add(string text, Kind kind)
    {
        // Calls from other threads are re-posted with BeginInvoke, so such a call returns before
        // the bubble exists.
        if (InvokeRequired) { BeginInvoke(() => Add(text, kind)); return; }
        int rowW = RowWidth();

        var font = new Font("Segoe UI", kind == Kind.Sys ? 8f : 9f);
        var (fg, bg) = kind switch
        {
            Kind.Me => (Color.White, Accent),
            Kind.Them => (Ink, Panel2),
            _ => (Muted, Field),
        };
        int maxW = (int)(rowW * (kind == Kind.Sys ? 0.96 : 0.78));
        int textW = Math.Max(40, maxW - 18);
        var sz = TextRenderer.MeasureText(text, font, new Size(textW, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // Bubble size is the measured text plus label padding, with the width capped at maxW: text
        // measured at 100×15 gives a 118×27 bubble.
        int bw = Math.Min(maxW, sz.Width + 18);
        int bh = sz.Height + 12;

        var bubble = new Label
        {
            Text = text,
            Font = font,
            ForeColor = fg,
            BackColor = bg,
            AutoSize = false,
            Size = new Size(bw, bh),
            Padding = new Padding(9, 6, 9, 6),
            TextAlign = kind == Kind.Sys ? ContentAlignment.MiddleCenter : ContentAlignment.TopLeft,
        };
        bubble.Disposed += (_, _) => font.Dispose();   // a Label does not dispose its Font
        // The rounded region is built once from the bubble's size, which Reflow never changes, so
        // it stays valid after resizes.
        if (kind is not Kind.Sys) RoundCorners(bubble);

        // Full-width row in the vertical FlowLayout, so bubbles stack
        // top-to-bottom as they're added instead of sitting side-by-side.
        var row = new Panel { Width = rowW, Height = bh + 4, Margin = new Padding(0, 2, 0, 2) };
        row.Tag = (kind, bw); // remembered so resize can re-place the bubble
        row.Controls.Add(bubble);
        PlaceBubble(row, bubble, kind, bw, rowW);
        _flow.Controls.Add(row);
        _flow.ScrollControlIntoView(row);
    }

    /// <summary>
    /// Scroll bar width is always reserved, shown or not, so rows never force a horizontal bar;
    /// client 400, padding 12 and bar 17 give 367, never below 60.
    /// </summary>
    int RowWidth() => Math.Max(60, _flow.ClientSize.Width - _flow.Padding.Horizontal
        - SystemInformation.VerticalScrollBarWidth - 4);

    static void PlaceBubble(Panel row, Control bubble, Kind kind, int bw, int rowW)
    {
        bubble.Top = 2;
        // Worked example with rowW 367 and bw 118: Me sits at 249, Sys at 124 and Them at 0.
        bubble.Left = kind switch
        {
            Kind.Me => Math.Max(0, rowW - bw),
            Kind.Sys => Math.Max(0, (rowW - bw) / 2),
            _ => 0,
        };
    }

    void Reflow()
    {
        int rowW = RowWidth();
        foreach (Control c in _flow.Controls)
        {
            // Rows without the (kind, width) tag or without a child bubble are left as they are.
            if (c is Panel row && row.Tag is (Kind kind, int bw) && row.Controls.Count > 0)
            {
                row.Width = rowW;
                PlaceBubble(row, row.Controls[0], kind, bw, rowW);
            }
        }
    }

    static void RoundCorners(Control c)
    {
        // Four 10×10 arcs, taken clockwise from the top-left, give corners of radius 5, and the
        // region clips the label to that outline.
        using var path = new GraphicsPath();
        int w = c.Width, h = c.Height;
        path.AddArc(0, 0, 10, 10, 180, 90);
        path.AddArc(w - 10, 0, 10, 10, 270, 90);
        path.AddArc(w - 10, h - 10, 10, 10, 0, 90);
        path.AddArc(0, h - 10, 10, 10, 90, 90);
        path.CloseFigure();
        c.Region = new Region(path);
    }
}
