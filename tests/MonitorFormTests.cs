using System.IO;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class MonitorFormTests
{
    private static string Readings(MonitorForm page) =>
        string.Join("|", new[] { "_cpu", "_ram", "_gpu", "_temp", "_clock", "_net" }.Select(n => TestUi.Field<Label>(page, n).Text));

    private static string Log(MonitorForm page) => TestUi.Field<TextBox>(page, "_log").Text;

    /// <summary>Clicks a button and returns the log text it added once its result is in.</summary>
    private static string Run(MonitorForm page, string button)
    {
        var before = Log(page).Length;
        TestUi.Click(TestUi.Find<RoundedButton>(page, button));
        Assert.True(TestUi.WaitUntil(() => Log(page).Length > before && TestUi.Find<RoundedButton>(page, button).Enabled));
        return Log(page).Substring(before);
    }

    [Fact]
    public void Monitor_ShowsChangingReadings_AndStopsWhenAsked()
    {
        var page = new MonitorForm();
        using var host = TestUi.Host(page);
        Assert.Equal("--|--|--|--|--|--", Readings(page));
        TestUi.Click(TestUi.Find<RoundedButton>(page, "INICIAR MONITOR"));
        Assert.True(TestUi.WaitUntil(() => !Readings(page).StartsWith("--")));
        var first = Readings(page);
        Assert.True(TestUi.WaitUntil(() => Readings(page) != first), "readings never changed");

        TestUi.Click(TestUi.Find<RoundedButton>(page, "PARAR MONITOR"));
        var stopped = Readings(page);
        TestUi.WaitUntil(() => false, 2500);
        Assert.Equal(stopped, Readings(page));
    }

    [Fact]
    public void Monitor_StartsByItself_WhenTheSettingIsOn()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "app_settings.json");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            new AppSettingsService().Save(new AppSettings { StartMonitorOnOpen = true });
            var page = new MonitorForm();
            using var host = TestUi.Host(page);
            Assert.True(TestUi.WaitUntil(() => !Readings(page).StartsWith("--")));
            Assert.NotNull(TestUi.Find<RoundedButton>(page, "PARAR MONITOR"));
        }
        finally
        {
            if (saved is null) File.Delete(file); else File.WriteAllText(file, saved);
        }
    }

    [Fact]
    public void Analisar_ShowsFindingsRecommendationsAndTopProcesses()
    {
        var page = new MonitorForm();
        using var host = TestUi.Host(page);
        var text = Run(page, "ANALISAR");
        Assert.Matches(@"Achados:\s+- CPU usage: ", text);
        Assert.Contains("Recomendacoes:", text);
        Assert.Matches(@"Top processos:\s+- .+ \(PID \d+\) \d+ MB", text);
    }

    [Fact]
    public void AnaliseIa_ShowsScoreEnginesModulesAndGames()
    {
        var page = new MonitorForm();
        using var host = TestUi.Host(page);
        var text = Run(page, "ANALISE IA");
        Assert.Matches(@"Score: \d+/100", text);
        foreach (var section in new[] { "Motores:", "Recomendacoes:", "Seguranca:", "Perfis de jogo:" }) Assert.Contains(section, text);
        Assert.Contains("Backup System [Seguranca, Obrigatorio] compativel", text);
        Assert.Contains("nao compativel com este PC", text);
    }

    // These wait for the real FensavanFpsEngine: the scanner and report read its snapshot.
    [Fact]
    public void Comparativo_AfterScanner_ComparesAgainstThatBaseline()
    {
        var page = new MonitorForm();
        using var host = TestUi.Host(page);
        var scan = Run(page, "SCANNER");
        Assert.Contains("Arquivo: ", scan);
        var compare = Run(page, "COMPARATIVO");
        var path = compare.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith("Arquivo: ")).Substring(9);
        try
        {
            Assert.StartsWith("Comparativo_", Path.GetFileName(path));
            Assert.Contains("Processos:", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Relatorio_ExportsTheReportFile()
    {
        var page = new MonitorForm();
        using var host = TestUi.Host(page);
        var text = Run(page, "RELATORIO");
        var path = text.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith("Arquivo: ")).Substring(9);
        try { Assert.Contains("<html", File.ReadAllText(path)); }
        finally { File.Delete(path); }
    }
}
