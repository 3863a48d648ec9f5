using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Licensing;
using Xunit;

namespace Optimizer.Tests;

public class MainFormTests
{
    private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void Autosmoke_QueriesTheServicesAndExitsWithoutAWindow()
    {
        Environment.SetEnvironmentVariable("SLIVA_AUTOSMOKE", "1");
        try
        {
            typeof(MainForm).Assembly.GetType("Optimizer.Program")!.GetMethod("Main", Private)!.Invoke(null, [new string[0]]);
            Assert.Empty(Application.OpenForms.Cast<Form>());
        }
        finally { Environment.SetEnvironmentVariable("SLIVA_AUTOSMOKE", null); }
    }

    [Fact]
    public void Sidebar_HasOneEntryForEachPageOfTheSwitch()
    {
        var items = (string[])typeof(AnimatedPanel).GetField("Items", Private)!.GetValue(null)!;
        var source = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../Optimizer/src/Forms/MainForm.cs"));
        var switchBody = source.Substring(source.IndexOf("switch (e)"), source.IndexOf("default:") - source.IndexOf("switch (e)"));
        // Each group of case labels opens one page through one Show method.
        var groups = Regex.Matches(switchBody, @"((?:case ""[^""]+"":\s*)+)(Show\w+)\(\)")
            .Cast<Match>().GroupBy(m => m.Groups[2].Value, m => Regex.Matches(m.Groups[1].Value, @"""([^""]+)""").Cast<Match>().Select(c => c.Groups[1].Value))
            .ToDictionary(g => g.Key, g => g.SelectMany(x => x).ToArray());
        Assert.Equal(items.Length, items.Distinct().Count());
        Assert.All(items, item => Assert.Contains(groups.Values, labels => labels.Contains(item)));
        Assert.All(groups, g => Assert.Single(items, item => g.Value.Contains(item)));
    }

    [Fact]
    public void Gate_CancelledLoginShowsTheMessageAndTheAccountPage_WhileOpenPagesOpenAtOnce()
    {
        LicenseStorage.ClearActivation();
        using var main = new MainForm();
        var click = typeof(MainForm).GetMethod("Sidebar_MenuClicked", Private)!;
        Control Active() => TestUi.Field<Control>(main, "_activePage");

        click.Invoke(main, [null, "Configuracoes"]);
        Assert.IsType<SettingsForm>(Active());

        using var answer = TestUi.Answer(DialogResult.Cancel);
        click.Invoke(main, [null, "Monitor"]);
        Assert.IsType<AccountForm>(Active());
        Assert.Contains(answer.Seen, text => text.StartsWith("LanvoTo - Ativacao"));
        Assert.Contains(answer.Seen, text => text.Contains("Ative sua key para liberar esta funcao"));
    }

    [Fact]
    public void WindowEdges_AreLeftToTheFormForResizing()
    {
        using var main = new MainForm();
        Assert.Null(main.GetChildAtPoint(new Point(2, main.ClientSize.Height / 2)));
        Assert.Null(main.GetChildAtPoint(new Point(main.ClientSize.Width - 3, main.ClientSize.Height - 3)));
        Assert.NotNull(main.GetChildAtPoint(new Point(main.ClientSize.Width / 2, main.ClientSize.Height / 2)));
    }

    [Fact]
    public void ProfessionalToolsForm_KeepsOnlyTheToolsOfTheNamedCategories()
    {
        using var page = new ProfessionalToolsForm("Mouse", "Diagnostico de entrada.", "Mouse", "Gaming");
        var inCategories = typeof(ProfessionalToolsForm).GetMethod("InCategories", Private)!;
        var tools = new Optimizer.Services.ProfessionalToolsService().GetTools();
        var kept = tools.Where(t => (bool)inCategories.Invoke(page, [t])!).Select(t => t.Category).Distinct().ToArray();
        Assert.Contains("Gaming / Mouse & Keyboard", kept);
        Assert.All(kept, c => Assert.True(c.Contains("Mouse") || c.Contains("Gaming"), c));
        Assert.True(tools.Count(t => (bool)inCategories.Invoke(new ProfessionalToolsForm(), [t])!) == tools.Count);
        Assert.NotNull(TestUi.Find<Label>(page, "Diagnostico de entrada."));
    }

    [Fact]
    public void LoginForm_ShowsEachRefusalAndStaysOpen()
    {
        using var server = LicenseServer.LicenseServerStub.Start(5391);
        Environment.SetEnvironmentVariable("LANVOTO_LICENSE_API", "http://localhost:5391");
        try
        {
            using var login = new LoginForm();
            login.Show();
            var status = TestUi.All(login).OfType<Label>().Last();
            var fields = TestUi.All(login).OfType<TextBox>().ToArray();

            TestUi.Click(TestUi.Find<RoundedButton>(login, "CRIAR CONTA"));
            Assert.Equal("Informe usuario e senha.", status.Text);

            fields[1].Text = "ninguem";
            fields[2].Text = "senha-errada";
            TestUi.Click(TestUi.Find<RoundedButton>(login, "ENTRAR"));
            Assert.Equal("Usuario, senha ou licenca deste PC invalidos.", status.Text);

            fields[0].Text = "ST-PRO-TESTE-0000";
            TestUi.Click(TestUi.Find<RoundedButton>(login, "ATIVAR KEY"));
            Assert.True(TestUi.WaitUntil(() => status.Text == LicenseServer.LicenseServerStub.Refusal), status.Text);
            Assert.True(login.Visible);
            Assert.NotEqual(DialogResult.OK, login.DialogResult);
        }
        finally { Environment.SetEnvironmentVariable("LANVOTO_LICENSE_API", null); }
    }

    [Fact]
    public void Installer_EmbedsTheAppZipHoldingTheExecutable()
    {
        var installer = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FensavanTweaksSetup.exe"));
        using var zip = new ZipArchive(installer.GetManifestResourceStream("silvatweaks-app.zip")!);
        Assert.Contains(zip.Entries, e => e.FullName == "FensavanTweaks.exe");
    }
}
