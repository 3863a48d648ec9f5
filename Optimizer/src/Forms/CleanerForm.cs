/*
 * Analyses and empties the temp folder in two user-driven steps. ANALISAR runs
 * CleanerService.ScanTempFolder on a worker thread and shows its file count and byte total. LIMPAR
 * is enabled only after a scan finds files; it asks for confirmation, rescans, then deletes the
 * files and subdirectories under Path.GetTempPath. Both handlers share the progress bar, the
 * status label and the buttons. Each handler disables its own button while running and re-enables
 * it in a finally block.
 */
using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Optimizer.Forms
{
    public class CleanerForm : UserControl
    {
        private readonly RoundedButton _btnAnalyze;
        private readonly RoundedButton _btnClean;
        private readonly FensavanProgressBar _progress;
        private readonly Label _lblStatus;
        /// <summary>
        /// One service instance is shared by both handlers, and only the FileCount and TotalBytes
        /// of its scan result are used here.
        /// </summary>
        private readonly CleanerService _cleaner = new CleanerService();

        public CleanerForm()
        {
            Dock = DockStyle.Fill;
            BackColor = FensavanTheme.Background;
            Padding = new Padding(24, 14, 30, 24);
            AutoScaleMode = AutoScaleMode.Dpi;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = FensavanTheme.Background
            };
            // Fixed rows hold the title, the summary card, the button strip and the progress bar.
            // The last percent row gives the status label all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            root.Controls.Add(new Label { Text = "Limpeza", Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontDisplay(22, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            root.Controls.Add(SummaryCard(), 0, 1);

            _btnAnalyze = ActionButton("ANALISAR");
            _btnClean = ActionButton("LIMPAR");
            // Cleaning stays disabled until an analysis reports at least one file.
            _btnClean.Enabled = false;

            var buttonFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 6, 0, 6),
                BackColor = BackColor
            };
            buttonFlow.Controls.Add(_btnAnalyze);
            buttonFlow.Controls.Add(_btnClean);
            root.Controls.Add(buttonFlow, 0, 2);

            _progress = new FensavanProgressBar { Dock = DockStyle.Fill, Caption = "Pronto", Value = 0 };
            root.Controls.Add(_progress, 0, 3);

            _lblStatus = new Label
            {
                ForeColor = FensavanTheme.MutedText,
                Text = "Pronto para analisar arquivos temporarios.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Segoe UI Semilight", 8.8f, FontStyle.Regular)
            };
            root.Controls.Add(_lblStatus, 0, 4);

            Controls.Add(root);
            // The handlers are awaited on the UI thread, so the code after each await in both
            // methods runs back on it and can set controls directly.
            _btnAnalyze.Clicked += async (_, _) => await AnalyzeAsync();
            _btnClean.Clicked += async (_, _) => await CleanAsync();
        }

        private static Control SummaryCard()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = FensavanTheme.Background, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(16, 12, 16, 12) };
            // Draws the themed frame one pixel inside the panel bounds on each paint.
            panel.Paint += (_, e) => FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1));
            panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Analise arquivos temporarios e remova lixo com confirmacao antes da limpeza.", ForeColor = FensavanTheme.MutedText, Font = new Font("Segoe UI Semilight", 8.8f, FontStyle.Regular), TextAlign = ContentAlignment.MiddleLeft, BackColor = FensavanTheme.Background });
            return panel;
        }

        private async Task AnalyzeAsync()
        {
            _btnAnalyze.Enabled = false;
            _lblStatus.Text = "Analisando...";
            _progress.Caption = "Analisando";
            // The bar is set to a fixed 35 because the scan reports no progress of its own. It
            // jumps to 100 when the result returns.
            _progress.Value = 35;

            try
            {
                // The short delay returns control to the message loop, so the new caption and
                // status can paint before the worker task starts.
                await Task.Delay(60);
                var result = await Task.Run(() => _cleaner.ScanTempFolder());
                _progress.Caption = "Analise concluida";
                _progress.Value = 100;
                _lblStatus.Text = $"Arquivos temporarios: {result.FileCount}. Espaco potencial: {BytesToString(result.TotalBytes)}";
                // An empty scan disables cleaning. A failed scan leaves the clean button as it
                // was, because the catch block does not change it.
                _btnClean.Enabled = result.FileCount > 0;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                _progress.Value = 100;
                _progress.Caption = "Erro";
                _lblStatus.Text = "Erro ao analisar: " + ex.Message;
            }
            finally { _btnAnalyze.Enabled = true; }
        }

        private async Task CleanAsync()
        {
            // Declining the prompt returns before any state changes, so the clean button stays
            // enabled.
            if (MessageBox.Show("Deseja iniciar a limpeza dos arquivos temporarios?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _btnClean.Enabled = false;
            _lblStatus.Text = "Limpando...";
            _progress.Caption = "Limpando";

            try
            {
                var result = await Task.Run(() => _cleaner.ScanTempFolder());
                // The fresh scan supplies the divisor for the percentage. Math.Max keeps it at
                // least 1 so an empty result cannot divide by zero.
                int total = Math.Max(1, result.FileCount);
                _progress.Value = 0;
                // Deletion runs on a worker thread, so progress updates inside it go through
                // Invoke. Files that cannot be deleted are skipped silently but still count toward
                // done.
                await Task.Run(() =>
                {
                    var dir = new DirectoryInfo(Path.GetTempPath());
                    int done = 0;
                    foreach (var file in dir.GetFiles())
                    {
                        try { file.Delete(); } catch { }
                        // Invoke waits for the UI thread to run the lambda, so the captured done
                        // is still the count at that step when the bar is updated.
                        done++;
                        // Updates every 5 files to limit cross-thread Invoke calls, and the result
                        // is capped at 100 because files can appear after the rescan. E.g. with a
                        // 200-file total, the 35th file gives 35 * 100 / 200 = 17.
                        if (done % 5 == 0 && !_progress.IsDisposed) _progress.Invoke(() => _progress.Value = Math.Min(100, done * 100 / total));
                    }
                    // Subdirectories are removed recursively after the files, with failures
                    // ignored and no progress update between them.
                    foreach (var folder in dir.GetDirectories())
                        try { folder.Delete(true); } catch { }
                    // Forces 100 at the end, because the every-five-files update leaves the bar
                    // short when the file count is not a multiple of five or is below total.
                    if (!_progress.IsDisposed) _progress.Invoke(() => _progress.Value = 100);
                });
                _progress.Caption = "Concluido";
                _lblStatus.Text = "Limpeza concluida.";
            }
            catch (Exception ex) { Logger.Log(ex); _progress.Value = 100; _progress.Caption = "Erro"; _lblStatus.Text = "Erro na limpeza: " + ex.Message; }
            finally { _btnClean.Enabled = true; }
        }

        /// <summary>
        /// Fixed 132x30 buttons whose 10 px right margin spaces them apart in the flow panel.
        /// </summary>
        private static RoundedButton ActionButton(string text)
        {
            return new RoundedButton
            {
                Text = text,
                Width = 132,
                Height = 30,
                CornerRadius = UIConstants.ButtonCornerRadius,
                BaseColor = FensavanTheme.Field,
                HoverColor = FensavanTheme.ButtonHover,
                PressedColor = FensavanTheme.ButtonPressed,
                ForeColor = Color.White,
                Font = FensavanTheme.FontBody(7.4f, FontStyle.Bold),
                Margin = new Padding(0, 0, 10, 0)
            };
        }

        /// <summary>
        /// Picks the unit from floor(log base 1024). For example, 1536 bytes gives a log of about
        /// 1.06, so place is 1, and 1536 / 1024 = 1.5, shown as 1.5 KB with the current culture's
        /// decimal separator. Zero returns early because its logarithm is negative infinity, which
        /// Convert.ToInt32 cannot convert.
        /// </summary>
        private static string BytesToString(long byteCount)
        {
            string[] suffix = {"B", "KB", "MB", "GB", "TB"};
            if (byteCount == 0) return "0 B";
            // The sign is removed for the logarithm and restored when the result is formatted.
            double bytes = Math.Abs((double)byteCount);
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            // Caps the unit at TB, so larger sizes print as a TB count above 1024.
            place = Math.Min(place, suffix.Length - 1);
            double num = Math.Round(bytes / Math.Pow(1024, place), 2);
            return (Math.Sign(byteCount) * num) + " " + suffix[place];
        }
    }
}
