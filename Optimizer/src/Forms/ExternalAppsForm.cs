using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

public sealed class ExternalAppsForm : UserControl
{
    private readonly ListView _apps;
    private readonly TextBox _log;
    private readonly RoundedButton _install;
    private readonly AppCatalogService _catalog = new();

    public ExternalAppsForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BackColor };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 32));
        Controls.Add(root);

        root.Controls.Add(FensavanTheme.PageHeader("Apps", "Apps externos que todo gamer usa, instalados pelo winget ou pelo site oficial."), 0, 0);

        _apps = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, BorderStyle = BorderStyle.None };
        FensavanTheme.StyleListView(_apps);
        _apps.Columns.Add("App", 200);
        _apps.Columns.Add("Categoria", 130);
        _apps.Columns.Add("Winget ID", 230);
        _apps.Columns.Add("Site", 360);
        foreach (var app in _catalog.LoadDefault())
            _apps.Items.Add(new ListViewItem([app.Name, app.Category, app.WingetId, app.Site]) { Tag = app });
        root.Controls.Add(Card(_apps), 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = BackColor, Padding = new Padding(0, 6, 0, 4) };
        _install = FensavanTheme.ActionButton("INSTALAR");
        var site = FensavanTheme.ActionButton("ABRIR SITE");
        actions.Controls.Add(_install);
        actions.Controls.Add(site);
        root.Controls.Add(actions, 0, 2);

        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        FensavanTheme.StyleTextBox(_log);
        root.Controls.Add(Card(_log), 0, 3);

        _install.Clicked += (_, _) => UiTask.FireAndForget(InstallAsync, _install);
        site.Clicked += (_, _) => OpenSite();
    }

    private async Task InstallAsync()
    {
        if (Selected() is not { } app) { Append("Selecione um app na lista."); return; }
        _install.Enabled = false;
        Append("Instalando " + app.Name + " (" + app.WingetId + ")...");
        var output = await Task.Run(() => _catalog.Install(app));
        if (IsDisposed || Disposing) return;
        _install.Enabled = true;
        Append(output);
    }

    private void OpenSite()
    {
        if (Selected() is not { } app) { Append("Selecione um app na lista."); return; }
        try
        {
            Process.Start(new ProcessStartInfo(app.Site) { UseShellExecute = true });
            Append("Abrindo " + app.Site);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Append("Nao foi possivel abrir " + app.Site + ": " + ex.Message);
        }
    }

    private ExternalApp? Selected() => _apps.SelectedItems.Count == 0 ? null : _apps.SelectedItems[0].Tag as ExternalApp;

    private void Append(string text) { if (IsDisposed || Disposing || _log.IsDisposed) return; _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}"); }

    private static Panel Card(Control content)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = FensavanTheme.Background, Margin = new Padding(0, 0, 0, 8) };
        panel.Paint += (_, e) => FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1));
        content.BackColor = FensavanTheme.Field;
        panel.Controls.Add(content);
        return panel;
    }

}
