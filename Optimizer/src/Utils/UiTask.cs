/*
 * Runs async UI work without awaiting it. RunAsync logs any exception and shows an error box on
 * the owner's thread while the owner is alive. ConfirmRisky asks before risky actions only when
 * the saved setting requires it.
 */
using System.Windows.Forms;

namespace Optimizer.Utils;

public static class UiTask
{
    public static void FireAndForget(Func<Task> action, Control? owner = null)
    {
        // The task is discarded, and exceptions from action never reach the caller because
        // RunAsync catches them.
        _ = RunAsync(action, owner);
    }

    private static async Task RunAsync(Func<Task> action, Control? owner)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);

            try
            {
                if (owner is null || owner.IsDisposed || owner.Disposing)
                {
                    return;
                }

                // After the await, code may be running on another thread. BeginInvoke posts the
                // message box to the owner's UI thread without blocking.
                if (owner.InvokeRequired)
                {
                    owner.BeginInvoke(new Action(() => ShowError(ex)));
                    return;
                }

                ShowError(ex);
            }
            catch
            {
                // Evita qualquer excecao ao reportar uma task de fundo.
            }
        }
    }

    /// <summary>
    /// Asks before a risky action while AppSettings.ConfirmRiskyOptimizations is on; true when it
    /// may run.
    /// </summary>
    public static bool ConfirmRisky(string question) =>
        !new Optimizer.Services.AppSettingsService().Load().ConfirmRiskyOptimizations
        || MessageBox.Show(question, "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    private static void ShowError(Exception ex)
    {
        MessageBox.Show(
            "A otimizacao falhou, mas o app continuou aberto: " + ex.Message,
            UIConstants.AppName + " - Erro",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
