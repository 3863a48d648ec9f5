/*
 * Starts the Windows Forms UI. It applies the visual settings, lets the release guard veto the
 * launch, refuses a second running instance through a named mutex, installs three process-wide
 * exception handlers, and then runs the main form until it closes. The order matters: the visual
 * and exception-mode settings must be in place before any window exists, and the mutex must stay
 * held for the whole Application.Run call. Each failure path ends in a log entry and, where
 * possible, a message box, and each is wrapped so a failing dialog cannot throw again.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using Microsoft.Win32;
namespace Optimizer
{
    internal static partial class Program
    {
        private static void RunApplication()
        {
            // Runs first because these WinForms settings only take effect, or are only allowed,
            // before the first window is created, and the guard's message box below already uses
            // them.
            ApplicationConfiguration.Initialize();
            Utils.Logger.Log("Application starting");

            // Gate launch with protection guard
            string protectionError;
            if (!Optimizer.Security.ReleaseGuard.ValidateLaunch(out protectionError))
            {
                // A refused launch shows the guard's own error text and returns before the mutex
                // is created, so it never blocks a later instance.
                try { MessageBox.Show(protectionError, "LanvoTo - Protecao", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch {}
                return;
            }

            // Single-instance protection
            bool createdNew;
            var mutexName = "Global\\OPTIMIZER_SINGLE_INSTANCE_MUTEX_3F1A";
            // Owns the mutex on creation, and createdNew is false when another process already
            // holds this name; the Global prefix makes that check span every user session. The
            // using declaration keeps the mutex alive until this method returns after
            // Application.Run.
            using var mutex = new Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                try { Utils.Logger.Log("Another instance detected, exiting."); } catch {}
                try { MessageBox.Show("Uma instancia do LanvoTo ja esta em execucao.", "LanvoTo", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch {}
                return;
            }

            // Enable global exception handling so the app doesn't silently crash
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Because of the CatchException mode above, UI-thread exceptions arrive here instead
            // of ending the process, and the app keeps running after the dialog.
            Application.ThreadException += (s, e) =>
            {
                try { Utils.Logger.Log(e.Exception); } catch {}
                try { MessageBox.Show("Erro inesperado: " + e.Exception.Message, "LanvoTo - Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch {}
            };

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject need not be an Exception, so a placeholder exception is logged
                // in place of null.
                try { Utils.Logger.Log((e.ExceptionObject as Exception) ?? new Exception("Unhandled exception")); } catch {}
                try { MessageBox.Show("Erro critico: " + (e.ExceptionObject as Exception)?.Message, "LanvoTo - Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch {}
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                try { Utils.Logger.Log(e.Exception); } catch {}
                // Marking the exception observed keeps an unobserved faulted task from escalating;
                // these are only logged, with no dialog.
                try { e.SetObserved(); } catch {}
            };

            try
            {
                // The inner handler covers building the main form and the message loop; the outer
                // one is a last guard for anything that escapes the inner catch.
                try
                {
                    Utils.Logger.Log("Creating MainForm");
                    var main = new Forms.MainForm();
                    Utils.Logger.Log("MainForm created, entering Application.Run");
                    Application.Run(main);
                    Utils.Logger.Log("Application.Run returned");
                }
                catch (Exception ex)
                {
                    Utils.Logger.Log(ex);
                    try { MessageBox.Show("Falha ao iniciar a aplicacao: " + ex.Message, "LanvoTo", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch {}
                }
            }
            catch (Exception fatal)
            {
                try { Utils.Logger.Log(fatal); } catch {}
                try { MessageBox.Show("Erro critico ao iniciar: " + fatal.Message, "LanvoTo", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch {}
            }
        }
    }
}

namespace Optimizer
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
