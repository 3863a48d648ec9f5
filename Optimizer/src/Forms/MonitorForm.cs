using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Live hardware readings on a timer that runs only while the monitor is on and the page is
/// visible, plus the system analyses and the client scanner, comparison and report.
/// </summary>
public sealed class MonitorForm : UserControl
{
    private readonly HardwareMonitor _hardware = HardwareMonitor.Instance;
    private readonly ClientPerformanceCenterService _center = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Label _cpu = FensavanTheme.ValueLabel(), _ram = FensavanTheme.ValueLabel(), _gpu = FensavanTheme.ValueLabel(),
        _temp = FensavanTheme.ValueLabel(), _clock = FensavanTheme.ValueLabel(), _net = FensavanTheme.ValueLabel();
    private readonly RoundedButton _toggle;
    private readonly Label _status;
    private readonly TextBox _log;
    private bool _running;
    private bool _reading;

    public MonitorForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        layout.Controls.Add(FensavanTheme.PageHeader("Monitor", "Leituras ao vivo, analise do sistema, analise IA, scanner, comparativo e relatorio."), 0, 0);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = BackColor };
        var readings = new[] { ("CPU", _cpu), ("RAM", _ram), ("GPU", _gpu), ("Temperatura", _temp), ("Clock CPU", _clock), ("Rede recebido / enviado", _net) };
        foreach (var (title, value) in readings)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / readings.Length));
            cards.Controls.Add(FensavanTheme.ValueCard(title, value));
        }
        layout.Controls.Add(cards, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 6, 0, 4) };
        _toggle = FensavanTheme.ActionButton("INICIAR MONITOR");
        _toggle.Clicked += (_, _) => SetRunning(!_running);
        actions.Controls.Add(_toggle);
        actions.Controls.Add(ActionButton("ANALISAR", "Analise do sistema", () => FormatAnalysis(new AnalyserService().Analyze())));
        actions.Controls.Add(ActionButton("ANALISE IA", "Analise IA", () => FormatSnapshot(new AiOptimizerProductService().CreateSnapshot())));
        actions.Controls.Add(ActionButton("SCANNER", "Scanner", () => Format(_center.RunScanner())));
        actions.Controls.Add(ActionButton("COMPARATIVO", "Comparativo", () => Format(_center.CreateComparison())));
        actions.Controls.Add(ActionButton("RELATORIO", "Relatorio do cliente", () => Format(_center.ExportClientReport())));
        layout.Controls.Add(actions, 0, 2);

        _status = new Label { Dock = DockStyle.Fill, Text = "Monitor parado.", ForeColor = FensavanTheme.MutedText, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semilight", 8.9f), AutoEllipsis = true };
        layout.Controls.Add(_status, 0, 3);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        FensavanTheme.StyleTextBox(_log);
        layout.Controls.Add(_log, 0, 4);

        _timer.Tick += (_, _) => UiTask.FireAndForget(ReadAsync, this);
        // The timer follows the page: MainForm hides cached pages instead of disposing them.
        VisibleChanged += (_, _) => _timer.Enabled = _running && Visible;
        Disposed += (_, _) => _timer.Dispose();
        Load += (_, _) => { if (new AppSettingsService().Load().StartMonitorOnOpen) SetRunning(true); };
    }

    private void SetRunning(bool on)
    {
        _running = on;
        _toggle.Text = on ? "PARAR MONITOR" : "INICIAR MONITOR";
        _timer.Enabled = on && Visible;
        _status.Text = on ? "Monitor ao vivo: leituras a cada segundo." : "Monitor parado.";
        if (on) UiTask.FireAndForget(ReadAsync, this);
    }

    /// <summary>
    /// Reads off the UI thread; a tick that comes while a reading is still running is skipped, and a
    /// reading that ends after the monitor was stopped is dropped.
    /// </summary>
    private async Task ReadAsync()
    {
        if (_reading) return;
        _reading = true;
        try
        {
            var r = await Task.Run(() => (Cpu: _hardware.GetCpuUsagePercent(), Ram: _hardware.GetRamUsagePercent(), Gpu: _hardware.GetGpuUsagePercent(),
                Temp: _hardware.GetTemperatureCelsius(), Clock: _hardware.GetCpuCurrentFrequencyMHz(), Net: _hardware.GetNetworkTotals()));
            if (IsDisposed || Disposing || !_running) return;
            _cpu.Text = Percent(r.Cpu);
            _ram.Text = Percent(r.Ram);
            _gpu.Text = Percent(r.Gpu);
            _temp.Text = r.Temp >= 0 ? r.Temp + " C" : "Sensor N/A";
            _clock.Text = r.Clock > 0 ? r.Clock + " MHz" : "N/A";
            _net.Text = $"{r.Net.Received / 1048576.0:F1} MB / {r.Net.Sent / 1048576.0:F1} MB";
        }
        finally
        {
            _reading = false;
        }
    }

    private RoundedButton ActionButton(string text, string title, Func<string> work)
    {
        var button = FensavanTheme.ActionButton(text);
        button.Clicked += (_, _) => UiTask.FireAndForget(() => RunAsync(button, title, work), button);
        return button;
    }

    private async Task RunAsync(RoundedButton button, string title, Func<string> work)
    {
        button.Enabled = false;
        _status.Text = title + " em andamento...";
        string text;
        try
        {
            text = await Task.Run(work);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            text = "Falha: " + ex.Message;
        }
        if (IsDisposed || Disposing) return;
        Append(title + Environment.NewLine + text);
        _status.Text = title + " concluido.";
        button.Enabled = true;
    }

    private static string FormatAnalysis(AnalyserService.AnalyserReport report)
    {
        var sb = new StringBuilder($"Duracao: {report.Duration.TotalSeconds:F1} s").AppendLine();
        Section(sb, "Achados", report.Findings);
        Section(sb, "Recomendacoes", report.Recommendations.OrderByDescending(r => r.Importance).Select(r => $"[{r.Importance}] {r.Action} ({r.Reason})"));
        Section(sb, "Top processos", report.TopProcesses.Select(p => $"{p.Name} (PID {p.Pid}) {p.MemoryMb} MB"));
        Section(sb, "Erros", report.Errors);
        return sb.ToString().TrimEnd();
    }

    private static string FormatSnapshot(AiSnapshot s)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Score: {s.Score}/100 | CPU {s.CpuUsage}% | RAM {s.RamUsage}% | Disco {s.DiskUsage}% | Temperatura {s.TemperatureText} | Clock {(s.CpuClockMhz > 0 ? s.CpuClockMhz + " MHz" : "N/A")}");
        sb.AppendLine($"{s.CpuName} ({s.CpuPlatform}) / {s.GpuName} ({s.GpuPlatform})");
        Section(sb, "Motores", s.Engines.Select(e => $"{e.Title}: {e.Value} - {e.Description}"));
        Section(sb, "Recomendacoes", s.Recommendations.Select(r => $"{r.Title} (impacto {r.Impact}, risco {r.Risk}): {r.Reason}"));
        Section(sb, "Seguranca", s.SafetyChecks);
        Section(sb, "Modulos", s.Modules.Select(m => $"{m.Name} [{m.Category}, {m.Risk}] {(m.IsCompatible ? "compativel" : "nao compativel com este PC")}: {m.Description}"));
        Section(sb, "Perfis de jogo", s.Games.Select(g => $"{g.Name} ({g.Mode}): {g.Description} | {g.ExpectedResult}"));
        return sb.ToString().TrimEnd();
    }

    private static string Format(MaintenanceResult result) =>
        string.IsNullOrEmpty(result.Path) ? result.Output : result.Output + Environment.NewLine + "Arquivo: " + result.Path;

    /// <summary>An empty section prints "nenhum" so it still shows it was checked.</summary>
    private static void Section(StringBuilder sb, string title, IEnumerable<string> lines)
    {
        sb.AppendLine(title + ":");
        var any = false;
        foreach (var line in lines) { sb.AppendLine("- " + line); any = true; }
        if (!any) sb.AppendLine("- nenhum");
    }

    private static string Percent(float value) => value >= 0 ? value.ToString("F1") + " %" : "N/A";

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}{Environment.NewLine}"); }
}
