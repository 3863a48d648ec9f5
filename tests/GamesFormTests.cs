using System.Diagnostics;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class GamesFormTests
{
    private static readonly string ProfileFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "game_profiles.json");

    [Fact]
    public void Profile_IsAdded_Changed_Deleted_AndTheDefaultsReturnAfterTheLast() => WithProfiles("[{\"Name\":\"Solo\"}]", () =>
    {
        var page = new GamesForm();
        using var host = TestUi.Host(page);
        using var yes = TestUi.Answer(DialogResult.Yes);
        var list = TestUi.Field<ListBox>(page, "_list");
        var name = TestUi.Field<TextBox>(page, "_name");
        var gameMode = TestUi.Field<CheckBox>(page, "_gameMode");

        TestUi.Click(Button(page, "NOVO"));
        name.Text = "Jogo Teste";
        gameMode.Checked = false;
        TestUi.Click(Button(page, "SALVAR"));
        Assert.Equal(new[] { "Solo", "Jogo Teste" }, Names(list));

        TestUi.Field<TextBox>(page, "_processes").Text = "a.exe; b";
        TestUi.Click(Button(page, "SALVAR"));
        var saved = new GameProfileService().GetProfiles().Single(p => p.Name == "Jogo Teste");
        Assert.False(saved.SetGameMode);
        Assert.Equal("a,b", saved.ProcessesToClose);

        list.SelectedIndex = 0;
        Assert.Equal("Solo", name.Text);
        Assert.True(gameMode.Checked);
        TestUi.Click(Button(page, "EXCLUIR"));
        Assert.Equal(new[] { "Jogo Teste" }, Names(list));
        TestUi.Click(Button(page, "EXCLUIR"));
        Assert.Equal(new[] { "Counter Strike 2", "Valorant", "FiveM" }, Names(list));
    });

    [Fact]
    public void Apply_AfterConfirming_ClosesListedUnprotectedProcesses_AndLogsEachStep()
    {
        var exe = Path.Combine(Path.GetTempPath(), "gft" + Process.GetCurrentProcess().Id);
        File.Copy("/bin/sleep", exe, true);
        using var victim = Process.Start(exe, "60");
        try
        {
            Assert.True(TestUi.WaitUntil(() => Process.GetProcessesByName(Path.GetFileName(exe)).Length > 0, 5000));
            WithProfiles($"[{{\"Name\":\"Teste\",\"ProcessesToClose\":\"{Path.GetFileName(exe)},steam\"}}]", () =>
            {
                var page = new GamesForm();
                using var host = TestUi.Host(page);
                var log = TestUi.Field<TextBox>(page, "_log");

                using (TestUi.Answer(DialogResult.No))
                {
                    TestUi.Click(Button(page, "APLICAR"));
                    Assert.True(TestUi.WaitUntil(() => log.Text.Contains("cancelada")));
                }
                Assert.False(victim.HasExited);

                using (TestUi.Answer(DialogResult.Yes))
                {
                    TestUi.Click(Button(page, "APLICAR"));
                    Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Perfil Teste concluido")));
                }
                Assert.True(victim.WaitForExit(5000));
                foreach (var step in new[] { "plano de alto desempenho", "Fechado: " + Path.GetFileName(exe), "Protegido, nao fechado: steam", "memoria", "Game Mode" })
                    Assert.Contains(step, log.Text);
            });
        }
        finally
        {
            if (!victim.HasExited) victim.Kill();
            File.Delete(exe);
        }
    }

    private static RoundedButton Button(Control page, string text) => TestUi.Find<RoundedButton>(page, text);

    private static string[] Names(ListBox list) => list.Items.Cast<string>().ToArray();

    /// <summary>Runs the test over the given profile file, then puts the user's file back.</summary>
    private static void WithProfiles(string json, Action test)
    {
        var backup = File.Exists(ProfileFile) ? File.ReadAllText(ProfileFile) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile)!);
        File.WriteAllText(ProfileFile, json);
        try { test(); }
        finally
        {
            if (backup == null) File.Delete(ProfileFile);
            else File.WriteAllText(ProfileFile, backup);
        }
    }
}
