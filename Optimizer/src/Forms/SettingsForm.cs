using System.Drawing;
using System.Windows.Forms;
using Optimizer.Controls;
using Optimizer.Licensing;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// Opens without an activation. Holds the app and theme settings, the licence validation server,
/// the removal of this PC's activation and the logs.
/// </summary>
public sealed class SettingsForm : UserControl
{
    private readonly AppSettingsService _service = new();
    private readonly AppSettings _settings;
    private readonly CheckBox _confirmRisky;
    private readonly CheckBox _startMonitor;
    private readonly CheckBox _particles;
    private readonly NumericUpDown _animSpeed;
    private readonly TextBox _endpoint;
    private readonly Label _status;

    public SettingsForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 30, 24);
        _settings = _service.Load();

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = BackColor };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 236));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);
        root.Controls.Add(FensavanTheme.PageHeader("Configuracoes", "Preferencias do app e do tema, servidor da licenca, ativacao deste PC e logs."), 0, 0);

        var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = true, BackColor = FensavanTheme.Background };
        _confirmRisky = Check("Confirmar otimizacoes arriscadas", _settings.ConfirmRiskyOptimizations);
        _startMonitor = Check("Iniciar monitor ao abrir", _settings.StartMonitorOnOpen);
        _particles = Check("Particulas animadas no menu", ThemeManager.Settings.Particles);
        _animSpeed = new NumericUpDown { Minimum = 15, Maximum = 200, Width = 80, BackColor = FensavanTheme.Field, ForeColor = FensavanTheme.Text, BorderStyle = BorderStyle.None };
        // AnimatedPanel never ticks faster than 15 ms, so values below that are shown as 15.
        _animSpeed.Value = Math.Max(_animSpeed.Minimum, Math.Min(_animSpeed.Maximum, ThemeManager.Settings.AnimSpeed));
        _endpoint = new TextBox { Width = 420, Text = LicenseAccessService.GetValidationEndpoint() };
        FensavanTheme.StyleTextBox(_endpoint);
        var save = Button("SALVAR", FensavanTheme.ButtonActive);
        var clearActivation = Button("REMOVER ATIVACAO", FensavanTheme.Danger);
        _status = new Label { AutoSize = true, ForeColor = FensavanTheme.MutedText, Text = "Altere e clique em SALVAR.", Margin = new Padding(0, 6, 0, 0) };

        fields.Controls.Add(_confirmRisky);
        fields.Controls.Add(_startMonitor);
        fields.Controls.Add(Caption($"Tema: {_settings.Theme}    Idioma: {_settings.Language}"));
        fields.Controls.Add(_particles);
        fields.Controls.Add(Row(Caption("Intervalo da animacao (ms)"), _animSpeed));
        fields.Controls.Add(Row(Caption("Servidor de validacao da licenca"), _endpoint));
        fields.Controls.Add(Row(save, clearActivation));
        fields.Controls.Add(_status);
        root.Controls.Add(Card(fields), 0, 1);
        root.Controls.Add(new LogsForm(), 0, 2);

        save.Clicked += (_, _) => Save();
        clearActivation.Clicked += (_, _) => ClearActivation();
    }

    private void Save()
    {
        var endpoint = _endpoint.Text.Trim().TrimEnd('/');
        _settings.ConfirmRiskyOptimizations = _confirmRisky.Checked;
        _settings.StartMonitorOnOpen = _startMonitor.Checked;
        _service.Save(_settings);
        // Update saves theme.json and raises ThemeChanged, which the sidebar follows.
        ThemeManager.Update(theme => { theme.Particles = _particles.Checked; theme.AnimSpeed = (int)_animSpeed.Value; });
        try
        {
            // Only a changed server is written, so the build's default stays unpinned.
            if (endpoint != LicenseAccessService.GetValidationEndpoint()) LicenseAccessService.SaveValidationEndpoint(endpoint);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            SetStatus("Configuracoes salvas, mas o servidor nao: " + ex.Message, false);
            return;
        }
        SetStatus("Configuracoes salvas.", true);
    }

    private void ClearActivation()
    {
        if (MessageBox.Show("Remover a ativacao deste PC? Sera preciso ativar a key de novo.", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        LicenseStorage.ClearActivation();
        SetStatus("Ativacao removida deste PC.", true);
    }

    private void SetStatus(string text, bool ok) { _status.ForeColor = ok ? Color.FromArgb(122, 220, 160) : Color.FromArgb(255, 150, 150); _status.Text = text; }

    private static CheckBox Check(string text, bool value) => new() { Text = text, Checked = value, AutoSize = true, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontBody(9f), Margin = new Padding(0, 2, 0, 4) };

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(9f), Margin = new Padding(0, 6, 10, 4) };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = FensavanTheme.Background, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Panel Card(Control content)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12), BackColor = FensavanTheme.Background, Margin = new Padding(0, 0, 0, 8) };
        panel.Paint += (_, e) => FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1));
        panel.Controls.Add(content);
        return panel;
    }

    private static RoundedButton Button(string text, Color color)
    {
        var button = FensavanTheme.ActionButton(text);
        button.Width = 160;
        button.BaseColor = color;
        button.HoverColor = ControlPaint.Light(color, 0.12f);
        button.PressedColor = ControlPaint.Dark(color, 0.12f);
        button.Margin = new Padding(0, 4, 10, 0);
        return button;
    }
}
