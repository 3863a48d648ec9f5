using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class ExternalAppsFormTests
{
    [Fact]
    public void Page_ListsTheCatalog()
    {
        var page = new ExternalAppsForm();
        using var host = TestUi.Host(page);
        var names = TestUi.Field<ListView>(page, "_apps").Items.Cast<ListViewItem>().Select(i => i.Text);
        Assert.Equal(new AppCatalogService().LoadDefault().Select(a => a.Name), names);
    }

    [Fact]
    public void Install_ShowsTheSkipMessageHere()
    {
        var page = new ExternalAppsForm();
        using var host = TestUi.Host(page);
        TestUi.Field<ListView>(page, "_apps").Items[0].Selected = true;
        TestUi.Click(TestUi.Find<RoundedButton>(page, "INSTALAR"));
        var log = TestUi.Field<TextBox>(page, "_log");
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains("Ignorado por compatibilidade")), log.Text);
    }

    [Fact]
    public void OpenSite_WithNothingSelected_SaysSo()
    {
        var page = new ExternalAppsForm();
        using var host = TestUi.Host(page);
        TestUi.Click(TestUi.Find<RoundedButton>(page, "ABRIR SITE"));
        Assert.Contains("Selecione um app", TestUi.Field<TextBox>(page, "_log").Text);
    }
}
