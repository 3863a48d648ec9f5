using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Game profiles: the list comes from GameProfileService, the editor saves under the typed name
/// (a new name adds a profile), and APLICAR runs the selected profile's switches in order.
/// </summary>
public sealed class GamesForm : UserControl
{
    private readonly GameProfileService _profiles = new();
    private readonly OptimizationService _optimizer = new();
    private readonly ListBox _list;
    private List<GameOptimizationProfile> _items = new();
    private readonly TextBox _name;
    private readonly TextBox _processes;
    private readonly CheckBox _powerPlan;
    private readonly CheckBox _closeApps;
    private readonly CheckBox _freeMemory;
    private readonly CheckBox _gameMode;
    private readonly RoundedButton _apply;
    private readonly TextBox _log;

    public GamesForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BackColor };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        Controls.Add(root);

        root.Controls.Add(FensavanTheme.PageHeader("Perfis Gamer", "Um perfil por jogo. Salvar com um nome novo cria outro perfil."), 0, 0);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = BackColor, Margin = new Padding(0, 8, 0, 8) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.Controls.Add(body, 0, 1);

        // The list holds the names (StyleListBox draws ToString); _items holds the profiles in the same order.
        _list = new ListBox { Dock = DockStyle.Fill };
        FensavanTheme.StyleListBox(_list);
        _list.SelectedIndexChanged += (_, _) => { if (Selected() is { } p) Edit(p); };
        body.Controls.Add(FensavanTheme.Frame("Perfis", _list), 0, 0);

        var editor = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = FensavanTheme.Field };
        _name = Field();
        _processes = Field();
        _powerPlan = Switch("Plano de alto desempenho");
        _closeApps = Switch("Fechar apps em segundo plano");
        _freeMemory = Switch("Liberar memoria antes de jogar");
        _gameMode = Switch("Game Mode do Windows");
        editor.Controls.AddRange(new Control[] { Caption("Nome do perfil"), _name, _powerPlan, _closeApps, _freeMemory, _gameMode, Caption("Processos a fechar (separados por virgula)"), _processes });
        body.Controls.Add(FensavanTheme.Frame("Editor", editor), 1, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 4) };
        var add = FensavanTheme.ActionButton("NOVO");
        var save = FensavanTheme.ActionButton("SALVAR");
        var delete = FensavanTheme.ActionButton("EXCLUIR");
        _apply = FensavanTheme.ActionButton("APLICAR");
        actions.Controls.AddRange(new Control[] { add, save, delete, _apply });
        root.Controls.Add(actions, 0, 2);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None };
        FensavanTheme.StyleTextBox(_log);
        root.Controls.Add(_log, 0, 3);

        add.Clicked += (_, _) => { _list.ClearSelected(); Edit(new GameOptimizationProfile()); _name.Focus(); };
        save.Clicked += (_, _) => Save();
        delete.Clicked += (_, _) => Delete();
        _apply.Clicked += (_, _) => UiTask.FireAndForget(ApplyAsync, _apply);
        LoadProfiles(null);
    }

    private void LoadProfiles(string? select)
    {
        _items = _profiles.GetProfiles();
        _list.Items.Clear();
        foreach (var profile in _items) _list.Items.Add(profile.Name);
        var index = _items.FindIndex(p => string.Equals(p.Name, select, StringComparison.OrdinalIgnoreCase));
        if (_items.Count > 0) _list.SelectedIndex = Math.Max(0, index);
    }

    private GameOptimizationProfile? Selected() => _list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count ? _items[_list.SelectedIndex] : null;

    private void Edit(GameOptimizationProfile profile)
    {
        _name.Text = profile.Name;
        _powerPlan.Checked = profile.UseHighPerformancePlan;
        _closeApps.Checked = profile.CloseBackgroundApps;
        _freeMemory.Checked = profile.FreeMemoryBeforeLaunch;
        _gameMode.Checked = profile.SetGameMode;
        _processes.Text = profile.ProcessesToClose;
    }

    private void Save()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0) { Append("Informe o nome do perfil."); return; }
        _profiles.SaveProfile(new GameOptimizationProfile
        {
            Name = name,
            UseHighPerformancePlan = _powerPlan.Checked,
            CloseBackgroundApps = _closeApps.Checked,
            FreeMemoryBeforeLaunch = _freeMemory.Checked,
            SetGameMode = _gameMode.Checked,
            ProcessesToClose = string.Join(",", ProcessNames(_processes.Text))
        });
        Append("Perfil salvo: " + name);
        LoadProfiles(name);
    }

    private void Delete()
    {
        if (Selected() is not { } profile) { Append("Selecione um perfil."); return; }
        if (MessageBox.Show("Excluir o perfil " + profile.Name + "?", "Perfis Gamer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _profiles.DeleteProfile(profile.Name);
        Append("Perfil excluido: " + profile.Name);
        LoadProfiles(null);
    }

    private async Task ApplyAsync()
    {
        if (Selected() is not { } profile) { Append("Selecione um perfil."); return; }
        var names = profile.CloseBackgroundApps ? ProcessNames(profile.ProcessesToClose) : Array.Empty<string>();
        if (names.Length > 0 && MessageBox.Show("Aplicar " + profile.Name + " fecha estes apps (trabalho nao salvo sera perdido): " + string.Join(", ", names) + ". Continuar?", "Perfis Gamer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            Append("Aplicacao cancelada.");
            return;
        }

        _apply.Enabled = false;
        Append("Aplicando perfil " + profile.Name + "...");
        var progress = new Progress<string>(Append);
        try { await Task.Run(() => Apply(profile, names, progress)); }
        finally { if (!IsDisposed && !Disposing) _apply.Enabled = true; }
    }

    private void Apply(GameOptimizationProfile profile, string[] names, IProgress<string> progress)
    {
        if (profile.UseHighPerformancePlan)
            progress.Report((_optimizer.SetHighPerformancePowerPlan() ? "OK: " : "IGNORADO: ") + "plano de alto desempenho.");
        foreach (var name in names) progress.Report(Close(name));
        if (profile.FreeMemoryBeforeLaunch)
        {
            _optimizer.FreeMemory();
            progress.Report("OK: liberacao de memoria executada.");
        }
        if (profile.SetGameMode)
        {
            var result = _optimizer.SetGameModeEnabled(true);
            progress.Report((result.Succeeded ? "OK: " : "IGNORADO: ") + "Game Mode. " + result.Message);
        }
        progress.Report("Perfil " + profile.Name + " concluido.");
    }

    private static string Close(string name)
    {
        if (ProcessSafety.IsProtectedProcessName(name)) return "Protegido, nao fechado: " + name;
        int closed = 0, kept = 0;
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                if (ProcessSafety.IsProtectedProcess(process)) { kept++; continue; }
                try { process.Kill(); closed++; }
                catch (Exception ex) { Logger.Log(ex); kept++; }
            }
        }
        return closed + kept == 0 ? "Nao esta aberto: " + name : $"Fechado: {name} ({closed} processo(s)" + (kept > 0 ? $", {kept} mantido(s))" : ")");
    }

    /// <summary>Comma or semicolon separated (names may hold spaces); ".exe" is dropped, as Process.ProcessName has none.</summary>
    private static string[] ProcessNames(string text) => text
        .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(n => n.Trim())
        .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4).TrimEnd() : n)
        .Where(n => n.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}"); }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = FensavanTheme.MutedText, Font = new Font("Segoe UI Semilight", 8.6f), Margin = new Padding(0, 8, 0, 2) };

    private static TextBox Field()
    {
        var box = new TextBox { Width = 420, Margin = new Padding(0, 0, 0, 6) };
        FensavanTheme.StyleTextBox(box);
        box.BackColor = FensavanTheme.Elevated;
        return box;
    }

    private static CheckBox Switch(string text) => new() { Text = text, AutoSize = true, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontBody(8.6f), Margin = new Padding(0, 4, 0, 4) };
}
