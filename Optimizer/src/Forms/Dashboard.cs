/*
 * Builds the dashboard control: a header with a privilege badge, a row of four metric cards, and a
 * panel of system, license and feature tiles. The constructor stacks these three areas and hooks
 * Load, which gathers hardware and license data on a thread-pool task. The results go back into
 * the card and tile fields through SetValue, which stores the text and invalidates the control so
 * the next paint shows it. Placeholder text stays visible until that load finishes. Both card
 * classes paint themselves with the shared theme and redraw on hover.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms
{
    public sealed class Dashboard : UserControl
    {
        /// <summary>
        /// Kept as fields because their values arrive only after the background load; the other
        /// status cards are built once and not stored.
        /// </summary>
        private MetricCard _ramCard;
        private MetricCard _tempCard;
        /// <summary>
        /// Assigned inside Workspace during construction and filled in later by LoadHardwareAsync.
        /// </summary>
        private InfoTile _cpuTile;
        private InfoTile _gpuTile;
        private InfoTile _windowsTile;
        private InfoTile _licenseTile;
        private InfoTile _storageTile;
        private InfoTile _networkTile;
        private InfoTile _machineTile;
        private InfoTile _accessTile;
        /// <summary>
        /// Shared singleton that every hardware query in this control goes through.
        /// </summary>
        private readonly HardwareMonitor _hardware = HardwareMonitor.Instance;

        public Dashboard()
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
            // Fixed heights of 76 px for the header and 118 px for the status strip; the workspace
            // takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // StatusStrip and Workspace assign the card and tile fields, so they run in the
            // constructor before Load can fire and write into them.
            root.Controls.Add(Header(), 0, 0);
            root.Controls.Add(StatusStrip(), 0, 1);
            root.Controls.Add(Workspace(), 0, 2);

            // The await resumes on the UI synchronization context, so the SetValue calls after the
            // background task run on the UI thread.
            Load += async (_, _) => await LoadHardwareAsync();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Replaces the default solid fill with the theme's application background across the
            // whole client area.
            FensavanTheme.FillAppBackground(e.Graphics, ClientRectangle);
        }

        private Control Header()
        {
            var header = new Panel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background };
            // Everything is painted on each Paint event from the current width, so the layout
            // follows resizing without child controls.
            header.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Text rectangles end 210 px before the right edge to leave room for the badge,
                // which spans from Width-148 to Width-30.
                TextRenderer.DrawText(e.Graphics, "Painel", FensavanTheme.FontDisplay(21, FontStyle.Bold),
                    new Rectangle(0, 10, header.Width - 210, 34), FensavanTheme.Text,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, "Sistema, licenca online, hardware e status das otimizacoes.",
                    FensavanTheme.FontBody(9), new Rectangle(2, 48, header.Width - 210, 20),
                    FensavanTheme.MutedText, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                // The privilege check runs at paint time, and its result picks both the badge text
                // and its colour.
                DrawBadge(e.Graphics, new Rectangle(header.Width - 148, 14, 118, 28),
                    AdminHelper.IsAdministrator() ? "ADMIN" : "USUARIO",
                    AdminHelper.IsAdministrator() ? FensavanTheme.Accent : FensavanTheme.Warning);
            };
            return header;
        }

        private Control StatusStrip()
        {
            var strip = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = FensavanTheme.Background,
                Margin = new Padding(0, 4, 0, 12)
            };
            // Four equal 25% columns, one per card.
            for (int i = 0; i < 4; i++)
                strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

            strip.Controls.Add(StatCard("Execucao", AdminHelper.IsAdministrator() ? "Administrador" : "Usuario comum", "Permissao atual", FensavanTheme.Accent), 0, 0);
            // Starts with placeholder text; LoadHardwareAsync replaces it with the formatted total
            // memory.
            _ramCard = new MetricCard("RAM", "Carregando...", "Memoria instalada", FensavanTheme.AccentBlue)
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 0)
            };
            _tempCard = new MetricCard("Temperatura", "Carregando...", "Sensor detectado", FensavanTheme.Warning)
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 0)
            };
            strip.Controls.Add(_ramCard, 1, 0);
            strip.Controls.Add(_tempCard, 2, 0);
            // Shows the assembly's product version, which is fixed for the process lifetime.
            strip.Controls.Add(StatCard("Build", Application.ProductVersion, "Release atual", FensavanTheme.MutedText), 3, 0);
            return strip;
        }

        /// <summary>
        /// Runs every query and all string formatting on a thread-pool task, so no control is
        /// touched off the UI thread. Only the finished tuple of strings is handed back for
        /// display.
        /// </summary>
        private async Task LoadHardwareAsync()
        {
            var hardwareData = await Task.Run(() =>
            {
                var ram = _hardware.GetRamInfo();
                int temp = _hardware.GetTemperatureCelsius();
                var cpu = _hardware.GetProcessorName();
                var gpu = _hardware.GetGpuName();
                // Reads drive C only; other volumes are not shown.
                var drive = _hardware.GetDriveInfo('C');
                var net = _hardware.GetNetworkTotals();
                LicenseAccessService service = new();
                // storedLicense may be null even when unlocked, so the formatting below uses ?.
                // and the helpers handle the null case.
                bool unlocked = service.HasValidActivation(out var storedLicense, out var storedStatus);
                // Example traces: temp 45 gives "45 C", while 0 or a negative reading gives the
                // unavailable text. A drive reporting 0 total bytes gives "N/A". When not
                // unlocked, the three license fields fall back to fixed prompts.
                return (
                    Ram: Bytes((long)ram.TotalBytes),
                    Temperature: temp > 0 ? temp + " C" : "Sensor indisponivel",
                    Cpu: cpu,
                    Gpu: gpu,
                    License: unlocked ? PlanName(storedLicense?.Plan.ToString()) : "Nao ativado",
                    Access: unlocked ? "Liberado" : "Pede key ao usar",
                    Validity: unlocked ? LicenseDate(storedLicense?.ExpiresAt) : "Ative para liberar",
                    Storage: drive.TotalBytes > 0 ? Bytes(drive.FreeBytes) + " livre de " + Bytes(drive.TotalBytes) : "N/A",
                    Network: Bytes(net.Received) + " recebidos / " + Bytes(net.Sent) + " enviados",
                    Machine: _hardware.GetComputerName()
                );
            });

            // The control can be disposed while the task runs; returning here avoids invalidating
            // controls that are gone.
            if (IsDisposed || Disposing)
                return;

            _ramCard?.SetValue(hardwareData.Ram);
            _tempCard?.SetValue(hardwareData.Temperature);
            _cpuTile?.SetValue(hardwareData.Cpu);
            _gpuTile?.SetValue(hardwareData.Gpu);
            // The OS version is read here on the UI thread instead of coming from the tuple.
            _windowsTile?.SetValue(HardwareMonitor.Instance.GetOSVersion());
            // The second argument replaces the tile's hint, so the validity text takes the place
            // of its initial hint.
            _licenseTile?.SetValue(hardwareData.License, hardwareData.Validity);
            _storageTile?.SetValue(hardwareData.Storage);
            _networkTile?.SetValue(hardwareData.Network);
            _machineTile?.SetValue(hardwareData.Machine);
            // The access tile's hint is always replaced with the same fixed text, whatever the
            // activation state.
            _accessTile?.SetValue(hardwareData.Access, "Funcoes bloqueadas ate ativar");
        }

        private Control Workspace()
        {
            // The 56 px top padding keeps the child grids below the title and subtitle painted at
            // y 16 and y 39.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background, Padding = new Padding(18, 56, 18, 18) };
            panel.Paint += (_, e) =>
            {
                // The rectangle is shrunk by one pixel so the panel border stays inside the
                // drawable area.
                FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8);
                TextRenderer.DrawText(e.Graphics, "Sistema", FensavanTheme.FontTitle(12, FontStyle.Bold),
                    new Rectangle(20, 16, panel.Width - 40, 24), FensavanTheme.Text,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, "Resumo compacto do PC, licenca e acesso.", FensavanTheme.FontBody(8.8f),
                    new Rectangle(20, 39, panel.Width - 40, 20), FensavanTheme.MutedText,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.Transparent
            };
            // Rows of 188 px for the system grid and 92 px for the feature row; the percent row
            // takes leftover space and holds no control.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 188));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // A 4×2 grid: CPU, GPU, Windows and license on the first row; machine, disk, network
            // and access on the second.
            var systemGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            for (int i = 0; i < 4; i++)
                systemGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            systemGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            systemGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            _cpuTile = Tile("CPU", "Carregando...", "Processador");
            _gpuTile = Tile("GPU", "Carregando...", "Placa de video");
            // Unlike the other tiles, this one gets a real value at construction; the load then
            // sets it again.
            _windowsTile = Tile("Windows", HardwareMonitor.Instance.GetOSVersion(), "Sistema");
            _licenseTile = Tile("Licenca", "Verificando...", "Status online");
            _machineTile = Tile("Maquina", "Carregando...", "Nome do PC");
            _storageTile = Tile("Disco C", "Carregando...", "Espaco livre");
            _networkTile = Tile("Rede", "Carregando...", "Trafego atual");
            _accessTile = Tile("Acesso", "Pede key ao usar", "Protecao ativa");
            systemGrid.Controls.Add(_cpuTile, 0, 0);
            systemGrid.Controls.Add(_gpuTile, 1, 0);
            systemGrid.Controls.Add(_windowsTile, 2, 0);
            systemGrid.Controls.Add(_licenseTile, 3, 0);
            systemGrid.Controls.Add(_machineTile, 0, 1);
            systemGrid.Controls.Add(_storageTile, 1, 1);
            systemGrid.Controls.Add(_networkTile, 2, 1);
            systemGrid.Controls.Add(_accessTile, 3, 1);

            var featureGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 8, 0, 0)
            };
            featureGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            featureGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            featureGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            // These three tiles carry fixed text and are not stored, so nothing updates them
            // later.
            featureGrid.Controls.Add(Tile("Tweaks", "Acoes reais", "Registro, servicos e powercfg"), 0, 0);
            featureGrid.Controls.Add(Tile("Ativacao", "Online", "Funciona em qualquer PC com key valida"), 1, 0);
            featureGrid.Controls.Add(Tile("Performance", "Carregamento rapido", "Paginas ficam em cache apos abrir"), 2, 0);

            layout.Controls.Add(systemGrid, 0, 0);
            layout.Controls.Add(featureGrid, 0, 1);
            panel.Controls.Add(layout);
            return panel;
        }

        private static Control StatCard(string title, string value, string hint, Color accent)
        {
            // Uses the same dock and margin as the RAM and temperature cards so all four columns
            // line up.
            return new MetricCard(title, value, hint, accent)
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 0)
            };
        }

        private static InfoTile Tile(string title, string value, string hint)
        {
            // The 10 px right and bottom margins set the gaps between grid cells.
            return new InfoTile(title, value, hint) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 10) };
        }

        /// <summary>
        /// Paints a card with an accent bar, a title, a large value and a hint; only the value can
        /// change after construction.
        /// </summary>
        private sealed class MetricCard : Control
        {
            private readonly string _title;
            private string _value;
            private readonly string _hint;
            private readonly Color _accent;
            private bool _hover;
            public MetricCard(string title, string value, string hint, Color accent)
            {
                _title = title; _value = value; _hint = hint; _accent = accent;
                // Double buffering avoids flicker when SetValue or hover changes trigger a full
                // repaint.
                DoubleBuffered = true;
                BackColor = FensavanTheme.Background;
            }
            public void SetValue(string value) { _value = value; Invalidate(); }
            /// <summary>
            /// Hover only toggles a flag that DrawPremiumPanel receives, and the repaint shows the
            /// highlight.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), 8, _hover);
                using var accent = new SolidBrush(_accent);
                // The accent bar is 3×42 px at (14,14); the text starts at x 28. Width-42 leaves
                // 28 px on the left and 14 px on the right.
                e.Graphics.FillRectangle(accent, 14, 14, 3, 42);
                TextRenderer.DrawText(e.Graphics, _title, FensavanTheme.FontBody(7.4f, FontStyle.Bold),
                    new Rectangle(28, 13, Width - 42, 17), FensavanTheme.MutedText,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, _value, FensavanTheme.FontDisplay(15, FontStyle.Bold),
                    new Rectangle(28, 30, Width - 42, 28), FensavanTheme.Text,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, _hint, FensavanTheme.FontBody(7.4f),
                    new Rectangle(28, 62, Width - 42, 18), FensavanTheme.SubtleText,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Like MetricCard, except the title is painted in the accent colour and the hint can also
        /// be replaced; MinimumSize keeps tiny cells from collapsing.
        /// </summary>
        private sealed class InfoTile : Control
        {
            private readonly string _title;
            private string _value;
            private string _hint;
            private bool _hover;

            public InfoTile(string title, string value, string hint)
            {
                _title = title; _value = value; _hint = hint;
                DoubleBuffered = true; BackColor = FensavanTheme.Background; MinimumSize = new Size(120, 74);
            }
            /// <summary>
            /// A null hint keeps the current hint, while any other string, including an empty one,
            /// replaces it.
            /// </summary>
            public void SetValue(string value, string hint = null) { _value = value; if (hint != null) _hint = hint; Invalidate(); }
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), 8, _hover);
                TextRenderer.DrawText(e.Graphics, _title, FensavanTheme.FontBody(7.6f, FontStyle.Bold),
                    new Rectangle(14, 11, Width - 28, 18), FensavanTheme.Accent,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, _value, FensavanTheme.FontBody(9.2f, FontStyle.Bold),
                    new Rectangle(14, 32, Width - 28, 24), FensavanTheme.Text,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, _hint, FensavanTheme.FontBody(7.5f),
                    new Rectangle(14, 58, Width - 28, 18), FensavanTheme.SubtleText,
                    TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
        }

        private static string Bytes(long bytes)
        {
            // Zero or negative counts show "N/A". A network total of zero, for example, yields
            // "N/A recebidos".
            if (bytes <= 0) return "N/A";
            const long gb = 1024L * 1024 * 1024;
            const long mb = 1024L * 1024;
            // Formats with up to two decimals in the current culture. For example, 1610612736
            // gives "1.5 GB", 5242880 gives "5 MB" and 500 gives "500 B".
            return bytes >= gb ? (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB" :
                bytes >= mb ? (bytes / 1024.0 / 1024).ToString("0.##") + " MB" :
                bytes.ToString() + " B";
        }

        private static string LicenseDate(DateTime? expiresAt)
        {
            // A null expiry means a lifetime licence. Otherwise the date is converted to local
            // time, and a value of unspecified kind is treated as UTC.
            return expiresAt.HasValue ? "Expira " + expiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "Vitalicia";
        }

        private static string PlanName(string plan)
        {
            // The match ignores case. A null plan makes the switch value null, so it falls to the
            // default arm and yields "Ativada". An unknown plan such as "Trial" is returned
            // unchanged.
            return plan?.ToLowerInvariant() switch
            {
                "monthly" => "Mensal",
                "yearly" => "Anual",
                "lifetime" => "Vitalicia",
                _ => string.IsNullOrWhiteSpace(plan) ? "Ativada" : plan
            };
        }

        private static void DrawBadge(Graphics graphics, Rectangle rect, string text, Color color)
        {
            // The same colour is used at alpha 28 for the fill and alpha 120 for the border, with
            // the text at full opacity.
            using var path = Rounded(rect, 7);
            using var fill = new SolidBrush(Color.FromArgb(28, color));
            using var border = new Pen(Color.FromArgb(120, color));
            graphics.FillPath(fill, path);
            graphics.DrawPath(border, path);
            // The text is centred in the whole badge rectangle and truncated with an ellipsis if
            // it does not fit.
            TextRenderer.DrawText(graphics, text, FensavanTheme.FontBody(7.2f, FontStyle.Bold), rect, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        private static GraphicsPath Rounded(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            // An empty or negative-size rectangle returns an empty path, so callers can still fill
            // and draw it.
            if (rect.Width <= 0 || rect.Height <= 0) return path;

            // The diameter is capped by the smaller side. For example, radius 7 on a 118×28 badge
            // gives 14, while a 10 px-high rectangle would give 10.
            int diameter = Math.Min(radius * 2, Math.Min(rect.Width, rect.Height));
            // The arcs run clockwise from the top-left corner, and CloseFigure joins the last arc
            // back to the first. The caller owns and disposes the returned path.
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
