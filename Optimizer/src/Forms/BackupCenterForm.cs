using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Lists the backups the services wrote, opens their folder and runs the full restore after a
/// confirmation.
/// </summary>
public sealed class BackupCenterForm : UserControl
{
    private readonly BackupService _backups = new();
    private readonly ListView _list;
    private readonly Label _status;
    private readonly TextBox _log;
    private readonly RoundedButton _refresh;
    private readonly RoundedButton _restore;

    public BackupCenterForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = BackColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 66));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
        Controls.Add(layout);

        layout.Controls.Add(FensavanTheme.PageHeader("Backup", "Backups salvos antes de cada alteracao e restauracao completa do sistema."), 0, 0);

        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, MultiSelect = false };
        FensavanTheme.StyleListView(_list);
        _list.Columns.Add("Nome", 300);
        _list.Columns.Add("Data", 130);
        _list.Columns.Add("Tamanho", 90);
        _list.Columns.Add("Caminho", 520);
        layout.Controls.Add(FensavanTheme.Frame("Backups", _list), 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 6, 0, 4) };
        _refresh = FensavanTheme.ActionButton("ATUALIZAR");
        var open = FensavanTheme.ActionButton("ABRIR PASTA");
        _restore = FensavanTheme.ActionButton("RESTAURAR TUDO");
        actions.Controls.Add(_refresh);
        actions.Controls.Add(open);
        actions.Controls.Add(_restore);
        layout.Controls.Add(actions, 0, 2);

        _status = new Label { Dock = DockStyle.Fill, Text = "Carregando backups...", ForeColor = FensavanTheme.MutedText, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semilight", 8.9f), AutoEllipsis = true };
        layout.Controls.Add(_status, 0, 3);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        FensavanTheme.StyleTextBox(_log);
        layout.Controls.Add(_log, 0, 4);

        _refresh.Clicked += (_, _) => UiTask.FireAndForget(RefreshListAsync, _refresh);
        open.Clicked += (_, _) => OpenFolder();
        _restore.Clicked += (_, _) => UiTask.FireAndForget(RestoreAllAsync, _restore);
        Load += (_, _) => UiTask.FireAndForget(RefreshListAsync, this);
    }

    private async Task RefreshListAsync()
    {
        _refresh.Enabled = false;
        var backups = await Task.Run(_backups.List);
        if (IsDisposed || Disposing) return;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var b in backups)
        {
            var item = new ListViewItem(b.Name) { Tag = b };
            item.SubItems.Add(b.Date.ToString("dd/MM/yyyy HH:mm"));
            item.SubItems.Add(b.Size < 1024 * 1024 ? $"{b.Size / 1024.0:F1} KB" : $"{b.Size / 1048576.0:F1} MB");
            item.SubItems.Add(b.Path);
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        _status.Text = backups.Count == 0 ? "Nenhum backup encontrado em " + BackupService.Folder : $"{backups.Count} backups em {BackupService.Folder}";
        _refresh.Enabled = true;
    }

    private void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(BackupService.Folder);
            Process.Start(new ProcessStartInfo(BackupService.Folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            _status.Text = "Nao foi possivel abrir a pasta de backups: " + ex.Message;
        }
    }

    private async Task RestoreAllAsync()
    {
        if (MessageBox.Show("Restaurar tudo? O plano de energia, o Registro dos tweaks, o motor de FPS e o estado interno voltam ao padrao.",
                "Confirmar restauracao", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _restore.Enabled = false;
        _status.Text = "Restaurando tudo...";
        // The service does its first steps before its first await, so it starts off the UI thread.
        var result = await Task.Run(() => new ClientPerformanceCenterService().RestoreAllAsync());
        if (IsDisposed || Disposing) return;
        Append(string.IsNullOrEmpty(result.Path) ? result.Output : result.Output + Environment.NewLine + "Arquivo: " + result.Path);
        _status.Text = result.Succeeded ? "Restauracao concluida." : "Restauracao nao concluida; veja o log.";
        _restore.Enabled = true;
        await RefreshListAsync();
    }

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}{Environment.NewLine}"); }

}
