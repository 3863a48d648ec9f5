/*
 * Builds the main window of the application: a borderless form with a sidebar menu on the left, a
 * one-pixel divider, and a content area with a custom header row holding drawn minimize, maximize
 * and close buttons. Sidebar menu clicks pass through an activation check and are mapped to pages.
 * Each page is created once by a factory, cached under a key and then shown or hidden, so
 * switching pages keeps each page's state. Because the native frame is removed, the form handles
 * window dragging, edge resizing and corner rounding itself through Win32 and DWM calls. Page
 * failures are logged and replaced by an error view.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

public class MainForm : Form
{
    /// <summary>
    /// Width in pixels of the invisible resize band along each edge; it sets both the form padding
    /// and the hit-test thresholds in WndProc.
    /// </summary>
    private const int ResizeGripSize = 8;
    /// <summary>
    /// Win32 WM_NCHITTEST message and its HT* result codes, used by WndProc to turn client-area
    /// hits near the edges into resize borders.
    /// </summary>
    private const int WmNchitTest = 0x0084;
    private const int HtClient = 1;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    /// <summary>
    /// WM_NCLBUTTONDOWN with HTCAPTION makes the system treat a press as a press on the title bar,
    /// which starts a native window drag.
    /// </summary>
    private const int WmNclButtonDown = 0xA1;
    private const int HtCaption = 0x2;
    /// <summary>
    /// DWM window attribute for the corner preference and the value that asks for rounded corners.
    /// </summary>
    private const int DwmWindowCornerPreference = 33;
    private const int DwmRound = 2;
    private AnimatedPanel _sidebar = null!;
    private Panel _contentPanel = null!;
    private FlowLayoutPanel _windowButtons = null!;
    private readonly LicenseAccessService _licenseAccess;
    /// <summary>
    /// Holds one page per key, case-insensitively, so "conta" and "Conta" share a page; pages stay
    /// in the content panel while hidden.
    /// </summary>
    private readonly Dictionary<string, Control> _pageCache;
    /// <summary>
    /// The page currently visible, or null after ClearContent; ShowCachedPage compares its Tag with
    /// the requested key.
    /// </summary>
    private Control? _activePage;

    public MainForm()
    {
        _licenseAccess = new LicenseAccessService();
        _pageCache = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(1180, 760);
        Text = "LanvoTo AI FPS Booster Pro";
        Icon = BrandAssets.LoadIcon() ?? Icon;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1380, 860);
        BackColor = FensavanTheme.Background;
        FormBorderStyle = FormBorderStyle.None;
        // The fill-docked root stops this far from each edge, so hit tests there reach the form's
        // WndProc and become resize borders.
        Padding = new Padding(ResizeGripSize);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = FensavanTheme.Background
        };
        // Three columns: a fixed 252-pixel sidebar, a 1-pixel divider, and the content host taking
        // all remaining width.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _sidebar = new AnimatedPanel { Dock = DockStyle.Fill, Width = 252 };
        _sidebar.MenuClicked += Sidebar_MenuClicked;

        _contentPanel = new GlassBackgroundPanel
        {
            Dock = DockStyle.Fill,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(0)
        };

        // 84 pixels fits the three caption buttons exactly: each is 22 wide plus 2 left and 4
        // right margin, 28 × 3 = 84.
        _windowButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Width = 84,
            Height = 28,
            BackColor = FensavanTheme.Background,
            Margin = new Padding(0),
            Padding = new Padding(0),
            AutoSize = false
        };
        var minButton = new CaptionButton(CaptionButtonKind.Minimize);
        var maxButton = new CaptionButton(CaptionButtonKind.Maximize);
        var closeButton = new CaptionButton(CaptionButtonKind.Close);
        // Minimize sets the state directly, while maximize goes through ToggleMaximize so the
        // window region is rebuilt for the new state.
        minButton.Clicked += (_, _) => WindowState = FormWindowState.Minimized;
        maxButton.Clicked += (_, _) => ToggleMaximize();
        closeButton.Clicked += (_, _) => Close();
        _windowButtons.Controls.Add(minButton);
        _windowButtons.Controls.Add(maxButton);
        _windowButtons.Controls.Add(closeButton);

        var contentHost = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(0)
        };
        contentHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A 34-pixel header row above the page area; with the header's 6-pixel top padding this
        // leaves 28 pixels, the height of the button strip.
        contentHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        contentHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(0, 6, 7, 0)
        };
        // Only presses on the header's own background start a drag; the caption buttons take their
        // own mouse events.
        header.MouseDown += Header_MouseDown;
        header.Controls.Add(_windowButtons);
        contentHost.Controls.Add(header, 0, 0);
        contentHost.Controls.Add(_contentPanel, 0, 1);

        root.Controls.Add(_sidebar, 0, 0);
        // The divider is the theme border colour at alpha 48, so it shows only faintly over the
        // background.
        root.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(48, FensavanTheme.Border) }, 1, 0);
        root.Controls.Add(contentHost, 2, 0);
        Controls.Add(root);
        // The dashboard is built during construction through ShowCachedPage directly, so it
        // appears without going through the sidebar's activation check.
        ShowDashboard();

        Load += MainForm_Load;
        // The region depends on the current Width and Height, so it is rebuilt when the form first
        // shows and after every resize.
        Shown += (_, _) => ApplyRoundedWindow();
        Resize += (_, _) => ApplyRoundedWindow();
    }

    /// <summary>
    /// Native calls used for dragging the borderless window and for asking DWM to round its
    /// corners.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Left button only; other buttons do nothing. Capture is released first because the press
    /// captured the mouse to the header, and the system could not begin its own move loop while the
    /// header held it.
    /// </summary>
    private void Header_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        ReleaseCapture();
        SendMessage(Handle, WmNclButtonDown, HtCaption, 0);
    }

    private void PositionWindowButtons()
    {
        if (_windowButtons is null)
        {
            return;
        }
        _windowButtons.BringToFront();
    }

    /// <summary>
    /// Flips between Normal and Maximized, then reapplies the region so a maximized window is not
    /// clipped by rounded corners.
    /// </summary>
    private void ToggleMaximize()
    {
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        ApplyRoundedWindow();
    }

    /// <summary>
    /// Two independent steps. The DWM request is wrapped in an empty catch and its return code is
    /// ignored, so a system without the DLL, entry point or attribute simply keeps square native
    /// corners. The second step clips the window with a region: cleared when maximized so the
    /// window fills the screen, otherwise a rounded rectangle of radius 18 built from the current
    /// size; errors there are logged rather than thrown.
    /// </summary>
    private void ApplyRoundedWindow()
    {
        try
        {
            var preference = DwmRound;
            DwmSetWindowAttribute(Handle, DwmWindowCornerPreference, ref preference, sizeof(int));
        }
        catch
        {
        }

        try
        {
            if (WindowState == FormWindowState.Maximized)
            {
                Region = null;
                return;
            }

            using var path = RoundedRect(new Rectangle(0, 0, Width, Height), 18);
            Region = new Region(path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }

    private void MainForm_Load(object? sender, EventArgs e)
    {
        Logger.Log("MainForm load started");
        // BeginInvoke queues this work on the UI message loop, so it runs after the Load handler
        // has returned; failures here are logged and reported to the user in a message box instead
        // of escaping the loop.
        BeginInvoke(() =>
        {
            try
            {
                WindowState = FormWindowState.Normal;
                StartPosition = FormStartPosition.CenterScreen;
                Show();
                Activate();
                BringToFront();
                Logger.Log("Dashboard loaded and MainForm activated");
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                MessageBox.Show(
                    $"Falha ao carregar dashboard: {ex.Message}",
                    "LanvoTo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        });
    }

    /// <summary>
    /// The menu text is the routing key. Gated keys first require an activation; when that fails
    /// the account page is shown instead. The switch is case-sensitive and some labels share or
    /// differ from cache keys: "Jogos" and "Perfis Gamer" open the same "Jogos" page, "Pro Tweaks"
    /// is cached as "ProTweaks", and "Network" and "Rede" are two different pages. Unknown labels
    /// fall back to the dashboard. Any exception, including one from a page factory, is logged and
    /// turned into an error view.
    /// </summary>
    private void Sidebar_MenuClicked(object? sender, string e)
    {
        try
        {
            if (RequiresActivation(e) && !EnsureActivated())
            {
                ShowAccount();
                return;
            }

            switch (e)
            {
                case "Tela inicial":
                case "Inicio":
                case "Dashboard":
                    ShowDashboard();
                    return;
                case "Jogos":
                    ShowGames();
                    return;
                case "Limpeza":
                    ShowCleaner();
                    return;
                case "Optimizer":
                    ShowOptimizer();
                    return;
                case "Magic FPS Engine":
                    ShowMagicFpsEngine();
                    return;
                case "Input Lag":
                    ShowInputLag();
                    return;
                case "Stutter":
                    ShowStutter();
                    return;
                case "Network":
                    ShowLowLatencyNetwork();
                    return;
                case "Hardware":
                    ShowHardware();
                    return;
                case "Windows Optimization":
                    ShowWindowsOptimization();
                    return;
                case "Windows Ultra Performance":
                    ShowWindowsUltraPerformance();
                    return;
                case "GPU":
                    ShowGpu();
                    return;
                case "CPU":
                    ShowCpu();
                    return;
                case "RAM":
                    ShowRam();
                    return;
                case "Mouse":
                    ShowMouse();
                    return;
                case "Rede":
                    ShowNetwork();
                    return;
                case "Perfis Gamer":
                    ShowGames();
                    return;
                case "Gamer Mode":
                    ShowGamerMode();
                    return;
                case "FPS Boost":
                    ShowFpsBoost();
                    return;
                case "Apps":
                    ShowApps();
                    return;
                case "Monitor":
                    ShowMonitor();
                    return;
                case "Configuracoes":
                    ShowSettings();
                    return;
                case "Conta":
                    ShowAccount();
                    return;
                case "Pro Tweaks":
                    ShowProTweaks();
                    return;
                case "Ferramentas":
                    ShowTools();
                    return;
                case "Release":
                    ShowRelease();
                    return;
                case "BIOS":
                    ShowBiosAssistant();
                    return;
                case "Backup":
                    ShowBackup();
                    return;
                case "Logs":
                    ShowLogs();
                    return;
                case "Historico":
                    ShowHistory();
                    return;
                default:
                    ShowDashboard();
                    return;
            }
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            ShowPageError(e, ex);
        }
    }

    /// <summary>
    /// Returns true at once when an activation is already valid. Otherwise it shows the login
    /// dialog modally and re-checks; a dialog result of OK alone is not enough. On failure it shows
    /// an information message and returns false, and the caller then opens the account page.
    /// </summary>
    private bool EnsureActivated()
    {
        if (_licenseAccess.HasValidActivation(out _, out _))
        {
            return true;
        }

        using var login = new LoginForm();
        if (login.ShowDialog(this) == DialogResult.OK &&
            _licenseAccess.HasValidActivation(out _, out _))
        {
            // Dropping the cached account page makes the next ShowAccount build a new AccountForm
            // after a successful activation.
            _pageCache.Remove("Conta");
            return true;
        }

        MessageBox.Show(
            "Ative sua key para liberar esta funcao. Se a key venceu, insira uma nova key online.",
            "LanvoTo - Ativacao",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Everything except the home, account and settings keys is gated, including unknown labels;
    /// for example "GPU" returns true and "Conta" returns false.
    /// </summary>
    private static bool RequiresActivation(string menuKey)
    {
        return menuKey is not ("Tela inicial" or "Inicio" or "Dashboard" or "Conta" or "Configuracoes");
    }

    private void ShowGames()
    {
        ShowCachedPage("Jogos", () => new GamesForm());
    }

    private void ShowTools()
    {
        ShowCachedPage("Ferramentas", () => new ControlsForm());
    }

    private void ShowProTweaks()
    {
        ShowCachedPage("ProTweaks", () => new ProTweaksForm());
    }

    private void ShowRelease()
    {
        ShowCachedPage("Release", () => new UpdatesForm());
    }

    private void ShowAccount()
    {
        ShowCachedPage("Conta", () => new AccountForm());
    }

    private void ShowLogs()
    {
        ShowCachedPage("Logs", () => new LogsForm());
    }

    private void ShowHistory()
    {
        ShowCachedPage("Historico", () => new HistoryForm());
    }

    private void ShowBackup()
    {
        ShowCachedPage("Backup", () => new BackupCenterForm());
    }

    /// <summary>
    /// Hides every child of the content panel and forgets the active page, so the next
    /// ShowCachedPage call never short-circuits, even for the key that was last shown.
    /// ResumeLayout(false) skips an immediate layout pass because a new child is added straight
    /// after.
    /// </summary>
    private void ClearContent()
    {
        _contentPanel.SuspendLayout();
        try
        {
            foreach (Control control in _contentPanel.Controls)
            {
                control.Visible = false;
            }

            _activePage = null;
        }
        finally
        {
            _contentPanel.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Order matters here: the early return stops re-showing the page that is already active, the
    /// old page is hidden before the new one is shown, and a missing or disposed cache entry is
    /// rebuilt by the factory. New pages get the key in Tag, which is what the early-return check
    /// compares, and start hidden so they are not shown before they are sized and brought forward.
    /// Bounds are set again on every show so a page that was hidden while the panel resized starts
    /// at the current size.
    /// </summary>
    private void ShowCachedPage(string key, Func<Control> factory)
    {
        if (_activePage is not null &&
            string.Equals(_activePage.Tag as string, key, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _contentPanel.SuspendLayout();
        try
        {
            if (_activePage is not null)
            {
                _activePage.Visible = false;
            }

            if (!_pageCache.TryGetValue(key, out var page) || page.IsDisposed)
            {
                page = factory();
                page.Dock = DockStyle.Fill;
                page.Bounds = _contentPanel.ClientRectangle;
                page.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                page.Tag = key;
                page.Visible = false;
                _pageCache[key] = page;
                _contentPanel.Controls.Add(page);
            }

            page.Bounds = _contentPanel.ClientRectangle;
            page.Visible = true;
            // Bringing the page to the front places it above any other visible child, such as an
            // error view left behind by ShowPageError.
            page.BringToFront();
            _activePage = page;
        }
        finally
        {
            _contentPanel.ResumeLayout(true);
        }
    }

    /// <summary>
    /// The error view is added straight to the content panel and never goes into the cache. Only
    /// the latest one is kept: an earlier error view is disposed.
    /// </summary>
    private void ShowPageError(string page, Exception ex)
    {
        ClearContent();
        // Only direct children named "PageError" are searched, which matches the name given to the
        // panel below.
        foreach (var earlier in _contentPanel.Controls.Find("PageError", false)) earlier.Dispose();
        var panel = new Panel
        {
            Name = "PageError",
            Dock = DockStyle.Fill,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(24)
        };
        var title = new Label
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = "Falha ao abrir: " + page,
            ForeColor = FensavanTheme.Danger,
            Font = new Font("Segoe UI Variable Display", 18, FontStyle.Bold)
        };
        var detail = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = FensavanTheme.Field,
            ForeColor = FensavanTheme.Text,
            Font = new Font("Cascadia Mono", 9),
            Text = ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace
        };
        // The fill-docked text box is added before the top-docked title; the last-added control
        // docks first, so the title takes its 42-pixel strip and the text box fills the rest.
        panel.Controls.Add(detail);
        panel.Controls.Add(title);
        _contentPanel.Controls.Add(panel);
    }

    private void ShowDashboard()
    {
        ShowCachedPage("Dashboard", () => new Dashboard());
    }

    private void ShowCleaner()
    {
        ShowCachedPage("Limpeza", () => new CleanerForm());
    }

    private void ShowOptimizer()
    {
        // Several menu entries reuse SmartGoalForm and differ only in the two strings passed to
        // it; each still gets its own cache key and therefore its own instance.
        ShowCachedPage("Optimizer", () => new SmartGoalForm("smart.everything", "Optimizer"));
    }

    private void ShowMagicFpsEngine()
    {
        ShowCachedPage("Magic FPS Engine", () => new UltimateFpsEngineForm());
    }

    private void ShowInputLag()
    {
        ShowCachedPage("Input Lag", () => new SmartGoalForm("smart.input-lag", "Input Lag"));
    }

    private void ShowWindowsOptimization()
    {
        ShowCachedPage("Windows Optimization", () => new ProfessionalToolsForm(
            "Windows Optimization",
            "Ajustes profissionais e seguros de Windows, energia, limpeza e reparo.",
            "Windows", "Power", "Cleaning", "Ferramentas"));
    }

    private void ShowWindowsUltraPerformance()
    {
        ShowCachedPage("Windows Ultra Performance", () => new WindowsUltraPerformanceForm());
    }

    private void ShowGpu()
    {
        ShowCachedPage("GPU", () => new ProfessionalToolsForm(
            "GPU",
            "Scheduler, drivers e caches graficos compativeis com o hardware.",
            "GPU"));
    }

    private void ShowCpu()
    {
        ShowCachedPage("CPU", () => new ProfessionalToolsForm(
            "CPU",
            "Energia, scheduler, foreground boost e estabilidade de processamento.",
            "CPU"));
    }

    private void ShowRam()
    {
        ShowCachedPage("RAM", () => new ProfessionalToolsForm(
            "RAM",
            "Memoria, page file, compressao e limpeza segura.",
            "Memory"));
    }

    private void ShowMouse()
    {
        ShowCachedPage("Mouse", () => new ProfessionalToolsForm(
            "Mouse",
            "Diagnostico e otimizacao de entrada sem automacao insegura.",
            "Mouse", "Gaming"));
    }

    private void ShowNetwork()
    {
        ShowCachedPage("Rede", () => new ProfessionalToolsForm(
            "Rede",
            "Baixa latencia, DNS, TCP, Winsock, MTU e testes.",
            "Network"));
    }

    private void ShowGamerMode()
    {
        ShowCachedPage("Gamer Mode", () => new GamingModeForm());
    }

    private void ShowFpsBoost()
    {
        ShowCachedPage("FPS Boost", () => new SmartGoalForm("smart.fps", "Boost FPS"));
    }

    private void ShowStutter()
    {
        ShowCachedPage("Stutter", () => new SmartGoalForm("smart.stutter", "Remove Stutter"));
    }

    private void ShowLowLatencyNetwork()
    {
        ShowCachedPage("Network", () => new SmartGoalForm("smart.network", "Low Latency Network"));
    }

    private void ShowHardware()
    {
        // The cache key "Hardware" differs from the title passed to the page, "Performance
        // Tweaks"; the cache is always keyed by the first argument of ShowCachedPage.
        ShowCachedPage("Hardware", () => new ProfessionalToolsForm(
            "Performance Tweaks",
            "Hardware, scheduler, power, GPU cache, memoria e limpeza gamer.",
            "Gaming", "GPU", "CPU", "Memory", "Power", "Cleaning"));
    }

    private void ShowApps()
    {
        ShowCachedPage("Apps", () => new ExternalAppsForm());
    }

    private void ShowMonitor()
    {
        ShowCachedPage("Monitor", () => new MonitorForm());
    }

    private void ShowSettings()
    {
        ShowCachedPage("Configuracoes", () => new SettingsForm());
    }

    private void ShowBiosAssistant()
    {
        ShowCachedPage("BIOS", () => new BiosAssistantForm());
    }

    /// <summary>
    /// The default handler runs first, and only a result of HTCLIENT is replaced. Child controls
    /// receive their own hit tests, so in practice this covers the 8-pixel padding strip that the
    /// root panel leaves uncovered. No resize zones are reported while maximized.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);

        if (m.Msg != WmNchitTest || (int)m.Result != HtClient || WindowState == FormWindowState.Maximized)
        {
            return;
        }

        // Example with a 1380 × 860 client: X ≤ 8 is the left band, X ≥ 1372 the right, Y ≤ 8 the
        // top, Y ≥ 852 the bottom.
        var cursor = PointToClient(Cursor.Position);
        var left = cursor.X <= ResizeGripSize;
        var right = cursor.X >= ClientSize.Width - ResizeGripSize;
        var top = cursor.Y <= ResizeGripSize;
        var bottom = cursor.Y >= ClientSize.Height - ResizeGripSize;

        // Corners are tested before single edges, so a point that is both left and top resizes
        // diagonally instead of only horizontally.
        if (left && top)
        {
            m.Result = (IntPtr)HtTopLeft;
        }
        else if (right && top)
        {
            m.Result = (IntPtr)HtTopRight;
        }
        else if (left && bottom)
        {
            m.Result = (IntPtr)HtBottomLeft;
        }
        else if (right && bottom)
        {
            m.Result = (IntPtr)HtBottomRight;
        }
        else if (left)
        {
            m.Result = (IntPtr)HtLeft;
        }
        else if (right)
        {
            m.Result = (IntPtr)HtRight;
        }
        else if (top)
        {
            m.Result = (IntPtr)HtTop;
        }
        else if (bottom)
        {
            m.Result = (IntPtr)HtBottom;
        }
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left at
    /// 180°. Width and height are reduced by one so the right and bottom arcs stay inside the last
    /// pixel row and column. For 1380 × 860 with radius 18 the diameter is 36 and the top-right arc
    /// starts at x = 1379 − 36 = 1343. When the rectangle is no larger than the diameter the arcs
    /// overlap and the shape comes out close to a circle.
    /// </summary>
    private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        var diameter = radius * 2;
        bounds.Width -= 1;
        bounds.Height -= 1;
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// A borderless caption button drawn as a coloured dot. It raises Clicked only when a left
    /// press and the matching release both happen inside its bounds; leaving the button cancels a
    /// press.
    /// </summary>
    private sealed class CaptionButton : Control
    {
        private readonly CaptionButtonKind _kind;
        private bool _hover;
        private bool _pressed;

        public CaptionButton(CaptionButtonKind kind)
        {
            _kind = kind;
            Width = 22;
            Height = 22;
            Margin = new Padding(2, 2, 4, 0);
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            BackColor = FensavanTheme.Background;
            TabStop = false;
        }

        public event EventHandler? Clicked;

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            _pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The pressed state is read before it is reset, so a press that began outside the
            // button, or a release outside it, raises nothing.
            var shouldClick = _pressed && ClientRectangle.Contains(e.Location);
            _pressed = false;
            Invalidate();
            if (shouldClick)
            {
                Clicked?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(FensavanTheme.Background);

            // The 12-pixel circle at (5, 5) is centred at (11, 11), which matches cx and cy for
            // the 22 × 22 button, so each symbol sits at the middle of the dot.
            var diameter = 12;
            var circle = new Rectangle(5, 5, diameter, diameter);
            var color = _kind switch
            {
                CaptionButtonKind.Minimize => Color.FromArgb(242, 190, 74),
                CaptionButtonKind.Maximize => Color.FromArgb(84, 202, 94),
                _ => Color.FromArgb(238, 91, 89)
            };
            // Pressed takes priority over hover: pressed darkens the base colour by 12%, hover
            // lightens it by 12%.
            color = _pressed ? ControlPaint.Dark(color, 0.12f) : _hover ? ControlPaint.Light(color, 0.12f) : color;

            // Uses RoundedRect with half the width as radius to draw the dot: the 12 × 12 box
            // shrinks to 11 × 11 and the two arc columns start at x = 5 and x = 4.
            using var path = RoundedRect(circle, circle.Width / 2);
            using var brush = new SolidBrush(color);
            e.Graphics.FillPath(brush, path);
            // The glyph is drawn only while the pointer is over the button; otherwise only the
            // plain dot shows.
            if (!_hover)
            {
                return;
            }

            using var symbol = new Pen(Color.FromArgb(115, 24, 28, 32), 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            var cx = Width / 2;
            var cy = Height / 2;
            if (_kind == CaptionButtonKind.Minimize)
            {
                e.Graphics.DrawLine(symbol, cx - 4, cy, cx + 4, cy);
            }
            else if (_kind == CaptionButtonKind.Maximize)
            {
                // The maximize glyph is a diagonal from bottom-left to top-right with a two-line
                // corner at its upper-right end, drawn with flat caps so the corner joins
                // squarely.
                using var frame = new Pen(Color.FromArgb(115, 24, 28, 32), 1.4f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
                e.Graphics.DrawLine(frame, cx - 4, cy + 4, cx + 4, cy - 4);
                e.Graphics.DrawLine(frame, cx, cy - 4, cx + 4, cy - 4);
                e.Graphics.DrawLine(frame, cx + 4, cy - 4, cx + 4, cy);
            }
            else
            {
                e.Graphics.DrawLine(symbol, cx - 4, cy - 4, cx + 4, cy + 4);
                e.Graphics.DrawLine(symbol, cx + 4, cy - 4, cx - 4, cy + 4);
            }
        }
    }

    private enum CaptionButtonKind
    {
        Minimize,
        Maximize,
        Close
    }

    /// <summary>
    /// A double-buffered panel whose background comes entirely from the theme's app-background
    /// fill.
    /// </summary>
    private sealed class GlassBackgroundPanel : Panel
    {
        public GlassBackgroundPanel()
        {
            DoubleBuffered = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The base background painting is not called, so the plain BackColor fill never runs
            // underneath the theme fill.
            FensavanTheme.FillAppBackground(e.Graphics, ClientRectangle);
        }
    }
}
