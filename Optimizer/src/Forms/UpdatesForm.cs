using System.Drawing;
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
        _version = FensavanTheme.ValueLabel(Application.ProductVersion);
        _package = FensavanTheme.ValueLabel("Verificando...");
        cards.Controls.Add(FensavanTheme.ValueCard("Versao", _version), 0, 0);
        cards.Controls.Add(FensavanTheme.ValueCard("Pacote de lancamento", _package), 1, 0);
        layout.Controls.Add(cards, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 4) };
        _check = FensavanTheme.ActionButton("VERIFICAR NOVAMENTE");
        _check.Width = 160;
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
}
