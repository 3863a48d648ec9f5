using System.Drawing.Drawing2D;
using Optimizer.Utils;

namespace Optimizer.Controls;

/// <summary>
/// Flat progress bar in the theme's colours. Value is kept between 0 and 100; Caption is drawn
/// over the bar.
/// </summary>
public class FensavanProgressBar : Control
{
    private int _value;
    private string _caption = string.Empty;

    public FensavanProgressBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 26;
        BackColor = FensavanTheme.Background;
        ForeColor = FensavanTheme.Text;
        Font = FensavanTheme.FontBody(8f, FontStyle.Bold);
    }

    public int Value
    {
        get => _value;
        set { _value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
    }

    public string Caption
    {
        get => _caption;
        set { _caption = value ?? string.Empty; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        if (rect.Width <= 0 || rect.Height <= 0) return;
        using (var track = new SolidBrush(FensavanTheme.Field))
        using (var border = new Pen(FensavanTheme.BorderSoft))
        {
            g.FillRectangle(track, rect);
            g.DrawRectangle(border, rect);
        }

        var filled = (int)(rect.Width * (_value / 100.0));
        if (filled > 0)
        {
            using var brush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, filled), Height), FensavanTheme.AccentBlue, FensavanTheme.Accent, 0f);
            g.FillRectangle(brush, new Rectangle(1, 1, Math.Max(0, filled - 1), rect.Height - 1));
        }

        var text = string.IsNullOrEmpty(_caption) ? _value + "%" : $"{_caption}  {_value}%";
        TextRenderer.DrawText(g, text, Font, rect, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}
