using Optimizer.Controls;
using Optimizer.Forms;
using Xunit;

namespace Optimizer.Tests;

public class WindowsUltraPerformanceFormTests
{
    [Fact]
    public void Analysis_shows_the_state_and_runs_no_step()
    {
        var page = new WindowsUltraPerformanceForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        TestUi.Click(TestUi.Find<RoundedButton>(page, "ANALISAR"));
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Status: ")), log.Text);
        Assert.StartsWith("Processos: ", TestUi.Field<Label>(page, "_state").Text);
        Assert.Contains("Servicos: 0 | Processos: 0 | Apps: 0 | Tarefas: 0", log.Text);
        Assert.Contains("Previsto: ", log.Text);
        Assert.DoesNotContain("OK: ", log.Text);
        Assert.DoesNotContain("Ignorado: ", log.Text);
    }

    [Fact]
    public void A_run_logs_its_report_and_a_higher_level_runs_more_steps()
    {
        using var answer = TestUi.Answer(DialogResult.Yes);
        var page = new WindowsUltraPerformanceForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        var level = TestUi.Field<ComboBox>(page, "_level");
        var optimize = TestUi.Find<RoundedButton>(page, "OTIMIZAR");

        TestUi.Click(optimize);
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Status: ") && optimize.Enabled), log.Text);
        Assert.Contains("OTIMIZACAO - SEGURO", log.Text);
        Assert.DoesNotContain("Modo minimo de processos", log.Text);

        level.SelectedIndex = level.Items.Count - 1;
        TestUi.Click(optimize);
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains("OTIMIZACAO - EXTREMO") && log.Text.LastIndexOf("Status: ") > log.Text.IndexOf("OTIMIZACAO - EXTREMO")), log.Text);
        Assert.Contains("Modo minimo de processos", log.Text);
    }
}
