using System.IO;
using Optimizer.Controls;
using Optimizer.Forms;
using Xunit;

namespace Optimizer.Tests;

public class UpdatesFormTests
{
    [Fact]
    public void Page_ShowsVersionAndPackageCheck_AndChecksAgain()
    {
        var release = Path.Combine(AppContext.BaseDirectory, "release.dat");
        Assert.False(File.Exists(release));
        var page = new UpdatesForm();
        using var host = TestUi.Host(page);
        var package = TestUi.Field<Label>(page, "_package");
        var version = typeof(UpdatesForm).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).Cast<System.Reflection.AssemblyInformationalVersionAttribute>().Single().InformationalVersion;
        Assert.Equal(version, TestUi.Field<Label>(page, "_version").Text);
        Assert.True(TestUi.WaitUntil(() => package.Text.StartsWith("Modo desenvolvimento")));

        File.WriteAllBytes(release, new byte[8]);
        try
        {
            TestUi.Click(TestUi.Find<RoundedButton>(page, "VERIFICAR NOVAMENTE"));
            Assert.True(TestUi.WaitUntil(() => package.Text == "Pacote de lancamento invalido."));
            Assert.Equal(2, TestUi.Field<TextBox>(page, "_log").Lines.Count(l => l.Length > 0));
        }
        finally { File.Delete(release); }
    }
}
