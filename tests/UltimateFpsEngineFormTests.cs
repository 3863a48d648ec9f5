using Optimizer.Controls;
using Optimizer.Forms;
using Xunit;

namespace Optimizer.Tests;

public class UltimateFpsEngineFormTests
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");

    private static string[] EngineFiles() => new[] { "reports", "backups" }.Select(d => Path.Combine(Root, d, "ultimate_fps"))
        .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d)).ToArray();

    [Fact]
    public void Activating_a_mode_shows_progress_and_logs_its_report()
    {
        var existing = EngineFiles();
        using var answer = TestUi.Answer(DialogResult.Yes);
        var page = new UltimateFpsEngineForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        try
        {
            TestUi.Click(TestUi.Find<RoundedButton>(page, "ATIVAR"));
            Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Status: ") && TestUi.Field<Label>(page, "_status").Text == "Perfil gamer criado."), log.Text);
            Assert.Contains("MAGIC FPS ENGINE - SAFE BOOST", log.Text);
            Assert.Contains("Antes: ", log.Text);
            Assert.Contains("Otimizacoes aplicadas: ", log.Text);
        }
        finally { foreach (var file in EngineFiles().Except(existing)) File.Delete(file); }
    }

    [Fact]
    public void Module_actions_log_their_results_and_apply_restore_follow_the_module()
    {
        using var answer = TestUi.Answer(DialogResult.Yes);
        var page = new UltimateFpsEngineForm();
        using var host = TestUi.Host(page);
        var modules = TestUi.Field<ListView>(page, "_modules");
        var log = TestUi.Field<TextBox>(page, "_log");
        var apply = TestUi.Find<RoundedButton>(page, "APLICAR");
        var restore = TestUi.Find<RoundedButton>(page, "RESTAURAR");
        void Select(string name) => modules.Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;

        Select("Hardware Analyzer");
        Assert.False(apply.Enabled || restore.Enabled);
        Select("Hardware Power Control");
        Assert.True(apply.Enabled && restore.Enabled);
        var runs = 0;
        foreach (var button in new[] { "ANALISAR", "APLICAR", "RESTAURAR" })
        {
            TestUi.Click(TestUi.Find<RoundedButton>(page, button));
            runs++;
            Assert.True(TestUi.WaitUntil(() => log.Text.Split(new[] { "Hardware Power Control" }, StringSplitOptions.None).Length - 1 == runs), button + ": " + log.Text);
        }
    }
}
