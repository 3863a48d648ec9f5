/*
 * Writes a fixed batch script for the chosen kind into a per-user folder, then runs it hidden
 * through cmd.exe. RunScriptAsync calls WriteScript, collects stdout and stderr, and reports
 * success from the exit code. It turns any exception into a failed result instead of rethrowing
 * it.
 */
using System.Diagnostics;
using System.IO;
using Optimizer.Utils;
using System.Text;

namespace Optimizer.Services;

public sealed class ScriptEngineService
{
    private static readonly string ScriptDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "scripts");

    public async Task<ScriptRunResult> RunScriptAsync(ScriptKind kind)
    {
        try
        {
            Directory.CreateDirectory(ScriptDir);
            var path = WriteScript(kind);
            // The path is quoted so folders with spaces survive cmd's parsing.
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + path + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            });
            if (process is null) return new ScriptRunResult(false, "Falha ao iniciar script.", path);
            // Both reads start before waiting for exit, so a process that fills one pipe buffer
            // can't stall waiting for it to be drained.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Stdout comes first, then stderr, not interleaved in the order written.
            var output = await outputTask + await errorTask;
            var succeeded = process.ExitCode == 0;
            Logger.LogEntry("ScriptEngine", $"{kind} exit={process.ExitCode}");
            // Blank output becomes a fixed completion message; otherwise it is trimmed.
            return new ScriptRunResult(succeeded, string.IsNullOrWhiteSpace(output) ? "Script concluido." : output.Trim(), path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            // The path is empty here even if the script file was already written.
            return new ScriptRunResult(false, $"Falha ao executar script: {ex.Message}", string.Empty);
        }
    }

    public string WriteScript(ScriptKind kind)
    {
        Directory.CreateDirectory(ScriptDir);
        // Kinds without a case share Script.bat and get GetScript's placeholder body.
        var fileName = kind switch
        {
            ScriptKind.CleanSystem => "Clean_System.bat",
            ScriptKind.RepairWindows => "Repair_Windows.bat",
            ScriptKind.NetworkOptimizer => "Network_Optimizer.bat",
            _ => "Script.bat"
        };
        var path = Path.Combine(ScriptDir, fileName);
        // The file is overwritten on each call; ASCII encoding turns any non-ASCII character into
        // '?'.
        File.WriteAllText(path, GetScript(kind), Encoding.ASCII);
        return path;
    }

    private static string GetScript(ScriptKind kind) => kind switch
    {
        ScriptKind.CleanSystem => """
@echo off
chcp 65001 >nul
echo LanvoTo - Clean System
echo Limpando temporarios do usuario...
del /q /f "%TEMP%\*" 2>nul
for /d %%D in ("%TEMP%\*") do rd /s /q "%%D" 2>nul
echo Limpando cache Windows Temp...
del /q /f "%WINDIR%\Temp\*" 2>nul
echo Limpando lixeira...
powershell -NoProfile -Command "Clear-RecycleBin -Force -ErrorAction SilentlyContinue"
echo Limpeza concluida.
""",
        ScriptKind.RepairWindows => """
@echo off
chcp 65001 >nul
echo LanvoTo - Repair Windows
echo Verificando arquivos do sistema...
sfc /scannow
echo Executando DISM RestoreHealth...
DISM /Online /Cleanup-Image /RestoreHealth
echo Reparacao finalizada. Reinicie se alguma correcao foi aplicada.
""",
        ScriptKind.NetworkOptimizer => """
@echo off
chcp 65001 >nul
echo LanvoTo - Network Optimizer
echo Limpando DNS...
ipconfig /flushdns
echo Resetando Winsock...
netsh winsock reset
echo Resetando TCP/IP...
netsh int ip reset
echo Renovando conexao...
ipconfig /release
ipconfig /renew
echo Rede otimizada. Reinicie para concluir resets profundos.
""",
        _ => "@echo off\r\necho Script vazio.\r\n"
    };
}

/// <summary>
/// Path is the written script, or empty when an exception occurred.
/// </summary>
public readonly record struct ScriptRunResult(bool Succeeded, string Output, string Path);
