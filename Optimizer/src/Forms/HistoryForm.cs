/*
 * Shows the recorded history entries in a four-column list under a title row, newest first. The
 * constructor builds the layout and subscribes to Load. The list is filled only when the control
 * loads, by reading every record from HistoryService and rebuilding the items.
 */
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

public class HistoryForm : UserControl
{
    private readonly ListView _lv;
    private readonly HistoryService _hs = new();

    public HistoryForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = BackColor };
        // Row 0 is a fixed 64-pixel header for the title, and row 1 takes all remaining height for
        // the list.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(new Label { Text = "Historico", Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = new Font("Segoe UI Variable Display", 27, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

        _lv = new ListView { Dock = DockStyle.Fill, View = View.Details };
        FensavanTheme.StyleListView(_lv);
        _lv.Columns.Add("Hora", 160);
        _lv.Columns.Add("Categoria", 140);
        _lv.Columns.Add("Acao", 260);
        _lv.Columns.Add("Resultado", 320);
        
        layout.Controls.Add(_lv, 0, 1);
        Controls.Add(layout);
        Load += HistoryForm_Load;
    }
    private void HistoryForm_Load(object? sender, EventArgs e) => RefreshList();
    private void RefreshList()
    {
        // Clearing first keeps a repeated refresh from duplicating rows.
        _lv.Items.Clear();
        foreach (var r in _hs.GetAll().OrderByDescending(r => r.Timestamp).ToList())
        {
            // The cell order must match the column order added in the constructor; "g" gives the
            // short date and short time in the current culture.
            var it = new ListViewItem(new[] { r.Timestamp.ToString("g"), r.Category, r.Action, r.Result });
            _lv.Items.Add(it);
        }
    }
}
