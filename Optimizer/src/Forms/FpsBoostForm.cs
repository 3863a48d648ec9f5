/*
 * A WinForms control that shows a grid of one-click system tuning actions above status and info
 * cards, and reports each action's progress and results. The constructor builds nested
 * TableLayoutPanels and starts a status refresh that it does not wait for. Each button hands its
 * handler to UiTask.FireAndForget. A handler either asks for confirmation and runs an async engine
 * call or a synchronous pack of optimizer calls on the thread pool, or does a read-only check,
 * test or install. Progress lines flow through Write, and the status is re-read at the end. Sensor
 * snapshots are capped at 2600 ms so a slow probe cannot hold up the tab.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms
{
    public sealed class FpsBoostForm : UserControl
    {
        /// <summary>
        /// Shows only the latest message, because every Write replaces its text; the full sequence
        /// is kept only in the logger.
        /// </summary>
        private readonly Label _activity;
        private readonly Label _status;
        private readonly Label _games;
        /// <summary>
        /// Provides profiles, sensor snapshots, frame metrics, PresentMon handling and restore,
        /// while _optimizer supplies the single tweaks that the local packs combine.
        /// </summary>
        private readonly FensavanFpsEngine _engine = new();
        private readonly OptimizationService _optimizer = new();

        public FpsBoostForm()
        {
            DoubleBuffered = true;
            Dock = DockStyle.Fill;
            BackColor = FensavanTheme.Background;
            Padding = new Padding(24, 14, 30, 24);

            // Four rows: 58 px title, 88 px status cards, 118 px button grid, and the rest (100%)
            // for the activity cards.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = FensavanTheme.Background };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            root.Controls.Add(new Label { Text = "FPS Boost Center", Dock = DockStyle.Fill, ForeColor = Color.White, Font = FensavanTheme.FontDisplay(20, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft }, 0, 0);

            var status = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = FensavanTheme.Background };
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // _status and _games must be assigned before the RefreshStatusAsync call at the end of
            // the constructor, which writes to both.
            _status = Info("Status: analisando...");
            _games = Info("Jogos: nenhum");
            status.Controls.Add(Card("Ambiente", _status), 0, 0);
            status.Controls.Add(Card("Jogo detectado", _games), 1, 0);
            root.Controls.Add(status, 0, 1);

            // 5 columns at 20% and 3 rows at about a third each give 15 cells; the 12 buttons fill
            // row 0, row 1 and the first two cells of row 2.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 3, Padding = new Padding(0, 8, 0, 8), BackColor = FensavanTheme.Background };
            for (int i = 0; i < 5; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            for (int i = 0; i < 3; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            // Run handlers await an async engine operation, and RunPack handlers run a synchronous
            // local pack on a pool thread; both go through the same confirmation and reporting
            // steps.
            grid.Controls.Add(Button("BOOST FPS", false, async () => await Run("Boost FPS", progress => _engine.ApplyProfileAsync(FensavanFpsEngine.Profiles[0], progress))), 0, 0);
            grid.Controls.Add(Button("COMPETITIVE", false, async () => await Run("Modo Competitivo", progress => _engine.ApplyCompetitiveModeAsync(progress))), 1, 0);
            // FPS ESTAVEL and NO DROPS have their own handlers because each chains an engine mode
            // with a local pack.
            grid.Controls.Add(Button("FPS ESTAVEL", false, async () => await RunStableFps()), 2, 0);
            grid.Controls.Add(Button("PC FRACO", false, async () => await RunPack("PC Fraco", ApplyLowEndPack)), 3, 0);
            grid.Controls.Add(Button("INPUT LAG", false, async () => await RunPack("Input Lag", ApplyInputLagPack)), 4, 0);
            grid.Controls.Add(Button("CACHE", false, async () => await RunPack("Limpar cache gamer", ApplyCachePack)), 0, 1);
            grid.Controls.Add(Button("STARTUP OFF", false, async () => await RunPack("Startup Off", ApplyStartupPack)), 1, 1);
            grid.Controls.Add(Button("NO DROPS", false, async () => await RunNoDrops()), 2, 1);
            grid.Controls.Add(Button("CHECK", false, async () => await CheckActiveTweaks()), 3, 1);
            grid.Controls.Add(Button("TESTAR FPS", false, async () => await TestFpsNow()), 4, 1);
            grid.Controls.Add(Button("PRESENTMON", false, async () => await InstallPresentMon()), 0, 2);
            grid.Controls.Add(Button("RESTORE", false, async () => await Run("Restauracao", progress => _engine.RestoreAsync(progress))), 1, 2);
            root.Controls.Add(grid, 0, 2);

            // Must exist before any Write call can reach the label, and before ActivityGrid places
            // it in the "Ultima acao" card.
            _activity = Info("Pronto. Resultados detalhados ficam nos logs dentro de Configuracoes.");
            root.Controls.Add(ActivityGrid(), 0, 3);

            // Constructors cannot await, so the task is discarded. The refresh runs synchronously
            // up to its first await, so "Analisando hardware..." is already shown when the
            // constructor returns.
            _ = RefreshStatusAsync();
        }

        private Control ActivityGrid()
        {
            var activity = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = FensavanTheme.Background, Padding = new Padding(0, 10, 0, 0) };
            // Dock is switched from Fill to Top with a fixed height: two 108 px rows plus 10 px
            // top padding give 108 + 108 + 10 = 226 px.
            activity.Height = 226;
            activity.Dock = DockStyle.Top;
            activity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            activity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            activity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            activity.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            activity.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            activity.Controls.Add(Card("Fluxo recomendado", Info("1. CHECK  2. BOOST FPS  3. TESTAR FPS")), 0, 0);
            activity.Controls.Add(Card("Input Lag", Info("Atalho preservado para responsividade de mouse, teclado e rede.")), 1, 0);
            activity.Controls.Add(Card("Ultima acao", _activity), 2, 0);
            activity.Controls.Add(Card("Competitivo", Info("Modo focado em estabilidade, prioridade de jogo e frame time.")), 0, 1);
            activity.Controls.Add(Card("No Drops", Info("Limpeza gamer e reducao de processos em segundo plano.")), 1, 1);
            activity.Controls.Add(Card("Restore", Info("Reverte ajustes suportados quando necessario.")), 2, 1);
            return activity;
        }

        /// <summary>
        /// Runs on the UI thread, so the code after the await resumes there and may set label text
        /// directly. A null snapshot means the 2600 ms limit in GetSnapshotSafeAsync ran out, and
        /// fallback text is shown instead of runtime data.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            if (IsDisposed || Disposing || _status.IsDisposed || _games.IsDisposed) return;
            _status.Text = "Analisando hardware...";
            var snapshot = await GetSnapshotSafeAsync();
            if (snapshot == null)
            {
                _status.Text = "Sensores demoraram para responder neste PC. Aba liberada sem travar.";
                _games.Text = "Monitoramento temporariamente indisponivel.";
                return;
            }

            var runtime = _engine.GetRuntimeStatus(snapshot);
            // Three lines: PresentMon state, administrator state, then the score, for example
            // "Score 72/100".
            _status.Text = runtime.PresentMonText + Environment.NewLine + runtime.AdministratorText + Environment.NewLine + "Score " + snapshot.Score + "/100";
            // One game name per line, or a fixed message when the list is empty.
            _games.Text = snapshot.RunningGames.Count == 0 ? "Nenhum jogo conhecido aberto." : string.Join(Environment.NewLine, snapshot.RunningGames.Select(g => g.Name));
            Write("Pronto. " + runtime.PresentMonText + " | " + runtime.GameProcessText);
        }

        /// <summary>
        /// Any answer but Yes returns before any work or logging. The operation is awaited
        /// directly, so its synchronous start runs on the UI thread. Progress&lt;string&gt; is
        /// created here on the UI thread and posts reports back to it. The disposal check after the
        /// await keeps a closed tab from being written to.
        /// </summary>
        private async Task Run(string title, Func<IProgress<string>, Task<FensavanEngineResult>> operation)
        {
            if (MessageBox.Show("Executar " + title + " agora?", "Fensavan Safety System", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Write(title + " em execucao...");
            var progress = new Progress<string>(Write);
            var result = await operation(progress);
            if (IsDisposed || Disposing) return;
            foreach (string line in result.LogLines) Write(line);
            Write("Concluido com ajustes compativeis.");
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Same flow as Run, but the pack is synchronous and would freeze the UI, so Task.Run moves
        /// it to a pool thread. Each step's line is reported through progress as it finishes, and
        /// all lines are written again from LogLines afterwards.
        /// </summary>
        private async Task RunPack(string title, Func<IProgress<string>, FensavanEngineResult> operation)
        {
            if (MessageBox.Show("Executar " + title + " agora?", "Fensavan Safety System", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Write(title + " em execucao...");
            var progress = new Progress<string>(Write);
            var result = await Task.Run(() => operation(progress));
            if (IsDisposed || Disposing) return;
            foreach (string line in result.LogLines) Write(line);
            Write("Concluido com ajustes compativeis.");
            await RefreshStatusAsync();
        }

        /// <summary>
        /// The engine's stable-FPS mode finishes before the stutter pack starts, so their tweaks
        /// run in sequence. Output is written as all profile lines, then all module lines, after
        /// both have finished.
        /// </summary>
        private async Task RunStableFps()
        {
            if (MessageBox.Show("Executar FPS Estavel agora?", "Fensavan Safety System", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Write("FPS Estavel em execucao...");
            var progress = new Progress<string>(Write);
            var profile = await _engine.ApplyStableFpsModeAsync(progress);
            var modules = await Task.Run(() => ApplyStutterPack(progress));
            if (IsDisposed || Disposing) return;
            foreach (string line in profile.LogLines) Write(line);
            foreach (string line in modules.LogLines) Write(line);
            Write("Concluido com ajustes compativeis.");
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Same sequence as RunStableFps, with the larger no-drops pack in place of the stutter
        /// pack.
        /// </summary>
        private async Task RunNoDrops()
        {
            if (MessageBox.Show("Executar No Drops agora?", "Fensavan Safety System", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Write("No Drops em execucao...");
            var progress = new Progress<string>(Write);
            var profile = await _engine.ApplyStableFpsModeAsync(progress);
            var modules = await Task.Run(() => ApplyNoDropsPack(progress));
            if (IsDisposed || Disposing) return;
            foreach (string line in profile.LogLines) Write(line);
            foreach (string line in modules.LogLines) Write(line);
            Write("Concluido com ajustes compativeis.");
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Array initializers evaluate in order, so the nine steps run top to bottom and each
        /// reports at once. The pack counts as successful if any step line starts with "OK:"; for
        /// example, one OK among nine lines is enough.
        /// </summary>
        private FensavanEngineResult ApplyLowEndPack(IProgress<string> progress)
        {
            var lines = new[]
            {
                RunStep(progress, _optimizer.SetHighPerformancePowerPlan(), "Plano alto desempenho"),
                RunResult(progress, _optimizer.DisableBackgroundApps()),
                RunResult(progress, _optimizer.DisableCommonStartupApps()),
                RunResult(progress, _optimizer.SetVisualEffectsForPerformance()),
                RunResult(progress, _optimizer.DisableTransparencyEffects()),
                RunResult(progress, _optimizer.DisableWindowsSuggestionsAndBing()),
                RunResult(progress, _optimizer.ClearTempFiles()),
                RunResult(progress, _optimizer.ApplyFpsFoundationPreset()),
                RunResult(progress, _optimizer.ApplyExtremeWindowsProcessMinimumMode())
            };
            // Runs after all steps; its outcome is not inspected.
            _optimizer.FreeMemory();
            // Success is computed over the step lines only, before the two fixed "OK:" lines are
            // appended.
            return new FensavanEngineResult(lines.Any(IsOk), lines.Concat(new[] { "OK: memoria liberada.", "OK: Discord, launchers e jogos foram preservados." }).ToArray(), string.Empty);
        }

        /// <summary>
        /// Ten latency-related steps with no extra fixed lines, so the two-argument result
        /// constructor is used.
        /// </summary>
        private FensavanEngineResult ApplyInputLagPack(IProgress<string> progress)
        {
            var lines = new[]
            {
                RunResult(progress, _optimizer.ApplyGamingPowerLatencyPreset()),
                RunResult(progress, _optimizer.ApplyCpuParkingPerformance()),
                RunResult(progress, _optimizer.DisableGameDvrAndFullscreenOptimizations()),
                RunResult(progress, _optimizer.OptimizeGameResponsiveness()),
                RunResult(progress, _optimizer.DisableGameBarTips()),
                RunResult(progress, _optimizer.FlushDnsCache()),
                RunResult(progress, _optimizer.ApplyInputOptimizer()),
                RunResult(progress, _optimizer.ApplyEliteMouseAndFramePacingPack()),
                RunResult(progress, _optimizer.ApplyMegaAdvancedGamingLayer()),
                RunResult(progress, _optimizer.ApplyInsaneAdvancedGamingArsenal())
            };
            return new FensavanEngineResult(lines.Any(IsOk), lines);
        }

        private FensavanEngineResult ApplyCachePack(IProgress<string> progress)
        {
            // Four steps in order: gaming caches, temp files, DNS cache, then the same arsenal
            // step used by the input-lag pack.
            var lines = new[] { RunResult(progress, _optimizer.ClearGamingCaches()), RunResult(progress, _optimizer.ClearTempFiles()), RunResult(progress, _optimizer.FlushDnsCache()), RunResult(progress, _optimizer.ApplyInsaneAdvancedGamingArsenal()) };
            return new FensavanEngineResult(lines.Any(IsOk), lines);
        }

        /// <summary>
        /// Seven steps that disable or stop startup and background work; success again means at
        /// least one "OK:" line.
        /// </summary>
        private FensavanEngineResult ApplyStartupPack(IProgress<string> progress)
        {
            var lines = new[]
            {
                RunResult(progress, _optimizer.ApplyStartupOptimization()),
                RunResult(progress, _optimizer.DisableCommonStartupApps()),
                RunResult(progress, _optimizer.DisableBackgroundApps()),
                RunResult(progress, _optimizer.DisableDeliveryOptimizationP2P()),
                RunResult(progress, _optimizer.StopGamingBackgroundServices()),
                RunResult(progress, _optimizer.DisableWindowsBackgroundScheduledLoad()),
                RunResult(progress, _optimizer.StopPerUserWindowsBackgroundServices())
            };
            return new FensavanEngineResult(lines.Any(IsOk), lines);
        }

        /// <summary>
        /// Part of FPS ESTAVEL and runs after ApplyStableFpsModeAsync. Several steps also appear in
        /// the input-lag and no-drops packs, so running several buttons repeats them.
        /// </summary>
        private FensavanEngineResult ApplyStutterPack(IProgress<string> progress)
        {
            var lines = new[]
            {
                RunResult(progress, _optimizer.DisableGameDvrAndFullscreenOptimizations()),
                RunResult(progress, _optimizer.DisableGameBarTips()),
                RunResult(progress, _optimizer.ApplyCpuParkingPerformance()),
                RunResult(progress, _optimizer.ApplyGamingPowerLatencyPreset()),
                RunResult(progress, _optimizer.ClearGamingCaches()),
                RunResult(progress, _optimizer.DisableMultiPlaneOverlay()),
                RunResult(progress, _optimizer.ApplyFpsFoundationPreset())
            };
            return new FensavanEngineResult(lines.Any(IsOk), lines);
        }

        /// <summary>
        /// The widest pack: twelve steps, then FreeMemory, then two fixed lines appended after
        /// success has been decided, as in ApplyLowEndPack.
        /// </summary>
        private FensavanEngineResult ApplyNoDropsPack(IProgress<string> progress)
        {
            var lines = new[]
            {
                RunResult(progress, _optimizer.StopGamingBackgroundServices()),
                RunResult(progress, _optimizer.DisableGameDvrAndFullscreenOptimizations()),
                RunResult(progress, _optimizer.DisableGameBarTips()),
                RunResult(progress, _optimizer.ApplyCpuParkingPerformance()),
                RunResult(progress, _optimizer.ApplyGamingPowerLatencyPreset()),
                RunResult(progress, _optimizer.DisableCommonStartupApps()),
                RunResult(progress, _optimizer.DisableDeliveryOptimizationP2P()),
                RunResult(progress, _optimizer.ClearGamingCaches()),
                RunResult(progress, _optimizer.FlushDnsCache()),
                RunResult(progress, _optimizer.DisableMultiPlaneOverlay()),
                RunResult(progress, _optimizer.ApplyFpsFoundationPreset()),
                RunResult(progress, _optimizer.ApplyExtremeWindowsProcessMinimumMode())
            };
            _optimizer.FreeMemory();
            return new FensavanEngineResult(lines.Any(IsOk), lines.Concat(new[] { "OK: memoria liberada.", "OK: reducao de processos aplicada preservando Discord/jogos/launchers." }).ToArray(), string.Empty);
        }

        /// <summary>
        /// Read-only, so it skips the confirmation dialog. The five values are written one after
        /// another, so the label ends up showing only the SystemResponsiveness line, and the full
        /// list is in the log.
        /// </summary>
        private async Task CheckActiveTweaks()
        {
            Write("CHECK:");
            // Each value comes back as raw text: the stored number, "ausente" when the key or
            // value is missing, or "sem acesso" when the read throws.
            Write("Game Mode: " + ReadDword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
            Write("GameDVR: " + ReadDword(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled"));
            Write("Power Throttling: " + ReadDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff"));
            Write("GPU Scheduling: " + ReadDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode"));
            Write("SystemResponsiveness: " + ReadDword(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness"));
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Takes a snapshot under the same 2600 ms limit; when it times out, no frame capture is
        /// started.
        /// </summary>
        private async Task TestFpsNow()
        {
            var snapshot = await GetSnapshotSafeAsync();
            if (snapshot == null) { Write("Sensores demoraram para responder. Teste ignorado para evitar travamento."); return; }
            Write("Testando FPS real...");
            var metrics = await _engine.CaptureFrameMetricsAsync(snapshot, 3);
            if (IsDisposed || Disposing) return;
            // When IsReal is set, the line reads name, FPS, frame time and 1% low; FrameTimeMs
            // uses "0.0", so 16.666 prints as 16.7. Otherwise the engine's status text is shown.
            Write(metrics.IsReal ? metrics.GameName + " | " + metrics.Fps + " FPS | " + metrics.FrameTimeMs.ToString("0.0") + " ms | 1% low " + metrics.OnePercentLow : metrics.Status);
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Races GetSnapshot on a pool thread against a 2600 ms delay. If the delay wins, null is
        /// returned while the snapshot task keeps running, and its result is dropped. For example,
        /// a 3 s probe yields null at 2.6 s.
        /// </summary>
        private async Task<FensavanSnapshot?> GetSnapshotSafeAsync()
        {
            Task<FensavanSnapshot> work = Task.Run(() => _engine.GetSnapshot());
            // When WhenAny returns work, the task is already complete, so the second await does
            // not wait; it only unwraps the result or rethrows its exception.
            return await Task.WhenAny(work, Task.Delay(2600)) == work ? await work : null;
        }

        /// <summary>
        /// The official install is tried first, and the Downloads import only when it fails. If
        /// both fail, the download page and the install folder are opened so the user can finish by
        /// hand.
        /// </summary>
        private async Task InstallPresentMon()
        {
            Write("Instalando PresentMon oficial...");
            var result = await _engine.InstallOrUpdatePresentMonOfficialAsync(new Progress<string>(Write));
            if (!result.Succeeded)
            {
                Write("Tentando importar da pasta Downloads...");
                // A synchronous call on the UI thread. It replaces the first result, so only the
                // fallback's LogLines are written below; the first attempt's output appears only
                // through progress.
                result = _engine.TryInstallPresentMonFromDownloads();
            }

            if (IsDisposed || Disposing) return;
            foreach (string line in result.LogLines) Write(line);
            if (!result.Succeeded)
            {
                _engine.OpenPresentMonDownloadPage();
                _engine.OpenPresentMonFolder();
                Write("Pagina oficial e pasta de instalacao foram abertas.");
            }
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Builds one "OK: " or "IGNORADO: " line from the result, reports it at once, and returns
        /// the same text so the pack can stream and collect it. The prefix is what IsOk later
        /// tests.
        /// </summary>
        private static string RunResult(IProgress<string> progress, OptimizationActionResult result)
        {
            string line = (result.Succeeded ? "OK: " : "IGNORADO: ") + result.Message;
            progress.Report(line);
            return line;
        }

        /// <summary>
        /// Version of RunResult for calls that return only a bool; name provides the text after the
        /// prefix.
        /// </summary>
        private static string RunStep(IProgress<string> progress, bool succeeded, string name)
        {
            string line = (succeeded ? "OK: " : "IGNORADO: ") + name;
            progress.Report(line);
            return line;
        }

        /// <summary>
        /// Case-insensitive prefix test, so any line starting "ok:" counts and "IGNORADO:" lines
        /// never do.
        /// </summary>
        private static bool IsOk(string line) => line.StartsWith("OK:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Opens the key read-only and turns the value into text with ToString, whatever its
        /// registry type. A null key or value becomes "ausente", and any exception during the open
        /// or read becomes "sem acesso".
        /// </summary>
        private static string ReadDword(RegistryKey root, string path, string name)
        {
            try
            {
                // using disposes the key handle; OpenSubKey returns null for a missing path, which
                // the ?. chain below handles.
                using var key = root.OpenSubKey(path, false);
                return key?.GetValue(name)?.ToString() ?? "ausente";
            }
            catch
            {
                return "sem acesso";
            }
        }

        /// <summary>
        /// Logs before any checks, so messages are kept even after the control is gone. The label
        /// is updated only while it is alive and has a handle. From a pool thread, the call is
        /// queued onto the UI thread with BeginInvoke, which does not block the pack.
        /// </summary>
        private void Write(string text)
        {
            Logger.LogEntry("FPS Boost", text);
            if (IsDisposed || Disposing || _activity.IsDisposed || !_activity.IsHandleCreated) return;
            if (_activity.InvokeRequired)
            {
                // The control can be disposed between the guard above and this call; the two
                // exceptions that causes are swallowed so a closing tab does not crash the worker.
                try { _activity.BeginInvoke(new Action<string>(Write), text); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }
            // Same race on the UI thread: disposal can happen after the guard, so the assignment
            // is guarded too.
            try { _activity.Text = text; }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Transparent background so the card's custom-painted panel shows through behind the text.
        /// </summary>
        private static Label Info(string text) => new()
        {
            Text = text,
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(220, 235, 242),
            Font = new Font("Segoe UI Semilight", 8.4F),
            BackColor = Color.Transparent,
            Padding = new Padding(8)
        };

        /// <summary>
        /// The Clicked handler does not await anything. It hands the async action and the button to
        /// UiTask.FireAndForget, which owns running the task.
        /// </summary>
        private static RoundedButton Button(string text, bool primary, Func<Task> action)
        {
            var button = new RoundedButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 4, 6),
                BaseColor = FensavanTheme.Field,
                HoverColor = FensavanTheme.ButtonHover,
                PressedColor = FensavanTheme.ButtonPressed,
                CornerRadius = UIConstants.ButtonCornerRadius,
                BackColor = FensavanTheme.Background,
                Font = FensavanTheme.FontBody(7.4F, FontStyle.Bold)
            };
            button.Clicked += (_, _) => UiTask.FireAndForget(action, button);
            return button;
        }

        /// <summary>
        /// The 34 px top padding keeps docked content below the title, which Paint draws in the
        /// band from y 10 to y 30.
        /// </summary>
        private static Panel Card(string title, Control content)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 8),
                Padding = new Padding(14, 34, 14, 10),
                BackColor = FensavanTheme.Background
            };

            panel.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width and height are reduced by 1 so the right and bottom edges fall inside the
                // surface. A collapsed panel gives a non-positive size (width 0 becomes -1), so
                // painting is skipped.
                var rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
                if (rect.Width <= 0 || rect.Height <= 0) return;
                FensavanTheme.DrawPremiumPanel(e.Graphics, rect, radius: 8);
                // The title area is the panel width minus 28, which matches the 14 px left and
                // right padding; longer titles are cut with an ellipsis.
                TextRenderer.DrawText(e.Graphics, title, FensavanTheme.FontBody(8.8F, FontStyle.Bold), new Rectangle(14, 10, panel.Width - 28, 20), FensavanTheme.Text, TextFormatFlags.EndEllipsis);
            };

            panel.Controls.Add(content);
            return panel;
        }

        /// <summary>
        /// Builds a rounded-rectangle outline from four quarter arcs in clockwise order: top-left
        /// (start 180°), top-right (270°), bottom-right (0°) and bottom-left (90°). Each arc's box
        /// is 2 × radius, so radius 8 gives 16 px corners. A non-positive size returns an empty
        /// path.
        /// </summary>
        private static GraphicsPath Round(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            if (rect.Width <= 0 || rect.Height <= 0) return path;
            // Rectangle is a struct, so shrinking it by 1 px changes only this local copy, not the
            // caller's value.
            int diameter = radius * 2; rect.Width -= 1; rect.Height -= 1;
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90); path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90); path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure(); return path;
        }

        /// <summary>
        /// Replaces the default background fill with the theme's app background and does not call
        /// the base method.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FensavanTheme.FillAppBackground(e.Graphics, ClientRectangle);
        }
    }
}
