/*
 * Builds a read-only BIOS overview panel with three parts: a title header, a card with
 * motherboard, BIOS and CPU details gathered when the control is constructed, and a 2x2 grid of
 * fixed guidance cards for CPU, RAM, GPU and boot. The constructor stacks these parts in a
 * single-column table. Every card is a Glass panel whose Paint handler draws the themed frame.
 * Board and BIOS details come from WMI queries that fall back to "N/A" when a query fails or
 * returns no rows, so the layout is built even without WMI data. The code only reads values and
 * writes no firmware or system setting.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms
{
    public class BiosAssistantForm : UserControl
    {
        public BiosAssistantForm()
        {
            Dock = DockStyle.Fill;
            BackColor = FensavanTheme.Background;
            Padding = new Padding(24, 14, 30, 24);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = FensavanTheme.Background
            };
            // The two fixed rows give 68 px to the header, which matches Header's 40 + 28 px rows,
            // and 112 px to the system card. The percent row gives all remaining height to the
            // guidance grid.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            // Each child is placed by explicit (column, row), so it lands in the row whose height
            // was set above.
            root.Controls.Add(Header(), 0, 0);
            root.Controls.Add(SystemCard(), 0, 1);
            root.Controls.Add(Sections(), 0, 2);
        }

        /// <summary>
        /// A two-row title block whose row heights add up to the 68 px row the constructor reserves
        /// for it.
        /// </summary>
        private static Control Header()
        {
            var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = FensavanTheme.Background };
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            p.Controls.Add(new Label { Text = "BIOS Analyzer Pro", Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontDisplay(20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            p.Controls.Add(new Label { Text = "Analise segura. O LanvoTo nunca altera BIOS automaticamente.", Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(8.6f), TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            return p;
        }

        /// <summary>
        /// Runs the board, BIOS and processor lookups synchronously while the control is being
        /// built. The values are therefore fixed at construction time and are not refreshed later.
        /// The first column is 34% so that the three percentages total 100.
        /// </summary>
        private static Control SystemCard()
        {
            var p = Glass();
            p.Margin = new Padding(0, 8, 0, 16);
            var board = GetBoardInfo();
            var bios = GetBiosInfo();
            var cpu = HardwareMonitor.Instance.GetProcessorName();

            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(16), BackColor = Color.Transparent };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            // When the board query fails, both parts are N/A, so the label reads "N/A N/A".
            t.Controls.Add(Metric("PLACA-MAE", board.Maker + " " + board.Product), 0, 0);
            // The date is the eight-character prefix returned by GetBiosInfo, or N/A, joined to
            // the version with a bar.
            t.Controls.Add(Metric("BIOS ATUAL", bios.Version + " | " + bios.Date), 1, 0);
            t.Controls.Add(Metric("CPU", cpu), 2, 0);
            p.Controls.Add(t);
            return p;
        }

        private static Control Sections()
        {
            // Four equal cells, 50% in each direction. The body texts are static, use \n for line
            // breaks inside one label, and do not read any live setting.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = FensavanTheme.Background };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.Controls.Add(Section("CPU", "Atual: Turbo/PBO lido por BIOS ou ferramenta do fabricante.\nRecomendado: Boost ativo com estabilidade validada.\nAlteracao: PBO, Curve Optimizer, SMT e Power Limits somente manual."), 0, 0);
            grid.Controls.Add(Section("RAM", "Atual: frequencia/canais dependem de WMI e BIOS.\nRecomendado: XMP/DOCP/EXPO ativo se memoria suportar.\nAlteracao: validar latencia e estabilidade com teste."), 1, 0);
            grid.Controls.Add(Section("GPU", "Atual: validar Resizable BAR e PCIe no painel do driver.\nRecomendado: Above 4G + ReBAR quando suportado.\nAlteracao: nunca forcar sem suporte da placa-mae/GPU."), 0, 1);
            grid.Controls.Add(Section("BOOT", "Atual: UEFI/Secure Boot/Fast Boot conforme Windows.\nRecomendado: UEFI ativo; Secure Boot conforme anti-cheat.\nAlteracao: Fast Boot desativado para manutencao se necessario."), 1, 1);
            return grid;
        }

        private static Control Section(string title, string body)
        {
            var p = Glass();
            // Margins are set only on the right and bottom, so neighbouring cards are 16 px apart
            // while the grid's left and top edges stay flush.
            p.Margin = new Padding(0, 0, 16, 16);
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(16), BackColor = Color.Transparent };
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = FensavanTheme.Accent, Font = FensavanTheme.FontBody(9.2f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent }, 0, 0);
            t.Controls.Add(new Label { Text = body, Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(8.1f), TextAlign = ContentAlignment.TopLeft, BackColor = Color.Transparent }, 0, 1);
            p.Controls.Add(t);
            return p;
        }

        /// <summary>
        /// Stacks a caption over a value. The value row takes the remaining height and is top-left
        /// aligned, so a longer value such as a processor name starts at the top of its cell.
        /// </summary>
        private static Control Metric(string title, string value)
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = new Padding(0, 0, 16, 0) };
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = FensavanTheme.Accent, Font = FensavanTheme.FontBody(7.8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent }, 0, 0);
            t.Controls.Add(new Label { Text = value, Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontBody(8.4f, FontStyle.Bold), TextAlign = ContentAlignment.TopLeft, BackColor = Color.Transparent }, 0, 1);
            return t;
        }

        /// <summary>
        /// Returns a filled panel that draws its border on each Paint. The handler closes over p
        /// and reads its size at paint time. The rectangle is one pixel smaller than Width and
        /// Height so the outline's right and bottom edges fall inside the drawable area.
        /// </summary>
        private static Panel Glass()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background };
            p.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, p.Width - 1, p.Height - 1));
            };
            return p;
        }

        /// <summary>
        /// Returns Manufacturer and Product from the first Win32_BaseBoard row, and a null property
        /// becomes N/A on its own. An empty result or any exception falls through to (N/A, N/A).
        /// The using declaration disposes the searcher when the method returns.
        /// </summary>
        private static (string Maker, string Product) GetBoardInfo()
        {
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
                foreach (ManagementObject o in s.Get()) return (o["Manufacturer"]?.ToString() ?? "N/A", o["Product"]?.ToString() ?? "N/A");
            }
            catch { }
            return ("N/A", "N/A");
        }

        /// <summary>
        /// Reads the first Win32_BIOS row. ReleaseDate is a WMI datetime string whose first eight
        /// characters are the year, month and day digits, so only that prefix is kept. A null,
        /// empty or shorter value gives N/A for the date, while the version can still be reported.
        /// </summary>
        private static (string Version, string Date) GetBiosInfo()
        {
            try
            {
                using var s = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
                foreach (ManagementObject o in s.Get())
                {
                    var raw = o["ReleaseDate"]?.ToString() ?? string.Empty;
                    return (o["SMBIOSBIOSVersion"]?.ToString() ?? "N/A", raw.Length >= 8 ? raw[..8] : "N/A");
                }
            }
            catch { }
            return ("N/A", "N/A");
        }

        /// <summary>
        /// Paints the theme's app background over the whole client area instead of the default
        /// fill. The base method is not called, so the BackColor set in the constructor is not what
        /// appears here.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FensavanTheme.FillAppBackground(e.Graphics, ClientRectangle);
        }
    }
}
