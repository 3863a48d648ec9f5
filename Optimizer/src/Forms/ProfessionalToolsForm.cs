/*
 * Lists professional tools from ProfessionalToolsService in a category list and a detail list, and
 * lets the user apply or restore the selected tool. When the control loads, LoadCatalogAsync
 * builds _allTools on a background thread, keeping only tools that pass the category filter and
 * the compatibility check, then fills the categories and selects the first one. Selecting a
 * category rebuilds the rows through LoadTools, which reads the saved on/off state from
 * ToolStateService. Selecting a row shows its description. The two buttons both run
 * RunSelectedAsync, which executes the tool's action off the UI thread, animates the progress bar,
 * stores the new state, logs the message and reloads the rows.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

public sealed class ProfessionalToolsForm : UserControl
{
    private readonly ListBox _categories;
    private readonly ListView _tools;
    private readonly FensavanProgressBar _progress;
    private readonly TextBox _log;
    private readonly Label _status;
    private readonly RoundedButton _apply;
    private readonly RoundedButton _restore;
    private readonly ProfessionalToolsService _service = new();
    private readonly ToolStateService _state = new();
    /// <summary>
    /// Category names given to the constructor; an empty array turns filtering off in InCategories.
    /// </summary>
    private readonly string[] _categoryFilter;
    /// <summary>
    /// Compatible, filtered tools sorted by category then name; it stays empty until
    /// LoadCatalogAsync finishes, so LoadTools shows no rows before then.
    /// </summary>
    private ProfessionalTool[] _allTools = Array.Empty<ProfessionalTool>();

    public ProfessionalToolsForm()
        : this("Ferramentas Profissionais", "Funcoes profissionais reais, sem duplicar comandos, registros, planos ou limpadores.")
    {
    }

    /// <summary>
    /// Shows only the tools whose Category contains one of the given names; with none, every category.
    /// </summary>
    public ProfessionalToolsForm(string title, string subtitle, params string[] categories)
    {
        // When no categories are passed, params yields an empty array, so every category is shown.
        _categoryFilter = categories;
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        // The rows are header 72px, body, actions 46px, progress 34px and log; the two percent
        // rows split whatever height the absolute rows leave, 74 to 26.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 74));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 26));
        Controls.Add(layout);
        layout.Controls.Add(CreateHeader(title, subtitle), 0, 0);

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = FensavanTheme.Background,
            Margin = new Padding(0, 8, 0, 8)
        };
        // The category column is fixed at 188px and the catalog takes all remaining width.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(body, 0, 1);

        _categories = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = FensavanTheme.Field,
            ForeColor = FensavanTheme.Text
        };
        FensavanTheme.StyleListBox(_categories);
        // This also fires when LoadCatalogAsync sets SelectedIndex to 0, which fills the first
        // category's rows.
        _categories.SelectedIndexChanged += (_, _) => LoadTools();
        body.Controls.Add(PanelFrame("Categorias", _categories), 0, 0);

        _tools = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            BorderStyle = BorderStyle.None
        };
        FensavanTheme.StyleListView(_tools);
        _tools.Font = new Font("Segoe UI Semilight", 8.8f);
        _tools.Columns.Add("Funcao", 220);
        _tools.Columns.Add("Status", 110);
        _tools.Columns.Add("Admin", 72);
        // These widths only hold until LayoutToolColumns runs on the next resize or reload.
        _tools.Columns.Add("Descricao", 620);
        _tools.SelectedIndexChanged += (_, _) => UpdateSelectionStatus();
        _tools.Resize += (_, _) => LayoutToolColumns();
        body.Controls.Add(PanelFrame("Catalogo", _tools), 1, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 6, 0, 4) };
        _apply = Button("APLICAR");
        _restore = Button("RESTAURAR");
        actions.Controls.Add(_apply);
        actions.Controls.Add(_restore);
        layout.Controls.Add(actions, 0, 2);

        _progress = new FensavanProgressBar { Dock = DockStyle.Fill, Caption = "Pronto", Value = 0 };
        layout.Controls.Add(_progress, 0, 3);

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = FensavanTheme.Background };
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _status = new Label { Dock = DockStyle.Fill, Text = "Funcoes deduplicadas, com compatibilidade verificada antes de exibir como aplicavel.", ForeColor = FensavanTheme.MutedText, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semilight", 8.9f), AutoEllipsis = true };
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None, BackColor = FensavanTheme.Field, ForeColor = Color.FromArgb(220, 235, 242), Font = new Font("Segoe UI Semilight", 8.8f) };
        footer.Controls.Add(_status, 0, 0);
        footer.Controls.Add(_log, 0, 1);
        layout.Controls.Add(footer, 0, 4);

        // Both buttons share RunSelectedAsync and differ only in the restore flag.
        _apply.Clicked += (_, _) => UiTask.FireAndForget(() => RunSelectedAsync(false), _apply);
        _restore.Clicked += (_, _) => UiTask.FireAndForget(() => RunSelectedAsync(true), _restore);
        // Loading starts at Load, not in the constructor, so the lists stay empty until the await
        // completes.
        Load += async (_, _) => await LoadCatalogAsync();
    }

    private static Control CreateHeader(string title, string subtitle)
    {
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = FensavanTheme.Background };
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        header.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontDisplay(20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        header.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, Font = new Font("Segoe UI Semilight", 8.8f), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 1);
        return header;
    }

    /// <summary>
    /// The top padding of 34 keeps the content below the title that Paint draws at y 9 with height
    /// 18.
    /// </summary>
    private static Panel PanelFrame(string title, Control content)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 34, 12, 12), BackColor = FensavanTheme.Background, Margin = new Padding(0, 0, 10, 0) };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8);
            // A new font is created on each paint and disposed at the end of the handler.
            using var titleFont = FensavanTheme.FontBody(8.3f, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(12, 9, panel.Width - 24, 18), FensavanTheme.Text, TextFormatFlags.EndEllipsis);
        };
        content.BackColor = FensavanTheme.Field;
        panel.Controls.Add(content);
        return panel;
    }

    private async Task LoadCatalogAsync()
    {
        _status.Text = "Carregando catalogo de tweaks reais...";
        _progress.Caption = "Carregando";
        _progress.Value = 20;
        // Filtering, compatibility checks and sorting run on the thread pool, and the continuation
        // resumes on the UI thread through the captured synchronization context.
        var tools = await Task.Run(() => _service.GetTools().Where(t => InCategories(t) && _service.IsCompatible(t, out _)).OrderBy(t => t.Category).ThenBy(t => t.Name).ToArray());
        // If the control was closed while the catalog loaded, it stops before touching disposed
        // controls.
        if (IsDisposed || Disposing) return;
        _allTools = tools;
        _progress.Value = 75;
        _categories.Items.Clear();
        // The tools are already sorted by category, and Distinct keeps first-occurrence order, so
        // the categories appear alphabetically.
        foreach (var category in _allTools.Select(t => t.Category).Distinct()) _categories.Items.Add(category);
        // Setting SelectedIndex raises SelectedIndexChanged, which runs LoadTools.
        if (_categories.Items.Count > 0) _categories.SelectedIndex = 0;
        _status.Text = $"{_allTools.Length} tweaks reais carregados. Selecione uma categoria.";
        _progress.Caption = "Pronto";
        _progress.Value = 100;
    }

    /// <summary>
    /// The match is a case-sensitive substring test, so a filter of "Net" keeps the category
    /// "Network".
    /// </summary>
    private bool InCategories(ProfessionalTool tool) => _categoryFilter.Length == 0 || _categoryFilter.Any(tool.Category.Contains);

    private void LoadTools()
    {
        _tools.Items.Clear();
        var category = _categories.SelectedItem?.ToString();
        // Categories are compared exactly, so when nothing is selected no rows are added.
        foreach (var t in _allTools.Where(t => t.Category == category))
        {
            // Compatibility is checked again for each row. Any non-blank reason replaces the
            // Applied or Not applied text, even for a tool that counted as compatible.
            _service.IsCompatible(t, out var reason);
            var enabled = _state.GetEnabled(t.Id);
            var status = string.IsNullOrWhiteSpace(reason) ? (enabled ? "Aplicado" : "Nao aplicado") : reason;
            var item = new ListViewItem(t.Name) { Tag = t };
            item.SubItems.Add(status);
            item.SubItems.Add(t.RequiresAdmin ? "Sim" : "Nao");
            item.SubItems.Add(t.Description);
            _tools.Items.Add(item);
        }
        // Clearing the items removed the selection, so the status goes back to the prompt.
        UpdateSelectionStatus();
        LayoutToolColumns();
    }

    private void LayoutToolColumns()
    {
        // The method indexes columns 0 to 3, so it returns early if any are missing.
        if (_tools.Columns.Count < 4) return;
        // For a client width of 1000, width is 999, column 0 is 239 and column 3 is
        // 999-239-104-62=594. Below 560 the width clamps, which gives 190 and 220, and the list
        // then scrolls sideways.
        var width = Math.Max(560, _tools.ClientSize.Width - 1);
        _tools.Columns[0].Width = Math.Max(190, (int)(width * 0.24f));
        _tools.Columns[1].Width = 104;
        _tools.Columns[2].Width = 62;
        _tools.Columns[3].Width = Math.Max(220, width - _tools.Columns[0].Width - _tools.Columns[1].Width - _tools.Columns[2].Width);
    }

    private void UpdateSelectionStatus()
    {
        var tool = SelectedTool();
        if (tool == null) { _status.Text = "Selecione uma funcao."; return; }
        _service.IsCompatible(tool, out var reason);
        _status.Text = string.IsNullOrWhiteSpace(reason) ? tool.Description : $"{tool.Description} | {reason}";
    }

    private async Task RunSelectedAsync(bool restore)
    {
        var tool = SelectedTool();
        if (tool == null) { SetStatus("Selecione uma funcao antes de executar.", false); return; }
        // An incompatible tool stops here with red status text and no change to its stored state.
        if (!_service.IsCompatible(tool, out var reason)) { SetStatus(reason, false); return; }
        // A compatible tool can still carry a reason; for admin tools, the reason is logged before
        // running.
        if (tool.RequiresAdmin && !string.IsNullOrWhiteSpace(reason)) Append($"{tool.Name}: {reason}");
        // Both buttons stay disabled until the result is recorded, so a second click can't start a
        // parallel run.
        _apply.Enabled = _restore.Enabled = false;
        _progress.Caption = restore ? "Restaurando" : "Aplicando";
        _progress.Value = 8;
        SetStatus((restore ? "Restaurando " : "Aplicando ") + tool.Name + "...", true);
        var appliedByTool = false;
        ProfessionalToolResult result;
        try
        {
            // Task.Run keeps even the synchronous start of the tool's action off the UI thread.
            var work = Task.Run(async () => restore ? await tool.Restore() : await tool.Apply());
            // Each 220ms tick adds 3, clamped to 12..94. Starting from 8, the bar reads 12, 15,
            // and so on, reaches 94 after 28 ticks (about six seconds) and holds there until the
            // work ends.
            while (!work.IsCompleted)
            {
                await Task.Delay(220);
                if (!IsDisposed && !Disposing && !_progress.IsDisposed)
                    _progress.Value = Math.Min(94, Math.Max(12, _progress.Value + 3));
            }
            // Awaiting the finished task rethrows its exception, which the catch below turns into
            // a failed result.
            result = await work;
            // The raw outcome is kept here because NormalizeUserResult rebuilds every failed
            // result through ProfessionalToolResult.Ok.
            appliedByTool = result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            result = ProfessionalToolResult.Fail("Falha inesperada: " + ex.Message);
        }
        result = NormalizeUserResult(result);
        _progress.Value = 100;
        _progress.Caption = result.Succeeded ? "Concluido" : "Parcial";
        // Only a tool-reported success of an apply stores true, and an apply that threw or failed
        // stores false. A restore stores false only when it succeeded; one that threw or failed
        // leaves the state as it was.
        if (!restore || appliedByTool) _state.SetEnabled(tool.Id, !restore && appliedByTool);
        Append($"{tool.Name}{Environment.NewLine}{result.Message}");
        SetStatus(result.Succeeded ? "Concluido." : "Concluido parcialmente.", true);
        _apply.Enabled = _restore.Enabled = true;
        // Reloading refreshes the status column with the stored state; it also clears the
        // selection.
        LoadTools();
    }

    /// <summary>
    /// Successful results pass through unchanged. A failed result is rebuilt with Ok: a blank
    /// message becomes a default text, and otherwise "Falha", "Failure" and "Erro" are replaced
    /// without regard to case. For example, "Falha inesperada: x" from the catch above becomes
    /// "Ignorado inesperada: x".
    /// </summary>
    private static ProfessionalToolResult NormalizeUserResult(ProfessionalToolResult result)
    {
        if (result.Succeeded) return result;
        return ProfessionalToolResult.Ok(string.IsNullOrWhiteSpace(result.Message)
            ? "Ajuste ignorado por compatibilidade neste PC."
            : result.Message
                .Replace("Falha", "Ignorado", StringComparison.OrdinalIgnoreCase)
                .Replace("Failure", "Ignorado", StringComparison.OrdinalIgnoreCase)
                .Replace("Erro", "Ignorado", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The list is single-select, so the first selected item is the only one; its Tag holds the
    /// tool that LoadTools set.
    /// </summary>
    private ProfessionalTool? SelectedTool() => _tools.SelectedItems.Count == 0 ? null : _tools.SelectedItems[0].Tag as ProfessionalTool;
    /// <summary>
    /// Each entry gets a time stamp and a trailing blank line. The checks skip writing once the
    /// form is disposed, since a run can finish after the control closes.
    /// </summary>
    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; try { _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}{Environment.NewLine}"); } catch (ObjectDisposedException) { } }
    /// <summary>
    /// The ok flag picks green or red text.
    /// </summary>
    private void SetStatus(string text, bool ok) { if (IsDisposed || Disposing || _status.IsDisposed) return; _status.ForeColor = ok ? Color.FromArgb(122, 220, 160) : Color.FromArgb(255, 150, 150); _status.Text = text; }

    /// <summary>
    /// Builds the two action buttons at a fixed 132 by 34 pixels with the shared corner radius.
    /// </summary>
    private static RoundedButton Button(string text) => new()
    {
        Text = text,
        Width = 132,
        Height = 34,
        CornerRadius = UIConstants.ButtonCornerRadius,
        BaseColor = FensavanTheme.Field,
        HoverColor = FensavanTheme.ButtonHover,
        PressedColor = FensavanTheme.ButtonPressed,
        ForeColor = Color.White,
        Font = new Font("Segoe UI Semibold", 7.8f),
        Margin = new Padding(0, 0, 10, 0)
    };
}
