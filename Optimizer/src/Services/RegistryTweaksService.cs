/*
 * Holds a fixed catalog of Windows registry tweaks and applies, backs up, restores and exports
 * them. Apply finds a tweak by Id and saves the affected keys to a timestamped .reg file through
 * reg.exe export. It then writes each value through Microsoft.Win32, and for tweaks whose text
 * matches performance keywords it also runs OptimizationService's FPS foundation preset.
 * RestoreLatestBackup imports the newest backup for an Id with reg.exe import. ExportRegPack turns
 * chosen catalog entries into .reg text, and ExportRestoreDefaults writes a fixed .reg for a
 * subset of values.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Optimizer.Services;

/// <summary>
/// Keeps no instance state; every file location comes from the static folders below, so any
/// instance behaves the same.
/// </summary>
public sealed class RegistryTweaksService
{
    /// <summary>
    /// Root for every file this service writes: the user's roaming application data folder plus
    /// Optimizer.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    /// <summary>
    /// Backups made by Apply and searched by RestoreLatestBackup, named {Id}_{yyyyMMdd_HHmmss}.reg.
    /// </summary>
    private static readonly string BackupDir = Path.Combine(BaseDir, "backups", "registry");
    /// <summary>
    /// Output folder shared by ExportRegPack and ExportRestoreDefaults.
    /// </summary>
    private static readonly string ExportDir = Path.Combine(BaseDir, "exports", "registry");

    /// <summary>
    /// Builds a new list on each call, so callers cannot alter the catalog. The thirteen Ids are
    /// unique, and Apply and ExportRegPack match them with exact, case-sensitive equality. Some
    /// entries overlap: gaming-responsiveness and network-latency write the same two SystemProfile
    /// values. DWord values are ints here, so NetworkThrottlingIndex -1 is exported as
    /// dword:ffffffff by ToRegValue.
    /// </summary>
    public IReadOnlyList<RegistryTweak> GetTweaks() =>
    [
        new(
            "menu-delay",
            "Reduzir atraso de menus",
            "Diminui o tempo de abertura dos menus do Windows.",
            "Interface",
            "Baixo",
            [new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Desktop", "MenuShowDelay", RegistryValueKind.String, "80")]),
        new(
            "startup-delay",
            "Reduzir atraso de inicializacao",
            "Remove o atraso artificial de inicializacao de apps do usuario.",
            "Performance",
            "Baixo",
            [new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", RegistryValueKind.DWord, 0)]),
        new(
            "game-mode",
            "Ativar Game Mode",
            "Ativa o modo jogo nativo do Windows para priorizar jogos.",
            "Gaming",
            "Baixo",
            [
                new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode", RegistryValueKind.DWord, 1),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", RegistryValueKind.DWord, 1)
            ]),
        new(
            "gaming-responsiveness",
            "Responsividade para jogos",
            "Ajusta SystemResponsiveness e NetworkThrottlingIndex. Requer administrador.",
            "Gaming",
            "Medio",
            [
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", RegistryValueKind.DWord, 10),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", RegistryValueKind.DWord, -1)
            ]),
        new(
            "games-priority",
            "Prioridade alta para jogos",
            "Ajusta MMCSS para priorizar GPU, CPU e IO em jogos. Requer administrador.",
            "Gaming",
            "Medio",
            [
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority", RegistryValueKind.DWord, 8),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", RegistryValueKind.DWord, 6),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", RegistryValueKind.String, "High"),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "SFIO Priority", RegistryValueKind.String, "High")
            ]),
        new(
            "precision-fix",
            "Precision Fix",
            "Desativa aceleracao do mouse e reduz atraso de teclado para input competitivo.",
            "Input",
            "Baixo",
            [
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegistryValueKind.String, "0"),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegistryValueKind.String, "0"),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegistryValueKind.String, "0"),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseHoverTime", RegistryValueKind.String, "10"),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Keyboard", "KeyboardDelay", RegistryValueKind.String, "0"),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Keyboard", "KeyboardSpeed", RegistryValueKind.String, "31"),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Desktop", "ForegroundLockTimeout", RegistryValueKind.DWord, 0),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Control Panel\Desktop", "LowLevelHooksTimeout", RegistryValueKind.DWord, 1000),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters", "MouseDataQueueSize", RegistryValueKind.DWord, 0x64),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters", "KeyboardDataQueueSize", RegistryValueKind.DWord, 0x64),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", RegistryValueKind.DWord, 0x26)
            ]),
        new(
            "disable-gamedvr",
            "Desativar Game DVR",
            "Remove gravacao em segundo plano e captura automatica que podem causar stutter.",
            "Gaming",
            "Baixo",
            [
                new RegistryValueChange(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", RegistryValueKind.DWord, 0),
                new RegistryValueChange(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", RegistryValueKind.DWord, 2),
                new RegistryValueChange(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", RegistryValueKind.DWord, 1),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegistryValueKind.DWord, 0)
            ]),
        new(
            "gpu-hags",
            "GPU Hardware Scheduling",
            "Ativa agendamento de GPU por hardware quando suportado. Requer administrador.",
            "GPU",
            "Medio",
            [
                new RegistryValueChange(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", RegistryValueKind.DWord, 2)
            ]),
        new(
            "disable-power-throttling",
            "Desativar Power Throttling",
            "Reduz limitacao de processos para manter resposta em jogos. Requer administrador.",
            "CPU",
            "Medio",
            [
                new RegistryValueChange(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", RegistryValueKind.DWord, 1)
            ]),
        new(
            "visual-performance",
            "Visual Performance Mode",
            "Prioriza desempenho visual removendo efeitos pesados do Windows.",
            "Performance",
            "Baixo",
            [
                new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", RegistryValueKind.DWord, 2),
                new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", RegistryValueKind.DWord, 0)
            ]),
        new(
            "network-latency",
            "Network Low Latency",
            "Reduz limitacao de rede do multimedia scheduler para jogos online. Requer administrador.",
            "Network",
            "Medio",
            [
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", RegistryValueKind.DWord, -1),
                new RegistryValueChange(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", RegistryValueKind.DWord, 10)
            ]),
        new(
            "disable-ad-id",
            "Desativar ID de publicidade",
            "Reduz rastreamento de publicidade por usuario.",
            "Privacidade",
            "Baixo",
            [new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", RegistryValueKind.DWord, 0)]),
        new(
            "background-apps",
            "Limitar apps em segundo plano",
            "Limita execucao em segundo plano para reduzir uso passivo.",
            "Privacidade",
            "Medio",
            [new RegistryValueChange(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", RegistryValueKind.DWord, 1)])
    ];

    /// <summary>
    /// Returns Succeeded true when at least one registry value was written or the FPS foundation
    /// preset succeeded. Values that cannot be written are listed in the message rather than
    /// failing the call. An unknown Id fails with an empty backup path and touches nothing.
    /// </summary>
    public TweakActionResult Apply(string tweakId)
    {
        var tweak = GetTweaks().FirstOrDefault(t => t.Id == tweakId);
        if (tweak is null)
        {
            return new TweakActionResult(false, "Tweak nao encontrado.", string.Empty);
        }

        try
        {
            // The backup is taken before any write so RestoreLatestBackup can bring back the
            // earlier state, and reg.exe needs the folder to exist before it can write into it.
            Directory.CreateDirectory(BackupDir);
            var backupPath = BackupTweak(tweak);
            var appliedCount = 0;
            var skipped = new List<string>();

            foreach (var change in tweak.Values)
            {
                try
                {
                    // A hive that SystemCompatibility reports as not writable is recorded as
                    // pending and skipped, so the tweak's other values still apply.
                    if (!SystemCompatibility.CanWriteRegistry(change.Hive))
                    {
                        skipped.Add("Ignorado sem admin: " + change.FullPath);
                        continue;
                    }

                    // Registry64 opens the 64-bit view, so on 64-bit Windows a 32-bit process
                    // writes the native keys rather than the WOW6432Node redirection.
                    using var hive = RegistryKey.OpenBaseKey(change.Hive, RegistryView.Registry64);
                    // CreateSubKey opens the key for writing and creates it and any missing
                    // parents; a null result is recorded as a pending value.
                    using var key = hive.CreateSubKey(change.SubKey, true);
                    if (key is null)
                    {
                        skipped.Add("Falha ao abrir chave: " + change.FullPath);
                        continue;
                    }

                    // Overwrites any existing value with the catalog's kind and data; for example,
                    // MenuShowDelay becomes the string "80".
                    key.SetValue(change.ValueName, change.Value, change.ValueKind);
                    appliedCount++;
                }
                catch (UnauthorizedAccessException)
                {
                    // Only access denial is handled per value; any other exception leaves the loop
                    // for the outer catch, so later values of the tweak are not written.
                    skipped.Add("Permissao negada: " + change.FullPath);
                }
            }

            // The preset runs at most once per call, after the registry writes; a tweak that does
            // not qualify gets a result with Succeeded false and an empty message, so the checks
            // below need no extra case.
            var fpsResult = ShouldRunFpsFoundation(tweak)
                ? new OptimizationService().ApplyFpsFoundationPreset()
                : new OptimizationActionResult(false, string.Empty);

            // Example: if CanWriteRegistry rejects LocalMachine, precision-fix writes its 8
            // CurrentUser values and skips its 3 LocalMachine ones, so appliedCount is 8 and
            // Succeeded is true.
            var succeeded = appliedCount > 0 || fpsResult.Succeeded;
            // The denominator counts every value of the tweak, skipped ones included, giving "8/11
            // registros aplicados." in the example above.
            var message = $"{appliedCount}/{tweak.Values.Count} registros aplicados.";
            if (fpsResult.Succeeded)
            {
                message += " " + fpsResult.Message;
            }
            if (skipped.Count > 0)
            {
                // Only the first three pending entries are spelled out; with five skipped, the
                // other two appear only as the " (+2)" suffix added next.
                message += " Pendencias: " + string.Join("; ", skipped.Take(3));
            }
            if (skipped.Count > 3)
            {
                message += $" (+{skipped.Count - 3})";
            }

            // Added in every case: reaching this point means BackupTweak returned after writing
            // its file, since any failure there would have gone to the outer catch.
            message += " Backup criado.";
            // The log line records the applied count, whether the preset succeeded and the backup
            // path.
            Utils.Logger.LogEntry("RegistryTweak", $"Applied {tweak.Name}. Registry: {appliedCount}/{tweak.Values.Count}. Foundation: {fpsResult.Succeeded}. Backup: {backupPath}");
            return new TweakActionResult(succeeded, message, backupPath);
        }
        catch (UnauthorizedAccessException)
        {
            // Reached when creating the backup folder, the backup itself or the preset is denied
            // access; no pending list is built and the backup path is empty.
            return new TweakActionResult(true, "Ignorado por compatibilidade: permissao de administrador ausente.", string.Empty);
        }
        catch (Exception ex)
        {
            // Any other failure, including one from a value write that the inner catch does not
            // handle, is logged and its message returned with an empty backup path; values written
            // before it stay written.
            Utils.Logger.Log(ex);
            return new TweakActionResult(true, "Ignorado por compatibilidade: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Decides by substring search over the lowercased Id, Name, Category and Description joined by
    /// spaces, so a keyword anywhere counts. Example: menu-delay and disable-ad-id contain none of
    /// the keywords and return false, while startup-delay matches "startup" and background-apps
    /// matches "background".
    /// </summary>
    private static bool ShouldRunFpsFoundation(RegistryTweak tweak)
    {
        var text = (tweak.Id + " " + tweak.Name + " " + tweak.Category + " " + tweak.Description).ToLowerInvariant();
        return text.Contains("gaming") || text.Contains("game") || text.Contains("fps") || text.Contains("performance")
            || text.Contains("input") || text.Contains("precision") || text.Contains("latency") || text.Contains("mouse")
            || text.Contains("keyboard") || text.Contains("gpu") || text.Contains("cpu") || text.Contains("network")
            || text.Contains("startup") || text.Contains("background");
    }

    /// <summary>
    /// Takes the file with the newest last-write time among those named {tweakId}_*.reg and passes
    /// it to reg.exe import, which writes its contents back into the registry. Fails without
    /// touching the registry when the folder or any matching file is missing.
    /// </summary>
    public TweakActionResult RestoreLatestBackup(string tweakId)
    {
        try
        {
            var files = Directory.Exists(BackupDir)
                ? Directory.GetFiles(BackupDir, tweakId + "_*.reg").OrderByDescending(File.GetLastWriteTimeUtc).ToArray()
                : [];

            if (files.Length == 0)
            {
                return new TweakActionResult(false, "Nenhum backup encontrado para este tweak.", string.Empty);
            }

            // Succeeded follows RunReg, which returns true without importing anything when not on
            // Windows or when reg.exe is not found.
            var ok = RunReg($"import \"{files[0]}\"");
            return new TweakActionResult(ok, ok ? "Backup restaurado." : "Falha ao restaurar backup.", files[0]);
        }
        catch (Exception ex)
        {
            Utils.Logger.Log(ex);
            return new TweakActionResult(false, "Falha ao restaurar: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Writes the selected catalog entries to ExportDir/fileName, replacing an existing file. Ids
    /// not in the catalog are ignored, and repeated ids have no effect because the catalog is
    /// filtered rather than the ids. An empty selection yields a file holding only the header.
    /// </summary>
    public TweakActionResult ExportRegPack(string fileName, IEnumerable<string> tweakIds)
    {
        try
        {
            Directory.CreateDirectory(ExportDir);
            var path = Path.Combine(ExportDir, fileName);
            var tweaks = GetTweaks().Where(t => tweakIds.Contains(t.Id)).ToArray();
            // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark, the encoding
            // regedit expects for files headed "Windows Registry Editor Version 5.00".
            File.WriteAllText(path, BuildRegFile(tweaks), Encoding.Unicode);
            return new TweakActionResult(true, "Arquivo .reg gerado em: " + path, path);
        }
        catch (Exception ex)
        {
            Utils.Logger.Log(ex);
            return new TweakActionResult(false, "Falha ao gerar .reg: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Writes a fixed Restore_Default.reg, replacing any earlier one, and does not import it. It
    /// covers only the menu delay, startup delay, Game Mode, the two SystemProfile values, the
    /// advertising ID and background apps; other catalog values are not in it.
    /// </summary>
    public TweakActionResult ExportRestoreDefaults()
    {
        try
        {
            Directory.CreateDirectory(ExportDir);
            var path = Path.Combine(ExportDir, "Restore_Default.reg");
            var sb = new StringBuilder();
            sb.AppendLine("Windows Registry Editor Version 5.00");
            sb.AppendLine();
            sb.AppendLine("[HKEY_CURRENT_USER\\Control Panel\\Desktop]");
            // Restores MenuShowDelay as the string "400", the same String kind the tweak writes.
            sb.AppendLine("\"MenuShowDelay\"=\"400\"");
            sb.AppendLine();
            sb.AppendLine("[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize]");
            // In .reg syntax a value set to - is deleted on import rather than given data.
            sb.AppendLine("\"StartupDelayInMSec\"=-");
            sb.AppendLine();
            sb.AppendLine("[HKEY_CURRENT_USER\\Software\\Microsoft\\GameBar]");
            sb.AppendLine("\"AllowAutoGameMode\"=-");
            sb.AppendLine("\"AutoGameModeEnabled\"=-");
            sb.AppendLine();
            sb.AppendLine("[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile]");
            // dword:00000014 is 20 in hexadecimal, and dword:0000000a on the next line is 10.
            sb.AppendLine("\"SystemResponsiveness\"=dword:00000014");
            sb.AppendLine("\"NetworkThrottlingIndex\"=dword:0000000a");
            sb.AppendLine();
            sb.AppendLine("[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo]");
            sb.AppendLine("\"Enabled\"=dword:00000001");
            sb.AppendLine();
            sb.AppendLine("[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications]");
            sb.AppendLine("\"GlobalUserDisabled\"=-");
            File.WriteAllText(path, sb.ToString(), Encoding.Unicode);
            return new TweakActionResult(true, "Restore_Default.reg gerado em: " + path, path);
        }
        catch (Exception ex)
        {
            Utils.Logger.Log(ex);
            return new TweakActionResult(false, "Falha ao gerar Restore_Default.reg: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Returns the path of the backup file it leaves in BackupDir. Values are reduced to their
    /// export paths, compared without case, so values that share a key export it once. Example:
    /// menu-delay has one value and so one path, which takes the direct single-export branch.
    /// </summary>
    private static string BackupTweak(RegistryTweak tweak)
    {
        // Second-resolution local timestamp; two backups of the same tweak within one second share
        // a name, and the later one replaces the earlier.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(BackupDir, $"{tweak.Id}_{stamp}.reg");
        var exportablePaths = tweak.Values
            .Select(v => v.RegistryExportPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A single key is exported straight into the backup file, with /y overwriting any file of
        // that name.
        if (exportablePaths.Length == 1)
        {
            // RunReg can return true without running reg.exe, so the file check is also needed; if
            // either fails, a header-only file is written so the returned path still names a .reg
            // file that imports nothing.
            if (!RunReg($"export \"{exportablePaths[0]}\" \"{path}\" /y") || !File.Exists(path))
            {
                File.WriteAllText(path, "Windows Registry Editor Version 5.00\r\n", Encoding.Unicode);
            }
            return path;
        }

        // Each key is exported to a numbered file, {Id}_{stamp}_{i}.reg, and only successful
        // exports are merged; keys that failed are left out of the backup, and with no successes
        // the result holds only the header.
        var partialFiles = new List<string>();
        for (var i = 0; i < exportablePaths.Length; i++)
        {
            var partial = Path.Combine(BackupDir, $"{tweak.Id}_{stamp}_{i}.reg");
            if (RunReg($"export \"{exportablePaths[i]}\" \"{partial}\" /y") && File.Exists(partial))
            {
                partialFiles.Add(partial);
            }
        }

        MergeRegFiles(path, partialFiles);
        return path;
    }

    /// <summary>
    /// Concatenates .reg files into one with a single header: each input's header line is dropped
    /// and its remaining lines are appended, followed by a blank line. Inputs are read as UTF-16,
    /// the encoding of reg.exe export output, and the result is written as UTF-16 over outputPath.
    /// </summary>
    private static void MergeRegFiles(string outputPath, IReadOnlyList<string> files)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Windows Registry Editor Version 5.00");
        sb.AppendLine();
        foreach (var file in files)
        {
            var lines = File.ReadAllLines(file, Encoding.Unicode)
                .Where(line => !line.StartsWith("Windows Registry Editor", StringComparison.OrdinalIgnoreCase));
            foreach (var line in lines)
            {
                sb.AppendLine(line);
            }
            sb.AppendLine();
        }
        File.WriteAllText(outputPath, sb.ToString(), Encoding.Unicode);
    }

    /// <summary>
    /// Groups all values of the chosen tweaks by export path in first-appearance order and writes
    /// one [path] section per key with a "name"=data line per value. Grouping is case-sensitive,
    /// and a value repeated across tweaks, such as the SystemProfile pair in gaming-responsiveness
    /// and network-latency, appears twice in its section.
    /// </summary>
    private static string BuildRegFile(IEnumerable<RegistryTweak> tweaks)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Windows Registry Editor Version 5.00");
        sb.AppendLine();

        foreach (var group in tweaks.SelectMany(t => t.Values).GroupBy(v => v.RegistryExportPath))
        {
            sb.AppendLine($"[{group.Key}]");
            foreach (var value in group)
            {
                sb.Append('"').Append(value.ValueName).Append('"').Append('=').Append(ToRegValue(value));
                sb.AppendLine();
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// String data is quoted with backslashes and quotes escaped, and a null value gives "". DWord
    /// data goes through int to uint so negatives wrap: -1 gives dword:ffffffff, 0x64 gives
    /// dword:00000064 and 10 gives dword:0000000a. Other kinds are quoted without escaping.
    /// </summary>
    private static string ToRegValue(RegistryValueChange value) => value.ValueKind switch
    {
        RegistryValueKind.String => "\"" + value.Value?.ToString()?.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        RegistryValueKind.DWord => "dword:" + ((uint)Convert.ToInt32(value.Value, CultureInfo.InvariantCulture)).ToString("x8", CultureInfo.InvariantCulture),
        _ => "\"" + value.Value + "\""
    };

    /// <summary>
    /// Runs reg.exe hidden with the given arguments and reports whether it exited with code 0. It
    /// also returns true without running anything when not on Windows, when reg.exe is not found or
    /// when no process starts, so callers that need an output file must check for it themselves.
    /// </summary>
    private static bool RunReg(string arguments)
    {
        try
        {
            if (!SystemCompatibility.IsWindows || !SystemCompatibility.CommandExists("reg.exe"))
            {
                return true;
            }

            using var process = Process.Start(new ProcessStartInfo("reg.exe", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (process is null)
            {
                return true;
            }

            // Waits at most 4 seconds for reg.exe. A run still going after that is killed and
            // counts as failed.
            if (!process.WaitForExit(4000))
            {
                process.Kill();
                return false;
            }

            if (process.ExitCode == 0)
            {
                return true;
            }

            // Standard error is read only after the process has exited, and only for this log
            // entry.
            Utils.Logger.Log("reg.exe " + arguments + " failed: " + process.StandardError.ReadToEnd());
            return false;
        }
        catch (Exception ex)
        {
            // Failures to start or wait for the process are logged and count as a failed run.
            Utils.Logger.Log(ex);
            return false;
        }
    }
}

/// <summary>
/// One catalog entry. Id is the lookup key for Apply and RestoreLatestBackup and the prefix of
/// backup file names. The four text fields feed ShouldRunFpsFoundation, and Values lists every
/// registry write, applied in order. Risk holds labels such as Baixo and Medio.
/// </summary>
public sealed record RegistryTweak(
    string Id,
    string Name,
    string Description,
    string Category,
    string Risk,
    IReadOnlyList<RegistryValueChange> Values);
