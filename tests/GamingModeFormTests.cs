using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;
using Timer = System.Threading.Timer;

namespace Optimizer.Tests;

public class GamingModeFormTests
{
    [Fact]
    public void Switch_ShowsEachResult_AndStartsAndStopsTheBooster_AlsoWithThePage()
    {
        TestUi.UseUiContext(); // the page starts its status read in its constructor
        var page = new GamingModeForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        var state = TestUi.Field<Label>(page, "_state");

        TestUi.Click(TestUi.Find<RoundedButton>(page, "ATIVAR GAMER MODE"));
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Gamer Mode ativado")));
        var booster = TestUi.Field<GamingRuntimeBooster>(page, "_booster");
        Assert.NotNull(TestUi.Field<Timer>(booster, "_timer"));
        Assert.Contains("ATIVO", state.Text);

        TestUi.Click(TestUi.Find<RoundedButton>(page, "DESATIVAR GAMER MODE"));
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Gamer Mode desativado")));
        Assert.Null(TestUi.Field<Timer>(booster, "_timer"));
        Assert.Contains("DESATIVADO", state.Text);

        // Closing the page while Gamer Mode is on stops the booster too.
        TestUi.Click(TestUi.Find<RoundedButton>(page, "ATIVAR GAMER MODE"));
        Assert.True(TestUi.WaitUntil(() => TestUi.Field<GamingRuntimeBooster>(page, "_booster") != null));
        booster = TestUi.Field<GamingRuntimeBooster>(page, "_booster");
        host.Dispose();
        Assert.Null(TestUi.Field<Timer>(booster, "_timer"));
    }

    [Fact]
    public void FpsBoostCenter_IsInsideThePage_AndItsButtonsWork()
    {
        TestUi.UseUiContext(); // the page starts its status read in its constructor
        var page = new GamingModeForm();
        using var host = TestUi.Host(page);
        using var dialogs = TestUi.Answer(DialogResult.OK); // the engine may report a sensor error
        var activity = TestUi.Field<Label>(TestUi.All(page).OfType<FpsBoostForm>().Single(), "_activity");
        var shown = new List<string>();
        activity.TextChanged += (_, _) => shown.Add(activity.Text);

        TestUi.Click(TestUi.Find<RoundedButton>(page, "CHECK"));
        Assert.True(TestUi.WaitUntil(() => shown.Any(t => t.StartsWith("GameDVR: "))));
        // Lets CHECK's status refresh (up to 2.6 s for sensors) end here, so no dialog outlives the answerer.
        TestUi.WaitUntil(() => dialogs.Seen.Count > 0, 3000);
    }
}
