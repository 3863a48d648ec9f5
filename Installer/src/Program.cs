using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Reflection;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        try
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var installDir = Path.Combine(programFiles, "Fensavan Tweaks");
            Directory.CreateDirectory(installDir);

            var tempZip = Path.Combine(Path.GetTempPath(), $"silvatweaks-app-{Guid.NewGuid():N}.zip");
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("silvatweaks-app.zip", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Pacote interno nao encontrado.");

            using (var input = assembly.GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("Pacote interno invalido."))
            using (var output = File.Create(tempZip))
                input.CopyTo(output);

            ZipFile.ExtractToDirectory(tempZip, installDir, overwriteFiles: true);
            try { File.Delete(tempZip); } catch { }

            var appPath = Path.Combine(installDir, "FensavanTweaks.exe");
            if (!File.Exists(appPath))
                throw new FileNotFoundException("FensavanTweaks.exe nao foi instalado.", appPath);

            var desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fensavan Tweaks.lnk");
            CreateShortcut(desktopShortcut, appPath, installDir);

            var startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Fensavan Tweaks");
            Directory.CreateDirectory(startMenuDir);
            CreateShortcut(Path.Combine(startMenuDir, "Fensavan Tweaks.lnk"), appPath, installDir);

            MessageBox.Show(
                "Fensavan Tweaks foi instalado com sucesso.",
                "RenvoBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            Process.Start(new ProcessStartInfo(appPath)
            {
                WorkingDirectory = installDir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Falha ao instalar Fensavan Tweaks:\n\n" + ex.Message,
                "RenvoBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell indisponivel.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = targetPath;
        shortcut.Save();
    }
}
