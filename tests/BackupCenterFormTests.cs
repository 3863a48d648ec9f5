using System.IO;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class BackupCenterFormTests
{
    [Fact]
    public void Page_ListsABackupNewestFirst_AndRefreshes()
    {
        var dir = Path.Combine(BackupService.Folder, "registry");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "backup_test_" + Guid.NewGuid().ToString("N") + ".reg");
        File.WriteAllText(file, "Windows Registry Editor Version 5.00");
        File.SetLastWriteTime(file, DateTime.Now.AddMinutes(5));
        try
        {
            var page = new BackupCenterForm();
            using var host = TestUi.Host(page);
            var list = TestUi.Field<ListView>(page, "_list");
            Assert.True(TestUi.WaitUntil(() => list.Items.Count > 0));
            var first = list.Items[0];
            Assert.Equal(Path.Combine("registry", Path.GetFileName(file)), first.Text);
            Assert.Equal(file, first.SubItems[3].Text);

            File.Delete(file);
            TestUi.Click(TestUi.Find<RoundedButton>(page, "ATUALIZAR"));
            Assert.True(TestUi.WaitUntil(() => list.Items.Cast<ListViewItem>().All(i => i.SubItems[3].Text != file)));
        }
        finally { File.Delete(file); }
    }

    // Waits for the real FensavanFpsEngine: RestoreAllAsync calls its RestoreAsync.
    [Fact]
    public void RestaurarTudo_AsksFirst_ThenReportsItsSteps()
    {
        var page = new BackupCenterForm();
        using var host = TestUi.Host(page);
        var log = TestUi.Field<TextBox>(page, "_log");
        var restore = TestUi.Find<RoundedButton>(page, "RESTAURAR TUDO");
        using (var no = TestUi.Answer(DialogResult.No))
        {
            TestUi.Click(restore);
            Assert.True(TestUi.WaitUntil(() => no.Seen.Count > 0));
        }
        TestUi.WaitUntil(() => false, 300);
        Assert.Equal("", log.Text);

        using var yes = TestUi.Answer(DialogResult.Yes);
        TestUi.Click(restore);
        Assert.True(TestUi.WaitUntil(() => log.Text.Length > 0 && restore.Enabled));
        Assert.Contains("Restaurar Tudo concluido.", log.Text);
        Assert.Matches(@"OK: .*estado interno", log.Text);
    }
}
