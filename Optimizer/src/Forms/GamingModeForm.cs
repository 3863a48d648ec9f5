using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Gamer Mode switch over the FPS Boost Center. On: Windows game mode, then the runtime booster.
/// Off: the booster stops first, then game mode is turned off. The booster also stops with the page.
/// </summary>
public sealed class GamingModeForm : UserControl
{
    private readonly RoundedButton _switch;
    private readonly Label _state;
    private readonly TextBox _log;
    private readonly OptimizationService _optimizer = new();
    private GamingRuntimeBooster? _booster;

    public GamingModeForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = BackColor };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);
        root.Controls.Add(FensavanTheme.PageHeader("Gamer Mode", "Modo Jogo do Windows com runtime boost dos jogos e o FPS Boost Center."), 0, 0);

        var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = FensavanTheme.Background, Padding = new Padding(14, 12, 14, 12), Margin = new Padding(0, 0, 0, 8) };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (card.Width > 1 && card.Height > 1) FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
        };
        _switch = new RoundedButton
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 6),
            CornerRadius = UIConstants.ButtonCornerRadius,
            BaseColor = FensavanTheme.Field,
            HoverColor = FensavanTheme.ButtonHover,
            PressedColor = FensavanTheme.ButtonPressed,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 7.8f)
        };
        _state = new Label { Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, Font = new Font("Segoe UI Semilight", 8.9f), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None };
        FensavanTheme.StyleTextBox(_log);
        card.Controls.Add(_switch, 0, 0);
        card.Controls.Add(_state, 1, 0);
        card.Controls.Add(_log, 0, 1);
        card.SetColumnSpan(_log, 2);
        root.Controls.Add(card, 0, 1);

        // The FPS Boost Center fills the rest; this page already provides the outer padding.
        root.Controls.Add(new FpsBoostForm { Padding = new Padding(0) }, 0, 2);

        _switch.Clicked += (_, _) => UiTask.FireAndForget(ToggleAsync, _switch);
        ShowState();
    }

    private async Task ToggleAsync()
    {
        var enable = _booster == null;
        _switch.Enabled = false;
        try
        {
            if (!enable)
            {
                _booster!.Dispose();
                _booster = null;
                Append("Runtime boost encerrado.");
            }
            var result = await Task.Run(() => _optimizer.SetGameModeEnabled(enable));
            if (IsDisposed || Disposing) return;
            Append((enable ? "Gamer Mode ativado: " : "Gamer Mode desativado: ") + (result.Succeeded ? "OK. " : "IGNORADO. ") + result.Message);
            Append("Game Mode do Windows " + (result.WindowsGameModeChanged ? "alterado" : "sem alteracao") + " | Plano de energia " + (result.PowerPlanChanged ? "alterado" : "sem alteracao") + ".");
            if (enable)
            {
                _booster = new GamingRuntimeBooster();
                _booster.Start();
                Append("Runtime boost iniciado: prioridade de jogos, memoria e apps em segundo plano a cada 25 s.");
            }
        }
        finally
        {
            if (!IsDisposed && !Disposing)
            {
                _switch.Enabled = true;
                ShowState();
            }
        }
    }

    private void ShowState()
    {
        var on = _booster != null;
        _switch.Text = on ? "DESATIVAR GAMER MODE" : "ATIVAR GAMER MODE";
        _state.ForeColor = on ? Color.FromArgb(122, 220, 160) : FensavanTheme.MutedText;
        _state.Text = on ? "Estado: ATIVO (runtime boost em execucao)" : "Estado: DESATIVADO";
    }

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}"); }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _booster?.Dispose();
            _booster = null;
        }
        base.Dispose(disposing);
    }
}
