/*
 * Shows one optimization goal as a panel and runs it on request. The constructor builds a five-row
 * layout: header, a hero card with goal text and the apply button, a status line, a progress bar
 * and three info tiles. When the control loads, it looks up the goal by id in
 * SmartOptimizationService and fills the named labels in the hero card. A button click runs
 * ApplyAsync, which calls the service on a worker thread and reports progress back into the bar
 * and status label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

public sealed class SmartGoalForm : UserControl
{
    private readonly string _goalId;
    private readonly FensavanProgressBar _progress;
    private readonly Label _status;
    private readonly RoundedButton _button;
    /// <summary>
    /// Stays null until LoadGoal finds a matching id. While it is null, ApplyAsync does nothing.
    /// </summary>
    private SmartOptimizationGoal? _goal;
    private readonly SmartOptimizationService _smart = new();

    public SmartGoalForm(string goalId, string title)
    {
        _goalId = goalId;
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        // The first four rows have fixed heights (56, 104, 34 and 40 px), so the details tiles in
        // the last row get whatever height is left.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = FensavanTheme.Background };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Controls.Add(root);

        root.Controls.Add(Header(title), 0, 0);
        // The button must exist before CreateHero runs, because CreateHero styles it and places it
        // in the hero card. It is assigned here so the readonly field is set in the constructor.
        _button = new RoundedButton();
        root.Controls.Add(CreateHero(), 0, 1);
        _status = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Pronto para otimizar.",
            ForeColor = FensavanTheme.MutedText,
            Font = FensavanTheme.FontBody(8.8f),
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(_status, 0, 2);
        _progress = new FensavanProgressBar { Dock = DockStyle.Fill, Caption = "Pronto", Margin = new Padding(0, 2, 0, 6) };
        root.Controls.Add(_progress, 0, 3);
        root.Controls.Add(DetailsPanel(), 0, 4);
        // The goal lookup waits until the control loads, after the whole tree is built, so
        // Controls.Find in LoadGoal can reach the hero labels.
        Load += (_, _) => LoadGoal();
    }

    private Control Header(string title)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = FensavanTheme.Background };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontDisplay(18f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        panel.Controls.Add(new Label { Text = "Execucao por objetivo, com backup, progresso e sem repetir ajustes ja ativos.", Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(8.6f), TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        return panel;
    }

    private Control CreateHero()
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
            FensavanTheme.DrawPremiumPanel(e.Graphics, rect, 8, false, true);
        };
        // The right column is fixed at 164 px for the button, and the goal text takes the
        // remaining width.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(16, 12, 16, 12), BackColor = FensavanTheme.Background };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164f));
        card.Controls.Add(root);

        var info = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = FensavanTheme.Background };
        info.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
        info.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        info.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // These three labels are found later by their Name values, so renaming one here stops
        // LoadGoal from filling it.
        info.Controls.Add(new Label { Name = "goalTitle", Dock = DockStyle.Fill, ForeColor = FensavanTheme.Accent, Font = FensavanTheme.FontBody(10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 0);
        info.Controls.Add(new Label { Name = "goalDescription", Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontBody(8.2f, FontStyle.Bold), TextAlign = ContentAlignment.TopLeft, AutoEllipsis = true }, 0, 1);
        info.Controls.Add(new Label { Name = "goalChecks", Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(7.8f), TextAlign = ContentAlignment.TopLeft, AutoEllipsis = true }, 0, 2);
        root.Controls.Add(info, 0, 0);

        _button.Text = "APLICAR";
        _button.Dock = DockStyle.Fill;
        _button.Margin = new Padding(10, 24, 0, 24);
        _button.BaseColor = FensavanTheme.Accent;
        _button.HoverColor = FensavanTheme.AccentHover;
        _button.PressedColor = FensavanTheme.ButtonPressed;
        _button.CornerRadius = UIConstants.ButtonCornerRadius;
        _button.ForeColor = Color.FromArgb(2, 9, 12);
        _button.Font = FensavanTheme.FontBody(7.6f, FontStyle.Bold);
        // Clicks go through UiTask.FireAndForget with the button passed along, so exceptions that
        // escape ApplyAsync are not left as an unobserved task.
        _button.Clicked += (_, _) => UiTask.FireAndForget(ApplyAsync, _button);
        root.Controls.Add(_button, 1, 0);
        return card;
    }

    private void LoadGoal()
    {
        // Takes the first goal whose Id matches exactly. If no goal matches, the labels stay empty
        // and the button keeps its default text.
        _goal = _smart.GetGoals().FirstOrDefault(g => g.Id == _goalId);
        if (_goal is null) return;
        // Controls.Find searches recursively, so it reaches labels nested inside the hero card's
        // inner tables.
        foreach (var label in Controls.Find("goalTitle", true).OfType<Label>()) label.Text = _goal.Name;
        foreach (var label in Controls.Find("goalDescription", true).OfType<Label>()) label.Text = _goal.Description;
        foreach (var label in Controls.Find("goalChecks", true).OfType<Label>()) label.Text = string.Join("   ", _goal.CheckLines.Select(x => "- " + x));
        // Only the goal named "APPLY EVERYTHING" keeps its bare name on the button. Any other
        // goal, for example "Rede", shows as "APLICAR Rede".
        _button.Text = _goal.Name == "APPLY EVERYTHING" ? "APPLY EVERYTHING" : "APLICAR " + _goal.Name;
    }

    private async Task ApplyAsync()
    {
        if (_goal is null) return;
        _button.Enabled = false;
        _button.Text = "OTIMIZANDO...";
        _progress.Value = 10;
        _progress.Caption = "Preparando";
        _status.ForeColor = FensavanTheme.Accent;
        _status.Text = "Preparando otimizacoes...";
        // Progress<T> is created here on the UI thread, so each report is posted back to that
        // thread. A report can arrive after the control is disposed, which is why the callback
        // checks the disposed state first.
        var progress = new Progress<SmartOptimizationProgress>(p =>
        {
            if (IsDisposed || Disposing || _progress.IsDisposed || _status.IsDisposed) return;
            _progress.Value = p.Percent;
            _progress.Caption = "Otimizando";
            _status.Text = p.Message;
        });
        try
        {
            // The service runs inside Task.Run so the UI stays responsive. The await then resumes
            // on the UI context, which lets the lines below touch controls directly.
            var report = await Task.Run(async () => await _smart.ApplyGoalAsync(_goal.Id, progress));
            // The user may have left this view while the work ran, so controls are not updated
            // once the form is disposed.
            if (IsDisposed || Disposing) return;
            _progress.Value = 100;
            _progress.Caption = "Concluido";
            _button.Text = "CONCLUIDO";
            _button.BaseColor = FensavanTheme.ButtonActive;
            _status.Text = "Finalizado com ajustes compativeis.";
            // The service's summary is written to the log under the goal name. This is the report
            // the tile says can be found in the logs.
            Logger.LogEntry(_goal.Name, report.Summary, null);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            if (!IsDisposed && !Disposing && !_progress.IsDisposed)
            {
                _progress.Value = 100;
                _progress.Caption = "Concluido";
            }
            if (!IsDisposed && !Disposing && !_status.IsDisposed) _status.Text = "Ignorado por compatibilidade: " + ex.Message;
            if (!IsDisposed && !Disposing && !_button.IsDisposed)
            {
                _button.Text = "CONCLUIDO";
                _button.BaseColor = FensavanTheme.ButtonActive;
            }
        }
        finally
        {
            // Whatever path the code took, the bar ends at 100 as long as the controls still
            // exist. The button is enabled again, so the goal can be run once more.
            if (!IsDisposed && !Disposing && !_progress.IsDisposed && _progress.Value < 100)
            {
                _progress.Value = 100;
                _progress.Caption = "Finalizado";
            }
            if (!IsDisposed && !Disposing && !_button.IsDisposed) _button.Enabled = true;
        }
    }

    private static Control DetailsPanel()
    {
        // The column percentages add up to exactly 100 so the three tiles share the width evenly.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = FensavanTheme.Background, Padding = new Padding(0, 10, 0, 8) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        panel.Controls.Add(Tile("Backup", "Cria protecao antes de aplicar ajustes."), 0, 0);
        panel.Controls.Add(Tile("Compatibilidade", "Pula configuracoes ja ativas ou nao suportadas."), 1, 0);
        panel.Controls.Add(Tile("Relatorio", "Resultado completo fica nos logs dentro das Configuracoes."), 2, 0);
        return panel;
    }

    private static Control Tile(string title, string body)
    {
        // The 32 px top padding pushes the body label down. This leaves room for the title that
        // the Paint handler draws at y = 9 with a height of 18.
        var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0), Padding = new Padding(14, 32, 14, 10), BackColor = FensavanTheme.Background };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
            FensavanTheme.DrawPremiumPanel(e.Graphics, rect, 8, false, false);
            // The title is painted rather than placed in a label. Its rectangle is inset 14 px on
            // each side to match the horizontal padding, and long titles end with an ellipsis.
            TextRenderer.DrawText(e.Graphics, title, FensavanTheme.FontBody(8.7f, FontStyle.Bold), new Rectangle(14, 9, panel.Width - 28, 18), FensavanTheme.Text, TextFormatFlags.EndEllipsis);
        };
        panel.Controls.Add(new Label { Text = body, Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, BackColor = FensavanTheme.Field, Font = new Font("Segoe UI Semilight", 8f), TextAlign = ContentAlignment.TopLeft });
        return panel;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The base background painting is replaced entirely by the theme's app background.
        FensavanTheme.FillAppBackground(e.Graphics, ClientRectangle);
    }
}
