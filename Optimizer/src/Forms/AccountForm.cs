/*
 * Builds an account page that shows the device's saved activation and the local profile, and lets
 * the user enter a license key to activate it. BuildContent reads both sources and lays out a
 * title, a summary, a key-entry panel and a card grid. It then starts a background online re-check
 * of the loaded key. That re-check and manual activation both go through one license access
 * service. When either succeeds the page is rebuilt from scratch through BuildContent, so every
 * shown value is read again from storage.
 */
using Optimizer.Licensing;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

public class AccountForm : UserControl
{
    /// <summary>
    /// True while a manual activation is waiting on the service; ActivateAsync returns at once for
    /// clicks or Enter presses that arrive in the meantime.
    /// </summary>
    private bool _activating;
    /// <summary>
    /// One instance shared by the background re-check and by manual activation.
    /// </summary>
    private readonly LicenseAccessService _licenseAccess = new();
    /// <summary>
    /// Key shown when the page was last built: the saved activation's key, else the profile's key,
    /// else empty.
    /// </summary>
    private string _loadedKey = string.Empty;
    /// <summary>
    /// Last key sent for a background re-check. A successful re-check rebuilds the page, and the
    /// rebuild starts another re-check, so this stops the same key from looping.
    /// </summary>
    private string _refreshedKey = string.Empty;

    public AccountForm()
    {
        Dock = DockStyle.Fill;
        BackColor = FensavanTheme.Background;
        BuildContent();
    }

    /// <summary>
    /// Called from the constructor, after a successful manual activation, and through BeginInvoke
    /// after a successful re-check. Controls are cleared first so the new layout replaces the old
    /// one instead of stacking on it.
    /// </summary>
    private void BuildContent()
    {
        SuspendLayout();
        Controls.Clear();
        var profile = new UserAccountService().Load();
        // The activation is looked up by this machine's device ID.
        var license = LicenseStorage.LoadActivation(DeviceIdProvider.GetDeviceId());
        // The stored activation wins over the profile here and for each field below. For example,
        // with no activation and a profile key of "ABC", the key is "ABC".
        _loadedKey = license?.Key ?? profile?.LicenseKey ?? string.Empty;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(24, 14, 30, 24),
            BackColor = BackColor
        };
        // Title, summary and activation panel have fixed heights, and the card grid takes whatever
        // height is left.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        root.Controls.Add(CreateTitle("Conta - " + LicenseStatusText(license)), 0, 0);
        // Each value falls back from activation to profile to a default. With neither present,
        // this shows user "Cliente LanvoTo", plan "Free" and key "N/A".
        root.Controls.Add(AccountSummary(profile?.UserName ?? "Cliente LanvoTo", license?.Plan.ToString() ?? profile?.Plan ?? "Free",
            license?.Key ?? profile?.LicenseKey ?? "N/A", ValidityText(license)), 0, 1);
        root.Controls.Add(ActivationPanel(license?.Key ?? profile?.LicenseKey ?? string.Empty), 0, 2);
        root.Controls.Add(AccountGrid(license,
            license?.Plan.ToString() ?? profile?.Plan ?? "Free",
            license?.Key ?? profile?.LicenseKey ?? "N/A",
            ValidityText(license)), 0, 3);

