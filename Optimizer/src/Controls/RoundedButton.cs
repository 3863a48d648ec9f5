using System.Drawing.Drawing2D;
using Optimizer.Utils;

namespace Optimizer.Controls;

/// <summary>
/// Owner-drawn rounded button. Clicked is raised by a click (mouse or keyboard) while enabled.
/// </summary>
public class RoundedButton : Control
{
    private bool _hover;
    private bool _pressed;

    public RoundedButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(132, 34);
        Cursor = Cursors.Hand;
        BackColor = FensavanTheme.Background;
        ForeColor = Color.White;
        Font = FensavanTheme.FontBody(8f, FontStyle.Bold);
    }

    public event EventHandler? Clicked;

    public int CornerRadius { get; set; } = UIConstants.ButtonCornerRadius;

    public Color BaseColor { get; set; } = FensavanTheme.Field;

    public Color HoverColor { get; set; } = FensavanTheme.ButtonHover;

    public Color PressedColor { get; set; } = FensavanTheme.ButtonPressed;

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Enabled) Clicked?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode is Keys.Enter or Keys.Space) OnClick(EventArgs.Empty);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _pressed = e.Button == MouseButtons.Left; Invalidate(); }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? BackColor);
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        if (rect.Width <= 0 || rect.Height <= 0) return;
        var fill = !Enabled ? Color.FromArgb(110, BaseColor) : _pressed ? PressedColor : _hover ? HoverColor : BaseColor;
        // The theme's path takes the full bounds and keeps its 1 px border inside them.
        using var path = FensavanTheme.RoundedRect(new Rectangle(0, 0, Width, Height), CornerRadius);
        using var brush = new SolidBrush(fill);
        using var border = new Pen(_hover && Enabled ? Color.FromArgb(150, FensavanTheme.Accent) : Color.FromArgb(66, 78, 92), 1f);
        g.FillPath(brush, path);
        g.DrawPath(border, path);
        TextRenderer.DrawText(g, Text, Font, rect, Enabled ? ForeColor : FensavanTheme.SubtleText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}
