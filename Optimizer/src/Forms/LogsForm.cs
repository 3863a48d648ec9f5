/*
 * Shows recent log entries from the per-user application data folder in a four-column list, with a
 * search box, an export button and a clean-up button. On load it reads the five most recently
 * written files there, splits each line into time, level, action and detail, and fills the
 * ListView. The columns are re-fitted whenever the list resizes. Search greys out rows with no
 * matching cell instead of removing them. Export writes the rows currently in the list as
 * tab-separated text, and clean-up deletes files older than 30 days and then reloads the list.
 */
using Optimizer.Controls;
using Optimizer.Utils;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Optimizer.Forms;

public class LogsForm : UserControl
{
    /// <summary>
    /// Single store of the parsed rows; filtering, export and reload all work on its Items.
    /// </summary>
    private readonly ListView _lv;
    private readonly TextBox _search;

    public LogsForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 14, 30, 24), BackColor = BackColor };
        panel.ColumnCount = 1;
        panel.RowCount = 4;
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        panel.Controls.Add(new Label { Text = "Logs", ForeColor = Color.White, Font = FensavanTheme.FontDisplay(21, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        
        FlowLayoutPanel controls = new() { Dock = DockStyle.Fill, AutoSize = false, BackColor = BackColor, Padding = new Padding(0, 6, 0, 6), WrapContents = true };
        _search = new TextBox { Width = 320, Height = 32, PlaceholderText = "Pesquisar logs...", BackColor = FensavanTheme.Field, ForeColor = Color.White };
        _search.BorderStyle = BorderStyle.None;
        _search.Font = new Font("Segoe UI Variable Text", 9);
        _search.Margin = new Padding(0, 2, 10, 0);
        RoundedButton exportBtn = Button("EXPORTAR", FensavanTheme.Accent);
        exportBtn.Clicked += (s, e) => ExportTxt();
        RoundedButton clearBtn = Button("LIMPAR", Color.FromArgb(44, 64, 78));
        clearBtn.Clicked += (s, e) => ClearOldLogs();

        controls.Controls.Add(_search);
        controls.Controls.Add(exportBtn);
        controls.Controls.Add(clearBtn);

        _lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font("Segoe UI Variable Text", 9) };
        FensavanTheme.StyleListView(_lv);
        _lv.Columns.Add("Hora", 160);
        _lv.Columns.Add("Nivel", 80);
        _lv.Columns.Add("Acao", 240);
        _lv.Columns.Add("Detalhe", 420);
        _lv.Resize += (_, _) => LayoutColumns();

        panel.Controls.Add(controls, 0, 1);
        panel.Controls.Add(_lv, 0, 2);
        panel.Controls.Add(new Label { Text = "Os logs ficam em AppData/Roaming/Optimizer/logs.", ForeColor = FensavanTheme.MutedText, Dock = DockStyle.Fill, Height = 28, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        Controls.Add(panel);
        Load += LogsForm_Load;
        // The filter runs only on text changes, so rows added by a later reload are not
        // re-coloured until the search text changes again.
        _search.TextChanged += (s, e) => ApplyFilter();
    }

    private void LayoutColumns()
    {
        // Keeps the indexing below in range if the list has fewer than four columns.
        if (_lv.Columns.Count < 4) return;
        // The floor of 720 keeps the columns from shrinking. At a client width of 1004, total is
        // 1000, column 2 is max(280, 340) = 340 and column 3 is max(320, 420) = 420. At 500, total
        // is 720 and columns 2 and 3 fall to their minimums of 280 and 320.
        int total = Math.Max(720, _lv.ClientSize.Width - 4);
        _lv.Columns[0].Width = 160;
        _lv.Columns[1].Width = 80;
        _lv.Columns[2].Width = Math.Max(280, (int)(total * 0.34f));
        _lv.Columns[3].Width = Math.Max(320, total - _lv.Columns[0].Width - _lv.Columns[1].Width - _lv.Columns[2].Width);
    }

    /// <summary>
    /// The hover colour is the base colour lightened by 0.12 and the pressed colour is it darkened
    /// by 0.12.
    /// </summary>
    private static RoundedButton Button(string text, Color color) => new() { Text = text, CornerRadius = UIConstants.ButtonCornerRadius, Width = 148, Height = 34, BaseColor = color, HoverColor = ControlPaint.Light(color, 0.12f), PressedColor = ControlPaint.Dark(color, 0.12f), Font = new Font("Segoe UI Variable Text", 8.4f, FontStyle.Bold) };
    /// <summary>
    /// Columns are fitted after the rows load, once the control has its docked size.
    /// </summary>
    private void LogsForm_Load(object? sender, EventArgs e) { LoadLogs(); LayoutColumns(); }

    private void LoadLogs()
    {
        // Clearing first stops a reload from duplicating rows. A missing folder or any outer
        // failure leaves the list empty.
        _lv.Items.Clear();
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "logs");

            if (!Directory.Exists(dir))
                return;

            // The newest file comes first. Lines within each file keep their file order.
            var files = Directory.GetFiles(dir)
                                 .OrderByDescending(f => File.GetLastWriteTime(f))
                                 .Take(5);

            foreach (string file in files)
            {
                // A file that can't be read now, such as one being written, is passed over and the
                // remaining files still load.
                string[] lines;
                try { lines = File.ReadAllLines(file); }
                catch { continue; }
                foreach (string line in lines)
                {
                    var end = line.IndexOf(']');
                    // A line with no ']' after its first character holds no timestamp and is
                    // skipped.
                    if (end < 1) continue;
                    // Assumes the line opens with '[' so the timestamp sits between index 1 and
                    // the first ']'; "[12:00] x" gives "12:00".
                    string ts = line.Substring(1, end - 1);
                    var rest = line.Substring(end + 1).Trim();
                    string level = "INFO";
                    // The level is ERROR only when the text after the timestamp starts with
                    // "[ERROR]". That tag also stays at the start of the action.
                    if (rest.StartsWith("[ERROR]")) level = "ERROR";
                    // Splits on the first '-' only, so "Clean - temp - done" gives action "Clean"
                    // and detail "temp - done". With no '-', the whole text is the action and the
                    // detail is empty.
                    var parts = rest.Split('-', 2);
                    string action = parts.Length > 0 ? parts[0].Trim() : string.Empty;
                    string detail = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                    var it = new ListViewItem(new[] { ts, level, action, detail });
                    _lv.Items.Add(it);
                }
            }
        }
        catch { }
    }

    private void ApplyFilter()
    {
        // Both the query and the cells are lowered, so matching ignores case. An empty query marks
        // every row as shown.
        var q = _search.Text?.ToLowerInvariant() ?? string.Empty;
        foreach (ListViewItem it in _lv.Items)
        {
            bool show = string.IsNullOrEmpty(q) || it.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text.ToLowerInvariant().Contains(q));
            // Non-matching rows stay in the list and are only greyed, so export still writes them.
            it.ForeColor = show ? Color.White : Color.FromArgb(90, 90, 90);
        }
    }

    private void ExportTxt()
    {
        try
        {
            using var sfd = new SaveFileDialog { Filter = "Text Files|*.txt", FileName = "optimizer_logs.txt" };
            if (sfd.ShowDialog() != DialogResult.OK)
                return;

            // The writer is closed, and the file complete, before the success box shows.
            using (StreamWriter writer = new(sfd.FileName)) foreach (ListViewItem it in _lv.Items)
            {
                // Each row becomes its four cell texts joined by tabs.
                string line = string.Join("\t", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(si => si.Text));
                writer.WriteLine(line);
            }

            MessageBox.Show("Exportado com sucesso.");
        }
        catch (Exception ex)
        {
            // A failure while creating or writing the file is reported with the exception message.
            MessageBox.Show("Erro exportando: " + ex.Message);
        }
    }

    private void ClearOldLogs()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "logs");

            if (!Directory.Exists(dir))
                return;

            // The cutoff uses local time, and a file counts as old only if it was last written
            // strictly before it.
            var cutoff = DateTime.Now.AddDays(-30);

            foreach (string f in Directory.GetFiles(dir))
            {
                // Each file has its own try, so one file that can't be checked or deleted does not
                // stop the rest.
                try
                {
                    if (File.GetLastWriteTime(f) < cutoff)
                        File.Delete(f);
                }
                catch { }
            }

            // The reload shows the list without the deleted files. If the folder can't be listed,
            // the outer catch ends the method without a message.
            LoadLogs();
            MessageBox.Show("Logs antigos removidos.");
        }
        catch { }
    }
}
