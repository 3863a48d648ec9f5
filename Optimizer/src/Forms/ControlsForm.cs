/*
 * Builds a page of shortcut buttons that start native Windows tools, stacked as a title, a painted
 * intro panel, a five-button strip and a three-by-two grid of description cards. The constructor
 * creates the buttons and wires their click handlers, then places each piece by explicit column
 * and row. The static helpers each return a new control and share no state. Panels draw their
 * frame and heading in a Paint handler, while a docked child label holds the body text.
 */
using System.Diagnostics;
using Optimizer.Controls;
using Optimizer.Utils;

namespace Optimizer.Forms;

public class ControlsForm : UserControl
{
    public ControlsForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BackColor };
        // The first three rows are fixed at 58, 88 and 58 pixels. The last row takes 100 percent
        // of whatever height remains, so only the card grid gets the extra height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(new Label
        {
            Text = "Ferramentas", Dock = DockStyle.Fill, ForeColor = FensavanTheme.Text,
            Font = FensavanTheme.FontDisplay(21, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        // Each launch is wrapped in a try/catch that discards the exception. A missing tool or a
        // declined elevation prompt then leaves the page unchanged instead of raising an error.
        var nvidia = Button("PAINEL NVIDIA"); nvidia.Clicked += (_, _) => { try { Process.Start("nvcplui"); } catch { } };
        // The "runas" verb only works through the shell, so UseShellExecute must be true; it asks
        // Windows to start the program elevated.
        var cmd = Button("CMD ADMIN"); cmd.Clicked += (_, _) => { try { Process.Start(new ProcessStartInfo("cmd.exe") { Verb = "runas", UseShellExecute = true }); } catch { } };
        var ps = Button("POWERSHELL ADMIN"); ps.Clicked += (_, _) => { try { Process.Start(new ProcessStartInfo("powershell.exe") { Verb = "runas", UseShellExecute = true }); } catch { } };
        // "ms-settings:" is a URI, not an executable, so shell execution is needed for its
        // registered handler to open it.
        var settings = Button("CONFIGURACOES DO WINDOWS"); settings.Clicked += (_, _) => { try { Process.Start(new ProcessStartInfo("ms-settings:") { UseShellExecute = true }); } catch { } };
        var resource = Button("MONITOR DE RECURSOS"); resource.Clicked += (_, _) => { try { Process.Start("resmon"); } catch { } };

        root.Controls.Add(Hero(), 0, 1);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = FensavanTheme.Background,
            Padding = new Padding(0, 6, 0, 8)
        };
        // Five 20 percent columns give each button an equal fifth of the strip's width.
        for (var i = 0; i < 5; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        actions.Controls.Add(nvidia, 0, 0);
        actions.Controls.Add(cmd, 1, 0);
        actions.Controls.Add(ps, 2, 0);
        actions.Controls.Add(settings, 3, 0);
        actions.Controls.Add(resource, 4, 0);
        root.Controls.Add(actions, 0, 2);

        root.Controls.Add(InfoGrid(), 0, 3);
        Controls.Add(root);
    }

    private static Control Hero()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(16, 28, 16, 10),
            Margin = new Padding(0, 0, 0, 8)
        };
        // The frame is drawn one pixel inside Width and Height so its right and bottom edges stay
        // visible. The heading band sits at y 8 to 26, and the top padding of 28 keeps the docked
        // label below it. Width - 32 matches the 16 pixel side padding.
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8, false, true);
            TextRenderer.DrawText(e.Graphics, "Central rapida", FensavanTheme.FontBody(8.6F, FontStyle.Bold), new Rectangle(16, 8, panel.Width - 32, 18), FensavanTheme.Accent, TextFormatFlags.EndEllipsis);
        };
        panel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Atalhos nativos e ferramentas de diagnostico para suporte. Nada aplica tweak automatico nesta tela.",
            ForeColor = FensavanTheme.Text,
            BackColor = Color.Transparent,
            Font = FensavanTheme.FontBody(8.8F, FontStyle.Regular),
            AutoEllipsis = true
        });
        return panel;
    }

    /// <summary>
    /// Each call returns a new button that fills its table cell, less a 5 pixel margin on the left
    /// and right.
    /// </summary>
    private static RoundedButton Button(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        CornerRadius = UIConstants.ButtonCornerRadius,
        BaseColor = FensavanTheme.Field,
        HoverColor = FensavanTheme.ButtonHover,
        PressedColor = FensavanTheme.ButtonPressed,
        Font = new Font("Segoe UI Variable Text", 8.6F, FontStyle.Bold),
        Margin = new Padding(5, 0, 5, 0)
    };

    private static Control InfoGrid()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2,
            BackColor = FensavanTheme.Background
        };
        // The widths 33.33, 33.33 and 33.34 add up to exactly 100 percent. Both rows are fixed at
        // 108 pixels, so the grid uses 216 pixels and leaves any extra height empty.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
        grid.Controls.Add(Card("GPU", "Abre painel NVIDIA quando instalado."), 0, 0);
        grid.Controls.Add(Card("Terminal", "CMD e PowerShell em modo administrador."), 1, 0);
        grid.Controls.Add(Card("Windows", "Configurações do sistema em um clique."), 2, 0);
        grid.Controls.Add(Card("Monitoramento", "Resource Monitor para diagnostico rapido."), 0, 1);
        grid.Controls.Add(Card("Seguranca", "Abertura manual, sem executar ajustes automaticos."), 1, 1);
        grid.Controls.Add(Card("Atalhos", "Ferramentas nativas do Windows organizadas."), 2, 1);
        return grid;
    }

    private static Panel Card(string title, string body)
    {
        // The 10 pixel right and bottom margins make the gaps between cards. The top padding of 36
        // clears the title painted at y 10 to 30.
        var panel = new Panel
        {
            Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 10),
            Padding = new Padding(14, 36, 14, 14), BackColor = FensavanTheme.Background
        };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8, false, false);
            TextRenderer.DrawText(e.Graphics, title, FensavanTheme.FontBody(8.8F, FontStyle.Bold),
                new Rectangle(14, 10, panel.Width - 28, 20), FensavanTheme.Text, TextFormatFlags.EndEllipsis);
        };
        // The transparent background lets the painted frame show through behind the text, and
        // AutoEllipsis trims body text that does not fit.
        panel.Controls.Add(new Label
        {
            Text = body, Dock = DockStyle.Fill, ForeColor = FensavanTheme.MutedText,
            BackColor = Color.Transparent, Font = FensavanTheme.FontBody(8.3F, FontStyle.Regular),
            AutoEllipsis = true
        });
        return panel;
    }
}
