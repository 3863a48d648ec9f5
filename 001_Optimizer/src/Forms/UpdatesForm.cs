using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Security;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Shows the build version and the release package check, which a button runs again.
/// </summary>
public sealed class UpdatesForm : UserControl
{
    private readonly Label _version;
    private readonly Label _package;
    private readonly TextBox _log;
    private readonly RoundedButton _check;

    public UpdatesForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        layout.Controls.Add(FensavanTheme.PageHeader("Release", "Versao instalada e verificacao de integridade do pacote de lancamento."), 0, 0);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = BackColor };
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        _version = Value(Application.ProductVersion);
        _package = Value("Verificando...");
        cards.Controls.Add(Card("Versao", _version), 0, 0);
        cards.Controls.Add(Card("Pacote de lancamento", _package), 1, 0);
        layout.Controls.Add(cards, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 4) };
        _check = new RoundedButton
        {
            Text = "VERIFICAR NOVAMENTE",
            Width = 160,
            Height = 34,
            CornerRadius = 8,
            BaseColor = FensavanTheme.Field,
            HoverColor = FensavanTheme.ButtonHover,
            PressedColor = FensavanTheme.ButtonPressed,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 7.8f),
            Margin = new Padding(0, 0, 10, 0)
        };
        actions.Controls.Add(_check);
        layout.Controls.Add(actions, 0, 2);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        FensavanTheme.StyleTextBox(_log);
        layout.Controls.Add(_log, 0, 3);

        _check.Clicked += (_, _) => UiTask.FireAndForget(CheckAsync, _check);
        Load += (_, _) => UiTask.FireAndForget(CheckAsync, this);
    }

    /// <summary>
    /// ValidateLaunch passes without a message in two cases: a valid package, or no release.dat at
    /// all (development build); the file's presence tells them apart.
    /// </summary>
    private async Task CheckAsync()
    {
        _check.Enabled = false;
        _package.Text = "Verificando...";
        var (valid, message, hasPackage) = await Task.Run(() =>
        {
            var ok = ReleaseGuard.ValidateLaunch(out var text);
            return (ok, text, File.Exists(Path.Combine(AppContext.BaseDirectory, "release.dat")));
        });
        if (IsDisposed || Disposing) return;
        var text = !valid ? message : hasPackage ? "Pacote de lancamento valido." : "Modo desenvolvimento: sem release.dat.";
        _package.Text = text;
        _package.ForeColor = valid ? Color.FromArgb(122, 220, 160) : Color.FromArgb(255, 150, 150);
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] Versao {Application.ProductVersion}: {text}{Environment.NewLine}");
        _check.Enabled = true;
    }

    private static Label Value(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, BackColor = Color.Transparent, Font = FensavanTheme.FontTitle(12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

    private static Panel Card(string title, Label value)
    {
        var font = FensavanTheme.FontBody(8.3f, FontStyle.Bold);
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 30, 12, 8), BackColor = FensavanTheme.Background, Margin = new Padding(0, 4, 10, 8) };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8);
            TextRenderer.DrawText(e.Graphics, title, font, new Rectangle(12, 9, panel.Width - 24, 18), FensavanTheme.MutedText, TextFormatFlags.EndEllipsis);
        };
        panel.Controls.Add(value);
        return panel;
    }
}
