using System.Diagnostics;

namespace Optimizer.Utils;

internal static class ProcessRunner
{
    /// <summary>
    /// Runs a console command without a window and with its input closed, so a prompt cannot wait
    /// forever. Returns the exit code and stdout followed by stderr; past the timeout the process
    /// tree is killed and TimeoutException is thrown.
    /// </summary>
    public static (int ExitCode, string Output) Run(string fileName, string arguments, TimeSpan timeout)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException(fileName + " nao iniciou.");
        process.StandardInput.Close();
        // Both pipes are drained while waiting, so a child filling one cannot block its exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { process.Kill(true); } catch (Exception ex) { Logger.Log(ex); }
            throw new TimeoutException(fileName + " excedeu o tempo limite.");
        }
        return (process.ExitCode, (output.Result + Environment.NewLine + error.Result).Trim());
    }
}
