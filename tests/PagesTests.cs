using System.Text.RegularExpressions;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Optimizer.Utils;
using Xunit;

namespace Optimizer.Tests;

public class PagesTests
{
    [Fact]
    public void Account_EmptyKey_ShowsPlaceholderAndAsksForKey()
    {
        var page = new AccountForm();
        using var form = TestUi.Host(page);
        var box = TestUi.All(page).OfType<TextBox>().Single();
        var hint = box.Controls.OfType<Label>().Single();
        var activate = TestUi.Find<RoundedButton>(page, "Entrar com key");
        box.Text = "";
        Assert.Equal(("Cole sua key aqui", true, false), (hint.Text, box.Focused, hint.Visible));
        activate.Focus();
        Assert.Equal((false, true, ""), (box.Focused, hint.Visible, box.Text));
        box.Text = "abc";
        Assert.False(hint.Visible);
        box.Text = "";
        Assert.True(hint.Visible);

        TestUi.Click(activate);
        Assert.True(TestUi.WaitUntil(() => TestUi.All(page).OfType<Label>().Any(l => l.Text == "Informe a key.")));
    }

    [Fact]
    public void Cleaner_Analyze_CountsTempFiles()
    {
        var files = Enumerable.Range(0, 2).Select(_ => Path.Combine(Path.GetTempPath(), $"optimizer-test-{Guid.NewGuid():N}.tmp")).ToList();
        files.ForEach(f => File.WriteAllText(f, new string('x', 4096)));
        try
        {
            var page = new CleanerForm();
            using var form = TestUi.Host(page);
            TestUi.Click(TestUi.Find<RoundedButton>(page, "ANALISAR"));
            var status = TestUi.Field<Label>(page, "_lblStatus");
            Assert.True(TestUi.WaitUntil(() => status.Text.StartsWith("Arquivos temporarios:")), status.Text);
            Assert.True(int.Parse(Regex.Match(status.Text, @"\d+").Value) >= 2, status.Text);
            Assert.DoesNotContain("Espaco potencial: 0 B", status.Text);
            Assert.True(TestUi.Find<RoundedButton>(page, "LIMPAR").Enabled);
        }
        finally { files.ForEach(File.Delete); }
    }

    [Fact]
    public void Cleaner_Scan_AddsTheSizeOfFilesDeepInSubfolders()
    {
        var folder = Path.Combine(Path.GetTempPath(), "optimizer-test-" + Guid.NewGuid().ToString("N"));
        var cleaner = new CleanerService();
        var before = cleaner.ScanTempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "a", "b"));
        File.WriteAllBytes(Path.Combine(folder, "a", "b", "cache.bin"), new byte[3 << 20]);
        try
        {
            var after = cleaner.ScanTempFolder();
            Assert.True(after.TotalBytes - before.TotalBytes >= 3 << 20, $"{before} -> {after}");
            Assert.True(after.FileCount > before.FileCount, $"{before} -> {after}");
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Logs_ListsLogLines_AndSearchGreysOutTheRest()
    {
        var marker = "marca" + Guid.NewGuid().ToString("N");
        Logger.LogEntry("TesteLogs", marker + " - com hifen");
        Logger.Log(new InvalidOperationException("falha de teste"));
        var page = new LogsForm();
        using var form = TestUi.Host(page);
        var rows = TestUi.Field<ListView>(page, "_lv").Items.Cast<ListViewItem>().ToList();
        var row = rows.Single(r => r.SubItems[3].Text.Contains(marker));
        Assert.Equal(("INFO", "[INFO] TesteLogs", marker + " - com hifen"), (row.SubItems[1].Text, row.SubItems[2].Text, row.SubItems[3].Text));
        var error = rows.First(r => r.SubItems[2].Text.Contains("falha de teste"));
        Assert.Equal("ERROR", error.SubItems[1].Text);

        TestUi.Field<TextBox>(page, "_search").Text = marker.ToUpperInvariant();
        Assert.Equal(Color.White.ToArgb(), row.ForeColor.ToArgb());
        Assert.NotEqual(Color.White.ToArgb(), error.ForeColor.ToArgb());
        Assert.Equal(rows.Count, TestUi.Field<ListView>(page, "_lv").Items.Count);
    }

    [Fact]
    public void History_ShowsStoredRecords_NewestFirst()
    {
        using var saved = new SavedFile(SavedFile.AppData("history", "history.json"));
        var marker = Guid.NewGuid().ToString("N");
        var history = new HistoryService();
        history.AddRecord(new HistoryRecord { Timestamp = DateTime.Now.AddDays(-2), Category = "Teste", Action = "antigo " + marker, Result = "ok" });
        history.AddRecord(new HistoryRecord { Timestamp = DateTime.Now.AddDays(-1), Category = "Teste", Action = "novo " + marker, Result = "ok" });

        var page = new HistoryForm();
        using var form = TestUi.Host(page);
        var actions = TestUi.Field<ListView>(page, "_lv").Items.Cast<ListViewItem>()
            .Select(r => r.SubItems[2].Text).Where(a => a.EndsWith(marker)).ToList();
        Assert.Equal(["novo " + marker, "antigo " + marker], actions);
    }

    [Fact]
    public void History_AFileThatCantBeReadIsNotReplacedByANewRecord()
    {
        var path = SavedFile.AppData("history", "history.json");
        using var saved = new SavedFile(path);
        File.WriteAllText(path, "[{\"Category\":\"Teste\",");
        new HistoryService().AddRecord(new HistoryRecord { Category = "Teste", Action = "novo" });
        Assert.Equal("[{\"Category\":\"Teste\",", File.ReadAllText(path));
    }

    [Fact]
    public void Dashboard_FiguresArriveAfterLoad()
    {
        var page = new Dashboard();
        using var form = TestUi.Host(page);
        string Value(string tile) => TestUi.Field<string>(TestUi.Field<object>(page, tile), "_value");
        Assert.True(TestUi.WaitUntil(() => Value("_machineTile") != "Carregando..."));
        Assert.Equal(Environment.MachineName, Value("_machineTile"));
        Assert.NotEqual("Verificando...", Value("_licenseTile"));
        Assert.NotEqual("Carregando...", Value("_ramCard"));
    }
}