        Controls.Add(root);
        ResumeLayout(true);
        // The task is discarded on purpose. The method logs its own exceptions, so the network
        // call never holds up building the page.
        _ = RefreshOnlineStatusAsync(_loadedKey);
    }

    private static Label CreateTitle(string text) => new()
    {
        Text = text,
        ForeColor = Color.White,
        Font = FensavanTheme.FontDisplay(21f, FontStyle.Bold),
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static Control AccountSummary(string user, string plan, string key, string validity)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(18, 36, 18, 12),
            Margin = new Padding(0, 4, 0, 12)
        };
        // The border and heading are painted rather than added as controls; the top padding of 36
        // leaves room for the heading drawn from y 10 to 30.
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8, false, true);
            TextRenderer.DrawText(e.Graphics, "Perfil local", FensavanTheme.FontBody(8.8f, FontStyle.Bold),
                new Rectangle(18, 10, panel.Width - 36, 20), FensavanTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        };

        panel.Controls.Add(new Label
        {
            Text = $"Usuario: {user}\r\nPlano: {plan}\r\nKey: {key}\r\nValidade: {validity}",
            Dock = DockStyle.Fill,
            ForeColor = FensavanTheme.MutedText,
            Font = FensavanTheme.FontBody(8.7f, FontStyle.Regular),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true,
            Padding = new Padding(0)
        });
        return panel;
    }

    private async Task RefreshOnlineStatusAsync(string key)
    {
        // Only non-blank keys that are not the "N/A" placeholder and that start with "ST-PRO-"
        // (case ignored) are re-checked online. Any other key keeps its local state.
        if (string.IsNullOrWhiteSpace(key) || key.Equals("N/A", StringComparison.OrdinalIgnoreCase))
            return;

        if (!key.StartsWith("ST-PRO-", StringComparison.OrdinalIgnoreCase))
            return;

        if (string.Equals(_refreshedKey, key, StringComparison.OrdinalIgnoreCase))
            return;

        // The key is recorded before the await, so a rebuild that runs during the call also treats
        // it as handled. A failed check is not retried for the same key while this control lives.
        _refreshedKey = key;
        try
        {
            var result = await _licenseAccess.ActivateAsync(key, CancellationToken.None);
            // The page may close while the request is in flight, and touching a disposed control
            // would throw.
            if (IsDisposed || Disposing)
                return;

            // A failed result leaves the page as it is and shows no message. BeginInvoke queues
            // the rebuild instead of running it inside this method.
            if (result.Succeeded && result.License is not null)
                BeginInvoke(new Action(BuildContent));
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }

    /// <summary>
    /// Both the button click and Enter in the text box call ActivateAsync with the same three
    /// controls.
    /// </summary>
    private Control ActivationPanel(string currentKey)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(18, 34, 18, 14),
            Margin = new Padding(0, 0, 0, 12)
        };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8, false, true);
            TextRenderer.DrawText(e.Graphics, "Entrar com key", FensavanTheme.FontBody(8.8f, FontStyle.Bold),
                new Rectangle(18, 10, panel.Width - 36, 20), FensavanTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The button column is fixed at 168 px and the text box takes the rest; the status label
        // spans both columns in the second row.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var keyBox = new TextBox
        {
            Text = string.Equals(currentKey, "N/A", StringComparison.OrdinalIgnoreCase) ? string.Empty : currentKey,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 12, 4),
            PlaceholderText = "Cole sua key aqui",
            BackColor = FensavanTheme.Field,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = FensavanTheme.FontBody(10f, FontStyle.Regular)
        };
        var activate = new Controls.RoundedButton
        {
            Text = "Entrar com key",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 2),
            BaseColor = FensavanTheme.Accent,
            HoverColor = FensavanTheme.AccentHover,
            PressedColor = FensavanTheme.ButtonPressed,
            CornerRadius = UIConstants.ButtonCornerRadius,
            ForeColor = System.Drawing.Color.FromArgb(4, 12, 20),
            BackColor = FensavanTheme.Background
        };
        var status = new Label
        {
            Text = "Cole uma key ST-PRO online para ativar ou renovar o acesso.",
            Dock = DockStyle.Fill,
            ForeColor = FensavanTheme.MutedText,
            Font = FensavanTheme.FontBody(8.2f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            BackColor = Color.Transparent
        };

        activate.Clicked += async (_, _) => await ActivateAsync(keyBox, activate, status);
        keyBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Marks the Enter key as handled so it is not passed on to the text box as a
            // character.
            e.SuppressKeyPress = true;
            await ActivateAsync(keyBox, activate, status);
        };

        layout.Controls.Add(keyBox, 0, 0);
        layout.Controls.Add(activate, 1, 0);
        layout.Controls.Add(status, 0, 1);
        layout.SetColumnSpan(status, 2);

        panel.Controls.Add(layout);
        return panel;
    }

    private async Task ActivateAsync(TextBox keyBox, Controls.RoundedButton activate, Label status)
    {
        // The disabled button already blocks repeat clicks, but Enter in the box can still arrive,
        // so this flag is the real guard.
        if (_activating)
            return;

        _activating = true;
        activate.Enabled = false;
        status.ForeColor = FensavanTheme.MutedText;
        status.Text = "Validando key...";

        try
        {
            // Null text is treated as empty and the key is trimmed; the service decides what an
            // empty key gives back.
            var result = await _licenseAccess.ActivateAsync((keyBox.Text ?? string.Empty).Trim(), CancellationToken.None);
            // The status turns green on success and red on failure, and shows the service's
            // message in both cases.
            status.ForeColor = result.Succeeded ? System.Drawing.Color.FromArgb(122, 220, 160) : System.Drawing.Color.FromArgb(255, 150, 150);
            status.Text = result.Message;
            if (result.Succeeded)
            {
                MessageBox.Show("Key ativada com sucesso.", "LanvoTo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // BuildContent puts new controls in place of these, including this status label
                // and button, and they read the activation that was just saved.
                BuildContent();
            }
        }
        finally
        {
            _activating = false;
            // The check avoids touching the button if it was disposed during the call, for example
            // when the page closed.
            if (!activate.IsDisposed)
                activate.Enabled = true;
        }
    }

    /// <summary>
    /// A 3×2 grid of cards. The three column percentages add up to 100, and the rows split the
    /// height evenly.
    /// </summary>
    private static Control AccountGrid(LicenseModel? license, string plan, string key, string validity)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = FensavanTheme.Background,
            Padding = new Padding(0, 10, 0, 0)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        grid.Controls.Add(Card("Plano", plan), 0, 0);
        grid.Controls.Add(Card("Licenca", LicenseStatusText(license)), 1, 0);
        grid.Controls.Add(Card("Acesso", "Online em qualquer PC"), 2, 0);
        grid.Controls.Add(Card("Conta", "Dados salvos localmente"), 0, 1);
        grid.Controls.Add(Card("Servidor", "keys.license-server.example"), 1, 1);
        grid.Controls.Add(Card("Validade", validity), 2, 1);
        return grid;
    }

    /// <summary>
    /// A missing license reads "Nao ativado". A license that LicenseValidator rejects reads
    /// "Expirada ou inativa" and is never shown as active.
    /// </summary>
    private static string LicenseStatusText(LicenseModel? license)
    {
        if (license is null)
            return "Nao ativado";
        if (!LicenseValidator.IsLicenseValid(license))
            return "Expirada ou inativa";
        return "Ativado";
    }

    /// <summary>
    /// A null ExpiresAt means no expiry ("Vitalicio"). Under a day left is shown in hours,
    /// otherwise in days, both rounded up. For example, 30 hours left gives TotalDays 1.25 → "2
    /// dias", and 90 minutes left gives 1.5 hours → "2 horas".
    /// </summary>
    private static string ValidityText(LicenseModel? license)
    {
        if (license is null)
            return "Nao ativado";
        if (license.ExpiresAt is null)
            return "Vitalicio";

        // ExpiresAt is compared with UtcNow, so it is taken as UTC and converted to local time
        // only for display.
        var remaining = license.ExpiresAt.Value - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
            return "Expirada";
        if (remaining.TotalDays < 1)
            return license.ExpiresAt.Value.ToLocalTime().ToString("g") + $" ({(int)Math.Ceiling(remaining.TotalHours)} horas)";
        return license.ExpiresAt.Value.ToLocalTime().ToString("g") + $" ({(int)Math.Ceiling(remaining.TotalDays)} dias)";
    }

    /// <summary>
    /// The title is painted above the body label; the top padding of 36 keeps the label below it.
    /// </summary>
    private static Panel Card(string title, string body)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 10),
            Padding = new Padding(14, 36, 14, 14),
            BackColor = FensavanTheme.Background
        };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            FensavanTheme.DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8, false, false);
            TextRenderer.DrawText(e.Graphics, title, FensavanTheme.FontBody(8.8f, FontStyle.Bold), new Rectangle(14, 10, panel.Width - 28, 20),
                FensavanTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        };

        panel.Controls.Add(new Label
        {
            Text = body,
            Dock = DockStyle.Fill,
            ForeColor = FensavanTheme.MutedText,
            BackColor = Color.Transparent,
            Font = FensavanTheme.FontBody(8.4f, FontStyle.Regular),
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true
        });
        return panel;
    }
}
