using Optimizer.Controls;
using Optimizer.Services;
using Optimizer.Utils;

namespace Optimizer.Forms;

/// <summary>
/// The licence dialog MainForm shows before a locked page: online activation with a key, or the
/// local account. It closes with OK only after one of them succeeded.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly LicenseAccessService _licenseAccess = new();
    private readonly UserAccountService _accounts = new();
    private readonly TextBox _key = Field();
    private readonly TextBox _user = Field();
    private readonly TextBox _password = Field();
    private readonly Label _status;

    public LoginForm()
    {
        Text = "LanvoTo - Ativacao";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(460, 430);
        BackColor = FensavanTheme.Background;
        Padding = new Padding(24, 14, 24, 18);
        _password.UseSystemPasswordChar = true;
        _key.PlaceholderText = "Cole sua key aqui";

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = BackColor };
        layout.Controls.Add(new Label { Text = "Ativar LanvoTo", Dock = DockStyle.Fill, Height = 44, ForeColor = FensavanTheme.Text, Font = FensavanTheme.FontDisplay(17, FontStyle.Bold) });
        layout.Controls.Add(Caption("Key online"));
        layout.Controls.Add(_key);
        var activate = Button("ATIVAR KEY");
        layout.Controls.Add(activate);
        layout.Controls.Add(Caption("Conta local (usuario e senha; a key acima cria a conta)"));
        layout.Controls.Add(_user);
        layout.Controls.Add(_password);
        var accountButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 42, BackColor = BackColor, Margin = new Padding(0) };
        var login = Button("ENTRAR");
        var register = Button("CRIAR CONTA");
        accountButtons.Controls.Add(login);
        accountButtons.Controls.Add(register);
        layout.Controls.Add(accountButtons);
        _status = new Label { Dock = DockStyle.Fill, Height = 48, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(8.8f), Text = "Ative sua key para liberar as funcoes." };
        layout.Controls.Add(_status);
        Controls.Add(layout);

        _user.PlaceholderText = "Usuario";
        _password.PlaceholderText = "Senha";
        activate.Clicked += (_, _) => UiTask.FireAndForget(() => ActivateAsync(activate), activate);
        login.Clicked += (_, _) => Finish(_accounts.Login(_user.Text.Trim(), _password.Text), "Usuario, senha ou licenca deste PC invalidos.", "Login realizado.");
        register.Clicked += (_, _) =>
        {
            var result = _accounts.Register(_user.Text.Trim(), _password.Text, _key.Text.Trim());
            Finish(result.Succeeded, result.Message, result.Message);
        };
    }

    private async Task ActivateAsync(RoundedButton activate)
    {
        activate.Enabled = false;
        _status.ForeColor = FensavanTheme.MutedText;
        _status.Text = "Validando key...";
        try
        {
            var result = await _licenseAccess.ActivateAsync(_key.Text);
            if (IsDisposed || Disposing) return;
            Finish(result.Succeeded, result.Message, result.Message);
        }
        finally
        {
            if (!activate.IsDisposed) activate.Enabled = true;
        }
    }

    private void Finish(bool succeeded, string failure, string success)
    {
        _status.ForeColor = succeeded ? Color.FromArgb(122, 220, 160) : Color.FromArgb(255, 150, 150);
        _status.Text = succeeded ? success : failure;
        if (!succeeded) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private static TextBox Field()
    {
        var box = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 6) };
        FensavanTheme.StyleTextBox(box);
        return box;
    }

    private static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Fill, Height = 24, ForeColor = FensavanTheme.MutedText, Font = FensavanTheme.FontBody(8.5f, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft };

    private static RoundedButton Button(string text)
    {
        var button = FensavanTheme.ActionButton(text);
        button.Font = FensavanTheme.FontBody(7.8f, FontStyle.Bold);
        button.Margin = new Padding(0, 0, 10, 6);
        return button;
    }
}
