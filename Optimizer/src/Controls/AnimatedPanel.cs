using System.Drawing.Drawing2D;
using Optimizer.Utils;

namespace Optimizer.Controls;

/// <summary>
/// The sidebar: one entry for each page MainForm opens, the brand at the top and a particle
/// background that follows ThemeManager.Settings. It scrolls when the window is shorter than the
/// list.
/// </summary>
public class AnimatedPanel : Panel
{
    private const int HeaderHeight = 96;
    private const int ItemHeight = 34;

    private static readonly string[] Items =
    [
        "Dashboard", "Optimizer", "Magic FPS Engine", "FPS Boost", "Input Lag", "Stutter", "Network",
        "Gamer Mode", "Jogos", "Windows Optimization", "Windows Ultra Performance", "Hardware", "CPU",
        "GPU", "RAM", "Mouse", "Rede", "Pro Tweaks", "Ferramentas", "Limpeza", "Monitor", "BIOS",
        "Backup", "Historico", "Logs", "Apps", "Release", "Conta", "Configuracoes"
    ];

    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly Random _random = new(7);
    private readonly List<PointF> _particles = [];
    private readonly Image? _logo = BrandAssets.LoadLogo();
    private int _active;
    private int _hover = -1;

    public AnimatedPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = FensavanTheme.Shell;
        AutoScroll = true;
        AutoScrollMinSize = new Size(0, HeaderHeight + Items.Length * ItemHeight + 12);
        Cursor = Cursors.Hand;
        for (var i = 0; i < 36; i++) _particles.Add(new PointF(_random.Next(252), _random.Next(900)));
        _timer.Tick += (_, _) => Animate();
        ThemeManager.ThemeChanged += ApplyTheme;
        ApplyTheme();
    }

    public event EventHandler<string>? MenuClicked;

    private void ApplyTheme()
    {
        if (InvokeRequired) { BeginInvoke(new Action(ApplyTheme)); return; }
        var settings = ThemeManager.Settings;
        _timer.Interval = Math.Max(15, settings.AnimSpeed);
        _timer.Enabled = settings.Particles;
        Invalidate();
    }

    private void Animate()
    {
        var height = Math.Max(Height, AutoScrollMinSize.Height);
        for (var i = 0; i < _particles.Count; i++)
        {
            var p = _particles[i];
            _particles[i] = p.Y < -4 ? new PointF(_random.Next(Math.Max(1, Width)), height) : new PointF(p.X, p.Y - 0.6f);
        }
        Invalidate();
    }

    private int IndexAt(Point location)
    {
        var y = location.Y - AutoScrollPosition.Y - HeaderHeight;
        return y < 0 ? -1 : y / ItemHeight < Items.Length ? y / ItemHeight : -1;
    }

    private void Select(int index)
    {
        if (index < 0) return;
        _active = index;
        Invalidate();
        MenuClicked?.Invoke(this, Items[index]);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexAt(e.Location);
        if (index != _hover) { _hover = index; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left) Select(IndexAt(e.Location));
    }

    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }

    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        if (ThemeManager.Settings.Particles)
        {
            using var dot = new SolidBrush(Color.FromArgb(46, FensavanTheme.Accent));
            foreach (var p in _particles) g.FillEllipse(dot, p.X, p.Y + AutoScrollPosition.Y, 3, 3);
        }

        g.TranslateTransform(0, AutoScrollPosition.Y);
        var width = ClientSize.Width;
        if (_logo is not null)
            g.DrawImage(_logo, new Rectangle(18, 18, 60, 60));
        TextRenderer.DrawText(g, UIConstants.AppName, FensavanTheme.FontDisplay(15f, FontStyle.Bold), new Rectangle(_logo is null ? 18 : 88, 22, width - 100, 30), FensavanTheme.Text, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, "AI FPS Booster Pro", FensavanTheme.FontBody(8.5f), new Rectangle(_logo is null ? 18 : 88, 52, width - 100, 20), FensavanTheme.MutedText, TextFormatFlags.EndEllipsis);

        for (var i = 0; i < Items.Length; i++)
        {
            var rect = new Rectangle(12, HeaderHeight + i * ItemHeight, width - 24, ItemHeight - 4);
            if (i == _active || i == _hover)
                FensavanTheme.DrawPremiumPanel(g, rect, 7, hover: i == _hover, accent: i == _active);
            TextRenderer.DrawText(g, Items[i], FensavanTheme.FontBody(9f, i == _active ? FontStyle.Bold : FontStyle.Regular), new Rectangle(rect.Left + 14, rect.Top, rect.Width - 20, rect.Height),
                i == _active ? FensavanTheme.AccentHover : FensavanTheme.MutedText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ThemeManager.ThemeChanged -= ApplyTheme;
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
