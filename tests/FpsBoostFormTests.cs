using System.IO;
using Optimizer.Controls;
using Optimizer.Forms;
using Xunit;

namespace Optimizer.Tests;

public class FpsBoostFormTests
{
    [Fact]
    public void Buttons_RunAndWriteTheirLines()
    {
        using var answer = TestUi.Answer(DialogResult.Yes);
        TestUi.UseUiContext(); // the page starts its status read in its constructor
        var page = new FpsBoostForm();
        var lines = new List<string>();
        var activity = TestUi.Field<Label>(page, "_activity");
        activity.TextChanged += (_, _) => lines.Add(activity.Text);
        using var form = TestUi.Host(page);
        Assert.True(TestUi.WaitUntil(() => lines.Any(l => l.StartsWith("Pronto."))));

        // Waits until the expected lines have appeared in this order after the click.
        void Press(string button, params string[] expected)
        {
            lines.Clear();
            TestUi.Click(TestUi.Find<RoundedButton>(page, button));
            bool InOrder() { int i = 0; foreach (var l in lines.ToList()) if (i < expected.Length && l.StartsWith(expected[i])) i++; return i == expected.Length; }
            Assert.True(TestUi.WaitUntil(InOrder), button + ": " + string.Join(" | ", lines));
        }

        Press("CHECK", "CHECK:", "Game Mode: ", "SystemResponsiveness: ", "Pronto.");
        Press("TESTAR FPS", "Testando FPS real...", "FPS real: N/A", "Pronto.");
        Press("BOOST FPS", "Boost FPS em execucao...", "OK: backup salvo em ", "Concluido com ajustes compativeis.", "Pronto.");
        var backup = lines.First(l => l.StartsWith("OK: backup salvo em ")).Substring("OK: backup salvo em ".Length);
        Assert.True(File.Exists(backup));
        Press("RESTORE", "Restauracao em execucao...", "Backup lido: " + backup, "Concluido com ajustes compativeis.", "Pronto.");
        File.Delete(backup);
        Press("PRESENTMON", "Instalando PresentMon oficial...", "Tentando importar da pasta Downloads...", "IGNORADO: nenhum PresentMon",
            "Pagina oficial e pasta de instalacao foram abertas.", "Pronto.");
        // The download's own lines come through Progress, posted to the UI thread in their own time.
        Assert.True(TestUi.WaitUntil(() => lines.Any(l => l.StartsWith("IGNORADO: download do PresentMon falhou"))));
        Assert.Contains(answer.Seen, s => s.Contains("Executar Boost FPS agora?"));
    }
}
