/*
 * Stacks a clickable header label over a fixed-height body panel, and clicking the header toggles
 * Collapsed. The setter hides or shows Body, swaps the chevron in the header text, and sets the
 * section's own height to the header alone or header plus body, so the surrounding layout closes
 * the gap.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HostAgent.Ui;

/// <summary>Dashboard section with a click-to-collapse header (chevron) and a
/// fixed-height body. Used to tuck the Chat panel away when not needed.</summary>
public sealed class CollapsibleSection : Panel
{
    readonly Label _header;
    readonly string _title;
    readonly int _bodyHeight;
    bool _collapsed;
    public Panel Body { get; }
    static readonly Color Muted = Color.FromArgb(147, 161, 181);

    public CollapsibleSection(string title, int width, int bodyHeight, bool collapsed = false)
    {
        _title = title; _bodyHeight = bodyHeight;
        Width = width;
        Margin = new Padding(0, 0, 0, 6);
        _header = new Label
        {
            Dock = DockStyle.Top, Height = 22, Cursor = Cursors.Hand,
            ForeColor = Muted, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _header.Click += (_, _) => Collapsed = !Collapsed;
        Body = new Panel { Dock = DockStyle.Top, Width = width, Height = bodyHeight };
        Controls.Add(Body);
        // Added after Body, so docking places the header at the very top with Body below it;
        // reversing the two adds would put Body above the header.
        Controls.Add(_header);
        // Going through the property rather than the field sets the header text and initial
        // height; otherwise the header would stay blank.
        Collapsed = collapsed;
    }

    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            _collapsed = value;
            Body.Visible = !value;
            _header.Text = (value ? "▸  " : "▾  ") + _title;
            // With a body height of 200 the section is 222 tall when open and 22 when collapsed.
            Height = _header.Height + (value ? 0 : _bodyHeight);
        }
    }
}
