using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Optimizer.Utils;
using Xunit;

namespace Optimizer.Tests;

public class SettingsFormTests
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");

    [Fact]
    public void Save_WritesSettingsThemeAndServer_AndANewPageShowsThem()
    {
        var files = new[] { "app_settings.json", "theme.json", @"license/validation-url.txt" }.Select(f => Path.Combine(Dir, f)).ToArray();
        var originals = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
        var before = new AppSettingsService().Load();
        var particles = ThemeManager.Settings.Particles;
        var page = new SettingsForm();
        using var host = TestUi.Host(page);
        try
        {
            TestUi.Find<CheckBox>(page, "Confirmar otimizacoes arriscadas").Checked = !before.ConfirmRiskyOptimizations;
            TestUi.Find<CheckBox>(page, "Iniciar monitor ao abrir").Checked = !before.StartMonitorOnOpen;
            TestUi.Find<CheckBox>(page, "Particulas animadas no menu").Checked = !particles;
            TestUi.Field<NumericUpDown>(page, "_animSpeed").Value = 77;
            TestUi.Field<TextBox>(page, "_endpoint").Text = "https://licencas.teste.example/";
            TestUi.Click(TestUi.Find<RoundedButton>(page, "SALVAR"));

            Assert.Equal((!particles, 77), (ThemeManager.Settings.Particles, ThemeManager.Settings.AnimSpeed));
            Assert.Equal("https://licencas.teste.example", LicenseAccessService.GetValidationEndpoint());
            using var again = new SettingsForm();
            Assert.Equal(!before.ConfirmRiskyOptimizations, TestUi.Find<CheckBox>(again, "Confirmar otimizacoes arriscadas").Checked);
            Assert.Equal(!before.StartMonitorOnOpen, TestUi.Find<CheckBox>(again, "Iniciar monitor ao abrir").Checked);
            Assert.Equal(77, TestUi.Field<NumericUpDown>(again, "_animSpeed").Value);
        }
        finally
        {
            for (var i = 0; i < files.Length; i++)
                if (originals[i] is { } bytes) File.WriteAllBytes(files[i], bytes); else File.Delete(files[i]);
            ThemeManager.Load();
        }
    }

    [Fact]
    public void RemoveActivation_DeletesIt_OnlyAfterYes()
    {
        var file = Path.Combine(Dir, "license", "activation.bin");
        var original = File.Exists(file) ? File.ReadAllBytes(file) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, [1, 2, 3]);
        var page = new SettingsForm();
        using var host = TestUi.Host(page);
        var button = TestUi.Find<RoundedButton>(page, "REMOVER ATIVACAO");
        try
        {
            using (TestUi.Answer(DialogResult.No)) TestUi.Click(button);
            Assert.True(File.Exists(file));
            using (TestUi.Answer(DialogResult.Yes)) TestUi.Click(button);
            Assert.False(File.Exists(file));
        }
        finally { if (original is not null) File.WriteAllBytes(file, original); else File.Delete(file); }
    }

    [Fact]
    public void Page_ShowsTheLogs()
    {
        var marker = "settingslogs" + Guid.NewGuid().ToString("N");
        Logger.Log(marker);
        var page = new SettingsForm();
        using var host = TestUi.Host(page);
        var list = TestUi.Field<ListView>(TestUi.All(page).OfType<LogsForm>().Single(), "_lv");
        Assert.True(TestUi.WaitUntil(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text.Contains(marker)))));
    }
}
