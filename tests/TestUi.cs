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
        UsePump();
        var form = new Form { Width = 1200, Height = 800, ShowInTaskbar = false };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static void Click(Control button)
    {
        UsePump();
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, [EventArgs.Empty]);
    }

    /// <summary>
    /// In place of xunit's context: the page's awaits resume on this thread while WaitUntil pumps,
    /// as they do on the app's UI thread.
    /// </summary>
    private static void UsePump()
    {
        ThreadPool.SetMinThreads(64, 64);
        if (SynchronizationContext.Current is not Pump) SynchronizationContext.SetSynchronizationContext(new Pump());
    }

    private sealed class Pump : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

        public void Drain()
        {
            while (_queue.TryDequeue(out var work)) work.Callback(work.State);
        }
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 20000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            (SynchronizationContext.Current as Pump)?.Drain();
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
