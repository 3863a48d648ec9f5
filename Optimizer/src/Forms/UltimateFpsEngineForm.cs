using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Magic FPS Engine: activates one of the four modes and runs the engine's modules one action at a
/// time. The service runs on the UI thread because some of its steps open a file dialog.
/// </summary>
public sealed class UltimateFpsEngineForm : UserControl
{
    private readonly UltimateFpsEngineService _service = new();
    private readonly ComboBox _mode;
    private readonly ListView _modules;
    private readonly RoundedButton _activate;
    private readonly RoundedButton _analyze;
    private readonly RoundedButton _apply;
    private readonly RoundedButton _restore;
    private readonly FensavanProgressBar _progress;
    private readonly Label _status;
    private readonly TextBox _log;
    private bool _busy;

    public UltimateFpsEngineForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        Controls.Add(layout);

        layout.Controls.Add(FensavanTheme.PageHeader("Magic FPS Engine", "Perfil gamer em um clique e modulos de analise, aplicacao e restauracao."), 0, 0);

        _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = FensavanTheme.Field, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontBody(9f), Width = 220, Margin = new Padding(0, 4, 10, 0) };
        foreach (MagicFpsMode mode in Enum.GetValues(typeof(MagicFpsMode))) _mode.Items.Add(UltimateFpsEngineService.MagicModeName(mode));
        _mode.SelectedIndex = 0;
        _activate = FensavanTheme.ActionButton("ATIVAR");
        _status = new Label { Dock = DockStyle.Bottom, Height = 26, Text = "Escolha o modo e ative o Magic FPS Engine.", ForeColor = FensavanTheme.MutedText, Font = new Font("Segoe UI Semilight", 8.8f), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, BackColor = FensavanTheme.Field };
        var modeRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = FensavanTheme.Field, WrapContents = false };
        modeRow.Controls.Add(_mode);
        modeRow.Controls.Add(_activate);
        var modeBox = new Panel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Field };
        modeBox.Controls.Add(modeRow);
        modeBox.Controls.Add(_status);
        layout.Controls.Add(FensavanTheme.Frame("Modo", modeBox), 0, 1);

        _modules = new ListView { Dock = DockStyle.Fill, View = View.Details, MultiSelect = false };
        FensavanTheme.StyleListView(_modules);
        _modules.Columns.Add("Modulo", 240);
        _modules.Columns.Add("Descricao", 680);
        foreach (var module in _service.GetModules())
        {
            var item = new ListViewItem(module.Name) { Tag = module };
            item.SubItems.Add(module.Description);
            _modules.Items.Add(item);
        }
        _modules.SelectedIndexChanged += (_, _) => UpdateButtons();
        layout.Controls.Add(FensavanTheme.Frame("Modulos", _modules), 0, 2);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, WrapContents = true, Padding = new Padding(0, 6, 0, 4) };
        _analyze = FensavanTheme.ActionButton("ANALISAR");
        _apply = FensavanTheme.ActionButton("APLICAR");
        _restore = FensavanTheme.ActionButton("RESTAURAR");
        actions.Controls.AddRange(new Control[] { _analyze, _apply, _restore });
        layout.Controls.Add(actions, 0, 3);

        _progress = new FensavanProgressBar { Dock = DockStyle.Fill, Caption = "Pronto", Value = 0 };
        layout.Controls.Add(_progress, 0, 4);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        FensavanTheme.StyleTextBox(_log);
        layout.Controls.Add(FensavanTheme.Frame("Log", _log), 0, 5);

        _activate.Clicked += (_, _) => UiTask.FireAndForget(ActivateAsync, _activate);
        _analyze.Clicked += (_, _) => UiTask.FireAndForget(() => RunModuleAsync("ANALISAR", m => m.Analyze), _analyze);
        _apply.Clicked += (_, _) => UiTask.FireAndForget(() => RunModuleAsync("APLICAR", m => m.Apply), _apply);
        _restore.Clicked += (_, _) => UiTask.FireAndForget(() => RunModuleAsync("RESTAURAR", m => m.Restore), _restore);
        UpdateButtons();
    }

    private async Task ActivateAsync()
    {
        var mode = (MagicFpsMode)_mode.SelectedIndex;
        var name = UltimateFpsEngineService.MagicModeName(mode);
        if (_busy || !UiTask.ConfirmRisky("Ativar " + name + " agora? O Magic FPS Engine altera energia, processos, rede e servicos do Windows.")) return;
        SetBusy(true, "Ativando " + name);
        var progress = new Progress<string>(line =>
        {
            if (IsDisposed || Disposing) return;
            _status.Text = line;
            _progress.Value = Math.Min(94, _progress.Value + 3);
        });
        try
        {
            var report = await _service.ActivateMagicFpsEngineAsync(mode, progress);
            if (IsDisposed || Disposing) return;
            Append(string.Join(Environment.NewLine, new[]
            {
                "MAGIC FPS ENGINE - " + name,
                "Antes: " + Snapshot(report.Before),
                "Depois: " + Snapshot(report.After),
                $"Otimizacoes aplicadas: {report.AppliedTweaks}/{report.TotalTweaks}"
            }.Concat(report.AppliedItems.Select(i => " - " + i)).Concat(new[]
            {
                $"Processos reduzidos: {report.ProcessesReduced} | RAM liberada: {report.RamFreedMb} MB",
                "Status: " + report.Status
            })));
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Append(name + Environment.NewLine + "Ignorado por compatibilidade: " + ex.Message);
        }
        if (IsDisposed || Disposing) return;
        SetBusy(false, "Concluido");
    }

    private async Task RunModuleAsync(string action, Func<UltimateFpsModule, Func<Task<UltimateFpsResult>>?> pick)
    {
        var module = _modules.SelectedItems.Count == 0 ? null : _modules.SelectedItems[0].Tag as UltimateFpsModule;
        var run = module == null ? null : pick(module);
        if (_busy || module == null || run == null) return;
        if (action == "APLICAR" && !UiTask.ConfirmRisky("Aplicar " + module.Name + " agora?")) return;
        SetBusy(true, action + " " + module.Name);
        _status.Text = action + ": " + module.Name + "...";
        try
        {
            var result = await run();
            if (IsDisposed || Disposing) return;
            Append(result.Output);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Append(module.Name + Environment.NewLine + "Ignorado por compatibilidade: " + ex.Message);
        }
        if (IsDisposed || Disposing) return;
        _status.Text = action + ": " + module.Name + " concluido.";
        SetBusy(false, "Concluido");
    }

    private void SetBusy(bool busy, string caption)
    {
        _busy = busy;
        _progress.Caption = caption;
        _progress.Value = busy ? 8 : 100;
        _activate.Enabled = !busy;
        UpdateButtons();
    }

    /// <summary>ANALISAR needs a selected module; APLICAR and RESTAURAR also need the module to have them.</summary>
    private void UpdateButtons()
    {
        var module = _modules.SelectedItems.Count == 0 ? null : _modules.SelectedItems[0].Tag as UltimateFpsModule;
        _analyze.Enabled = !_busy && module != null;
        _apply.Enabled = !_busy && module?.Apply != null;
        _restore.Enabled = !_busy && module?.Restore != null;
    }

    private static string Snapshot(MagicFpsSnapshot s) =>
        $"{s.ProcessCount} processos | RAM livre {s.AvailableRamMb} MB | CPU {s.CpuUsagePercent}% | RAM {s.RamUsagePercent}% | Disco {s.DriveUsagePercent}% | Latencia {s.InputLatency}";

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}{Environment.NewLine}"); }

}
