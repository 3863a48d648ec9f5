using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class AppCatalogService
{
    public IReadOnlyList<ExternalApp> LoadDefault() =>
    [
        new("Steam", "Launcher", "Valve.Steam", "https://store.steampowered.com"),
        new("Epic Games Launcher", "Launcher", "EpicGames.EpicGamesLauncher", "https://store.epicgames.com"),
        new("Battle.net", "Launcher", "Blizzard.BattleNet", "https://www.blizzard.com/apps/battle.net/desktop"),
        new("EA app", "Launcher", "ElectronicArts.EADesktop", "https://www.ea.com/ea-app"),
        new("Ubisoft Connect", "Launcher", "Ubisoft.Connect", "https://www.ubisoft.com/ubisoft-connect"),
        new("GOG Galaxy", "Launcher", "GOG.Galaxy", "https://www.gog.com/galaxy"),
        new("Discord", "Comunicacao", "Discord.Discord", "https://discord.com"),
        new("OBS Studio", "Gravacao", "OBSProject.OBSStudio", "https://obsproject.com"),
        new("MSI Afterburner", "Monitoramento", "Guru3D.Afterburner", "https://www.msi.com/Landing/afterburner"),
        new("HWiNFO", "Monitoramento", "REALiX.HWiNFO", "https://www.hwinfo.com"),
        new("CPU-Z", "Monitoramento", "CPUID.CPU-Z", "https://www.cpuid.com/softwares/cpu-z.html"),
        new("GPU-Z", "Monitoramento", "TechPowerUp.GPU-Z", "https://www.techpowerup.com/gpuz/"),
        new("7-Zip", "Utilitarios", "7zip.7zip", "https://www.7-zip.org")
    ];

    /// <summary>
    /// Runs winget for the app and returns its output, or the skip message where winget cannot
    /// run. Blocks until winget ends, so callers run it off the UI thread.
    /// </summary>
    public string Install(ExternalApp app)
    {
        if (!SystemCompatibility.IsWindows) return SystemCompatibility.CompatibleSkip("winget so roda no Windows.");
        if (!SystemCompatibility.CommandExists("winget")) return SystemCompatibility.CompatibleSkip("winget nao encontrado.");
        try
        {
            var (exitCode, output) = ProcessRunner.Run("winget", $"install --id {app.WingetId} -e", TimeSpan.FromMinutes(15));
            return (exitCode == 0 ? app.Name + " instalado." : "winget terminou com codigo " + exitCode + ".") + Environment.NewLine + output;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return "Falha ao instalar " + app.Name + ": " + ex.Message;
        }
    }
}
