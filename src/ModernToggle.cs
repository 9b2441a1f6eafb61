using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A check box drawn as an on/off switch beside its text: an accent-green track with the knob on
/// the right when on, a grey track with the knob on the left when off.
/// </summary>
internal sealed class ModernToggle : CheckBox
{
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
        int y = (Height - 20) / 2;
        using (var track = new SolidBrush(Checked ? Color.FromArgb(170, 200, 143) : Color.FromArgb(70, 82, 74))) { g.FillEllipse(track, 0, y, 20, 20); g.FillEllipse(track, 20, y, 20, 20); g.FillRectangle(track, 10, y, 20, 20); }
        using (var knob = new SolidBrush(Checked ? BackColor : ForeColor)) g.FillEllipse(knob, Checked ? 22 : 2, y + 2, 16, 16);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(50, 0, Width - 50, Height), Enabled ? ForeColor : Color.Gray, TextFormatFlags.VerticalCenter);
    }
}
