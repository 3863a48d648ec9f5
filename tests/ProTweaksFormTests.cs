using System.Text;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class ProTweaksFormTests
{
    private static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");

    private static void OnPage(Action<ProTweaksForm, TextBox> test)
    {
        var page = new ProTweaksForm();
        using var host = TestUi.Host(page);
        test(page, TestUi.Field<TextBox>(page, "_log"));
    }

    private static void Select(ProTweaksForm page, string id) =>
        TestUi.Field<ListView>(page, "_tweaks").Items.Cast<ListViewItem>().First(i => ((RegistryTweak)i.Tag).Id == id).Selected = true;

    private static void Click(ProTweaksForm page, TextBox log, string button, string expected)
    {
        TestUi.Click(TestUi.Find<RoundedButton>(page, button));
        Assert.True(TestUi.WaitUntil(() => log.Text.Contains(expected)), log.Text);
    }

    /// <summary>Runs the test with ConfirmRiskyOptimizations set, then puts the setting back.</summary>
    private static void WithConfirm(bool confirm, Action test)
    {
        var service = new AppSettingsService();
        var settings = service.Load();
        var was = settings.ConfirmRiskyOptimizations;
        settings.ConfirmRiskyOptimizations = confirm;
        service.Save(settings);
        try { test(); }
        finally { settings.ConfirmRiskyOptimizations = was; service.Save(settings); }
    }

    private static FileInfo Newest(string dir, string pattern) =>
        new DirectoryInfo(dir).GetFiles(pattern).OrderBy(f => f.LastWriteTimeUtc).Last();

    [Fact]
    public void Apply_ConfirmsThenLogsResult() => WithConfirm(true, () => OnPage((page, log) =>
    {
        using var answer = TestUi.Answer(DialogResult.Yes);
        Select(page, "menu-delay");
        Click(page, log, "APLICAR", "Reduzir atraso de menus: ");
        Assert.Contains("registros aplicados", log.Text);
        Assert.Contains(answer.Seen, s => s.Contains("Reduzir atraso de menus"));
    }));

    [Fact]
    public void Apply_MultiKeyTweak_ReachesItsResult_WithItsBackupFile() => WithConfirm(false, () => OnPage((page, log) =>
    {
        Select(page, "disable-gamedvr");
        Click(page, log, "APLICAR", "Desativar Game DVR: ");
        Assert.Contains("registros aplicados", log.Text);
        var backup = log.Lines.Single(l => l.StartsWith("Arquivo: ")).Substring("Arquivo: ".Length);
        Assert.StartsWith(Path.Combine(AppData, "backups", "registry", "disable-gamedvr_"), backup);
        File.Delete(backup);
    }));

    [Fact]
    public void Apply_NeedsSelectionAndHonoursConfirmation()
    {
        OnPage((page, log) =>
        {
            Click(page, log, "APLICAR", "Selecione um tweak antes de aplicar.");
            Click(page, log, "RESTAURAR", "Selecione um tweak antes de restaurar.");
        });
        WithConfirm(true, () => OnPage((page, log) =>
        {
            using var answer = TestUi.Answer(DialogResult.No);
            Select(page, "menu-delay");
            TestUi.Click(TestUi.Find<RoundedButton>(page, "APLICAR"));
            Assert.Single(answer.Seen);
            Assert.DoesNotContain("Reduzir atraso de menus", log.Text);
        }));
        WithConfirm(false, () => OnPage((page, log) =>
        {
            using var answer = TestUi.Answer(DialogResult.No);
            Select(page, "menu-delay");
            Click(page, log, "APLICAR", "Reduzir atraso de menus: ");
            Assert.Empty(answer.Seen);
        }));
    }

    [Fact]
    public void Restore_ImportsLatestBackupOfSelectedTweak() => OnPage((page, log) =>
    {
        var backup = Path.Combine(AppData, "backups", "registry", "disable-ad-id_99999999_000000.reg");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.WriteAllText(backup, "Windows Registry Editor Version 5.00\r\n", Encoding.Unicode);
        try
        {
            Select(page, "disable-ad-id");
            Click(page, log, "RESTAURAR", "Arquivo: " + backup);
        }
        finally { File.Delete(backup); }
    });

    [Fact]
    public void Export_WritesRegFileWithListedTweaksKeys() => OnPage((page, log) =>
    {
        Click(page, log, "EXPORTAR .REG", "EXPORTAR .REG: ");
        var file = Newest(Path.Combine(AppData, "exports", "registry"), "Pro_Tweaks_*.reg");
        try
        {
            Assert.Contains(file.FullName, log.Text);
            var text = File.ReadAllText(file.FullName, Encoding.Unicode);
            foreach (var value in new RegistryTweaksService().GetTweaks().SelectMany(t => t.Values))
                Assert.Contains($"[{value.RegistryExportPath}]", text);
        }
        finally { file.Delete(); }
    });

    [Fact]
    public void Maintenance_LogsResultAndOnlyExistingFiles() => OnPage((page, log) =>
    {
        Click(page, log, "CHECKLIST PRO", "CHECKLIST PRO: ");
        var file = Newest(Path.Combine(AppData, "reports"), "Checklist_Pro_Tweaks_*.txt");
        try { Assert.Contains(file.FullName, log.Text); }
        finally { file.Delete(); }
        // Here the BCD export is skipped, so its file (named in the result) does not exist.
        Click(page, log, "BACKUP BCD", "BACKUP BCD: ");
        Assert.DoesNotContain("BCD_", log.Text);
    });

    [Fact]
    public void Script_RunsChosenKindAndLogsResult() => OnPage((page, log) =>
    {
        using var answer = TestUi.Answer(DialogResult.Yes);
        var start = DateTime.UtcNow.AddSeconds(-2);
        Click(page, log, "NETWORK OPTIMIZER", "NETWORK OPTIMIZER: ");
        Assert.True(File.GetLastWriteTimeUtc(Path.Combine(AppData, "scripts", "Network_Optimizer.bat")) >= start);
    });
}
