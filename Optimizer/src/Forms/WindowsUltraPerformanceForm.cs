using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Windows Ultra Performance: shows the current state, analyses or runs the chosen level and logs
/// its report.
/// </summary>
public sealed class WindowsUltraPerformanceForm : UserControl
{
    private readonly WindowsUltraService _service = new();
    private readonly Label _state;
    private readonly ComboBox _level;
    private readonly RoundedButton _analyze;
    private readonly RoundedButton _optimize;
    private readonly FensavanProgressBar _progress;
    private readonly TextBox _log;

    public WindowsUltraPerformanceForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        layout.Controls.Add(FensavanTheme.PageHeader("Windows Ultra Performance", "Servicos, processos, apps e tarefas agendadas do Windows reduzidos por nivel."), 0, 0);

        _state = new Label { Dock = DockStyle.Fill, Text = "Lendo estado atual...", ForeColor = FensavanTheme.MutedText, Font = new Font("Segoe UI Semilight", 9f), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        layout.Controls.Add(FensavanTheme.Frame("Estado atual", _state), 0, 1);

        _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = FensavanTheme.Field, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontBody(9f), Width = 180, Margin = new Padding(0, 4, 10, 0) };
        foreach (WindowsUltraLevel level in Enum.GetValues(typeof(WindowsUltraLevel))) _level.Items.Add(WindowsUltraService.LevelName(level));
        _level.SelectedIndex = 0;
        _analyze = FensavanTheme.ActionButton("ANALISAR");
        _optimize = FensavanTheme.ActionButton("OTIMIZAR");
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, WrapContents = true, Padding = new Padding(0, 6, 0, 4) };
        actions.Controls.AddRange(new Control[] { _level, _analyze, _optimize });
        layout.Controls.Add(actions, 0, 2);

        _progress = new FensavanProgressBar { Dock = DockStyle.Fill, Caption = "Pronto", Value = 0 };
        layout.Controls.Add(_progress, 0, 3);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        FensavanTheme.StyleTextBox(_log);
        layout.Controls.Add(FensavanTheme.Frame("Relatorio", _log), 0, 4);

        _analyze.Clicked += (_, _) => UiTask.FireAndForget(() => RunAsync(WindowsUltraAction.Analyze), _analyze);
        _optimize.Clicked += (_, _) => UiTask.FireAndForget(() => RunAsync(WindowsUltraAction.Optimize), _optimize);
        Load += (_, _) => UiTask.FireAndForget(RefreshStateAsync, this);
    }

    private async Task RefreshStateAsync()
    {
        var state = await Task.Run(_service.GetState);
        if (IsDisposed || Disposing) return;
        _state.Text = $"Processos: {state.ProcessCount} | RAM livre: {state.AvailableRamMb} MB | CPU: {state.CpuLoadPercent}%";
    }

    private async Task RunAsync(WindowsUltraAction action)
    {
        var level = (WindowsUltraLevel)_level.SelectedIndex;
        var name = WindowsUltraService.LevelName(level);
        if (action == WindowsUltraAction.Optimize && !UiTask.ConfirmRisky("Aplicar o nivel " + name + " agora? Servicos, apps e tarefas agendadas do Windows serao alterados.")) return;
        _analyze.Enabled = _optimize.Enabled = _level.Enabled = false;
        _progress.Caption = (action == WindowsUltraAction.Analyze ? "Analisando " : "Otimizando ") + name;
        _progress.Value = 30;
        try
        {
            var report = await Task.Run(() => _service.Run(action, level));
            if (IsDisposed || Disposing) return;
            Append(string.Join(Environment.NewLine, new[]
            {
                (action == WindowsUltraAction.Analyze ? "ANALISE - " : "OTIMIZACAO - ") + name,
                $"Processos: {report.ProcessesBefore} -> {report.ProcessesAfter} | RAM liberada: {report.RamFreedMb} MB | CPU liberada: {report.CpuFreedPercent}%",
                $"Servicos: {report.ServicesChanged} | Processos: {report.ProcessesChanged} | Apps: {report.AppsRemoved} | Tarefas: {report.TasksChanged}"
            }.Concat(report.ChangedItems.Select(i => "Alterado: " + i)).Concat(report.LogLines).Concat(new[] { "Status: " + report.CurrentStatus })));
            await RefreshStateAsync();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Append("Ignorado por compatibilidade: " + ex.Message);
        }
        if (IsDisposed || Disposing) return;
        _progress.Caption = "Concluido";
        _progress.Value = 100;
        _analyze.Enabled = _optimize.Enabled = _level.Enabled = true;
    }

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}{Environment.NewLine}"); }

}
