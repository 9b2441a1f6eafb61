using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A flat button of the setup form. Primary fills the main action with the accent green and bold
/// text; Compact is the smaller text the form gives its buttons. Both are drawn here, so the
/// form's recolouring of every Button keeps them.
/// </summary>
internal sealed class ModernButton : Button
{
    public bool Primary { get; set; }
    public bool Compact { get; set; }
    protected override void OnPaint(PaintEventArgs e)
    {
        Color back = Primary ? Color.FromArgb(170, 200, 143) : BackColor, fore = !Enabled ? Color.Gray : Primary ? Color.FromArgb(17, 23, 21) : ForeColor;
        e.Graphics.Clear(back);
        using (var pen = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        using (var font = new Font(Font.FontFamily, Compact ? 9.5f : 11f, Primary ? FontStyle.Bold : FontStyle.Regular))
            TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
