using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Registry tweaks (apply with backup, restore, .reg export), the maintenance actions and the
/// batch scripts. Each result's message, and its file when that file exists, goes to the log.
/// </summary>
public sealed class ProTweaksForm : UserControl
{
    private readonly ListView _tweaks;
    private readonly TextBox _log;
    private readonly RegistryTweaksService _registry = new();
    private readonly SystemMaintenanceService _maintenance = new();
    private readonly ScriptEngineService _scripts = new();

    public ProTweaksForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 32));
        Controls.Add(layout);
        layout.Controls.Add(FensavanTheme.PageHeader("Pro Tweaks", "Tweaks de registro com backup, manutencao do sistema e scripts. Cada resultado fica no log."), 0, 0);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = BackColor, Margin = new Padding(0, 8, 0, 8) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 346));
        layout.Controls.Add(body, 0, 1);

        _tweaks = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, BorderStyle = BorderStyle.None };
        FensavanTheme.StyleListView(_tweaks);
        _tweaks.Columns.Add("Tweak", 220);
        _tweaks.Columns.Add("Categoria", 100);
        _tweaks.Columns.Add("Risco", 70);
        _tweaks.Columns.Add("Descricao", 520);
        foreach (var t in _registry.GetTweaks())
            _tweaks.Items.Add(new ListViewItem([t.Name, t.Category, t.Risk, t.Description]) { Tag = t });
        body.Controls.Add(FensavanTheme.Frame("Tweaks de registro", _tweaks), 0, 0);

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
        void Maintenance(string text, Func<Task<MaintenanceResult>> work) => Add(tools, text, async () => Report(text, await Task.Run(work)));
        Maintenance("PONTO DE RESTAURACAO", _maintenance.CreateRestorePointAsync);
        Maintenance("BACKUP BCD", _maintenance.BackupBcdAsync);
        Maintenance("CONFIG. DE BOOT", _maintenance.ReadBootConfigurationAsync);
        Maintenance("PLANO GAMER", _maintenance.ActivateGamingPowerPlanAsync);
        Maintenance("REPARO SFC/DISM", _maintenance.RunSystemRepairAsync);
        Maintenance("WINSAT", _maintenance.RunWinsatBenchmarkAsync);
        Maintenance("INICIALIZACAO", () => Task.FromResult(_maintenance.OpenWindowsStartupManager()));
        Maintenance("CHECKLIST PRO", () => Task.FromResult(_maintenance.GenerateProChecklist()));
        Maintenance("RELATORIO HTML", () => Task.FromResult(_maintenance.GenerateHtmlReport()));
        tools.SetFlowBreak(tools.Controls[tools.Controls.Count - 1], true);
        // The scripts delete temporary files, repair system files or reset the network, so they
        // confirm like APLICAR does.
        void Script(string text, ScriptKind kind) => Add(tools, text, async () =>
        {
            if (UiTask.ConfirmRisky($"Executar o script {text}?")) Report(text, await Task.Run(() => _scripts.RunScriptAsync(kind)));
        });
        Script("CLEAN SYSTEM", ScriptKind.CleanSystem);
        Script("REPAIR WINDOWS", ScriptKind.RepairWindows);
        Script("NETWORK OPTIMIZER", ScriptKind.NetworkOptimizer);
        body.Controls.Add(FensavanTheme.Frame("Manutencao e scripts", tools), 1, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 6, 0, 4) };
        Add(actions, "APLICAR", ApplyAsync);
        Add(actions, "RESTAURAR", async () =>
        {
            if (Selected("restaurar") is { } tweak) Report(tweak.Name, await Task.Run(() => _registry.RestoreLatestBackup(tweak.Id)));
        });
        Add(actions, "EXPORTAR .REG", async () =>
        {
            var ids = _tweaks.Items.Cast<ListViewItem>().Select(i => ((RegistryTweak)i.Tag).Id).ToArray();
            Report("EXPORTAR .REG", await Task.Run(() => _registry.ExportRegPack($"Pro_Tweaks_{DateTime.Now:yyyyMMdd_HHmmss}.reg", ids)));
        });
        Add(actions, "RESTORE PADRAO", async () => Report("RESTORE PADRAO", await Task.Run(_registry.ExportRestoreDefaults)));
        layout.Controls.Add(actions, 0, 2);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = FensavanTheme.Field, ForeColor = Color.FromArgb(220, 235, 242), Font = new Font("Segoe UI Semilight", 8.8f) };
        layout.Controls.Add(FensavanTheme.Frame("Log", _log), 0, 3);
    }

    private async Task ApplyAsync()
    {
        if (Selected("aplicar") is not { } tweak) return;
        // The setting is read on each click, so a change made in Configuracoes applies at once.
        if (!UiTask.ConfirmRisky($"Aplicar \"{tweak.Name}\" (risco {tweak.Risk})? Um backup do registro e criado antes.")) return;
        Report(tweak.Name, await Task.Run(() => _registry.Apply(tweak.Id)));
    }

    /// <summary>
    /// The button stays disabled while its own action runs, so one click cannot start it twice.
    /// </summary>
    private void Add(FlowLayoutPanel panel, string text, Func<Task> action)
    {
        var button = Button(text);
        button.Clicked += (_, _) => UiTask.FireAndForget(async () =>
        {
            button.Enabled = false;
            try { await action(); }
            finally { if (!IsDisposed && !Disposing) button.Enabled = true; }
        }, button);
        panel.Controls.Add(button);
    }

    private RegistryTweak? Selected(string action)
    {
        if (_tweaks.SelectedItems.Count > 0) return (RegistryTweak)_tweaks.SelectedItems[0].Tag;
        Append($"Selecione um tweak antes de {action}.");
        return null;
    }

    private void Report(string title, TweakActionResult result) => Report(title, result.Message, result.Path);
    private void Report(string title, MaintenanceResult result) => Report(title, result.Output, result.Path);
    private void Report(string title, ScriptRunResult result) => Report(title, result.Output, result.Path);

    /// <summary>
    /// The path is added when the file exists (a skipped BCD export still names its file) and the
    /// message does not already hold it.
    /// </summary>
    private void Report(string title, string message, string path) =>
        Append($"{title}: {message}" + (File.Exists(path) && !message.Contains(path) ? Environment.NewLine + "Arquivo: " + path : string.Empty));

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; try { _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}{Environment.NewLine}"); } catch (ObjectDisposedException) { } }

    private static RoundedButton Button(string text)
    {
        var button = FensavanTheme.ActionButton(text);
        button.Width = 146;
        button.Margin = new Padding(0, 0, 8, 8);
        return button;
    }
}
