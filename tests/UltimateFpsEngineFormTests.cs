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

    [Fact]
    public void Deep_clean_analysis_counts_old_caches_and_moves_nothing()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        var made = !Directory.Exists(root);
        var file = Path.Combine(root, "ultimate-fps-test", "old.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "cache");
        File.SetLastWriteTime(file, DateTime.Now.AddHours(-3));
        var backups = Path.Combine(Root, "backups", "ultimate_fps");
        var existing = Directory.Exists(backups) ? Directory.GetDirectories(backups) : [];
        var page = new UltimateFpsEngineForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        try
        {
            TestUi.Field<ListView>(page, "_modules").Items.Cast<ListViewItem>().First(i => i.Text == "Deep Clean Gaming").Selected = true;
            TestUi.Click(TestUi.Find<RoundedButton>(page, "ANALISAR"));
            Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Deep Clean Gaming")), log.Text);
            Assert.True(File.Exists(file), log.Text);
            Assert.Contains("Caches antigos encontrados: ", log.Text);
        }
        finally
        {
            Directory.Delete(made ? root : Path.GetDirectoryName(file)!, true);
            if (Directory.Exists(backups)) foreach (var dir in Directory.GetDirectories(backups).Except(existing)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Background_restore_reopens_the_apps_closed_before_a_pass_that_found_none()
    {
        var existing = EngineFiles();
        var backup = Path.Combine(Root, "backups", "ultimate_fps", "background_test.json");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.WriteAllText(backup, "[{\"Name\":\"true\",\"Path\":\"/bin/true\"}]");
        File.SetLastWriteTime(backup, DateTime.Now.AddMinutes(-1));
        using var answer = TestUi.Answer(DialogResult.Yes);
        var page = new UltimateFpsEngineForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        try
        {
            TestUi.Field<ListView>(page, "_modules").Items.Cast<ListViewItem>().First(i => i.Text == "Background Killer Inteligente").Selected = true;
            TestUi.Click(TestUi.Find<RoundedButton>(page, "APLICAR"));
            Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Background Killer Inteligente")), log.Text);
            TestUi.Click(TestUi.Find<RoundedButton>(page, "RESTAURAR"));
            Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Restore Background")), log.Text);
            Assert.Contains("Apps restaurados: 1.", log.Text);
        }
        finally { foreach (var file in EngineFiles().Except(existing)) File.Delete(file); }
    }
}
