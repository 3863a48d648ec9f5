using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Optimizer.Tests;

/// <summary>Reaches a page's private controls and runs its message loop, as a user's click would.</summary>
internal static class TestUi
{
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(owner)!;

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>Shows the control in a form so Load runs, then pumps messages until the condition holds.</summary>
    public static Form Host(Control page)
    {
        UseUiContext();
        var form = new Form { Width = 1200, Height = 800, ShowInTaskbar = false };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static void Click(Control button)
    {
        UseUiContext();
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, [EventArgs.Empty]);
    }

    private static readonly FieldInfo? InvokeControl =
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// In place of xunit's context, WinForms' own, as on the app's UI thread: the page's awaits
    /// resume here while WaitUntil pumps. Mono's WinForms context posts through one static control
    /// bound to the thread that made it, and xunit may move tests to another thread, so that control
    /// is made again on this one.
    /// </summary>
    public static void UseUiContext()
    {
        ThreadPool.SetMinThreads(64, 64);
        if (InvokeControl?.GetValue(null) is Control { InvokeRequired: true })
        {
            var control = new Control();
            control.CreateControl();
            InvokeControl.SetValue(null, control);
        }
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 20000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return condition();
    }

    /// <summary>
    /// Answers every modal dialog (MessageBox included) that opens while the result is alive by
    /// clicking its button whose DialogResult matches; the dialogs' titles and texts are kept in Seen.
    /// </summary>
    public static DialogAnswerer Answer(DialogResult answer) => new(answer);

    public sealed class DialogAnswerer : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        public List<string> Seen { get; } = [];

        public DialogAnswerer(DialogResult answer)
        {
            _timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Seen.Add(form.Text + ": " + string.Join(" ", All(form).OfType<Label>().Select(l => l.Text).Concat(AllText(form))));
                    var button = All(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == answer);
                    if (button is not null) button.PerformClick();
                    else { form.DialogResult = answer; form.Close(); }
                }
            };
            _timer.Start();
        }

        private static IEnumerable<string> AllText(Form form) =>
            form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) is string text ? [text] : [];

        public void Dispose() => _timer.Dispose();
    }
}
