using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Optimizer;

public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

/// <summary>
/// The newer .NET members the app calls that net48 lacks and the Polyfill package does not supply.
/// </summary>
internal static class Net48Compat
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        /// <summary>net48 has only system DPI awareness to offer; other modes are reported as not set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (mode != HighDpiMode.SystemAware || !OperatingSystem.IsWindows()) return false;
            try { return SetProcessDPIAware(); }
            catch { return false; }
        }
    }

    extension(Environment)
    {
        /// <summary>Milliseconds since the system started, without the 49-day wrap of TickCount.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("oldValue is empty.", nameof(oldValue));
            var builder = new StringBuilder(text.Length);
            var start = 0;
            int index;
            while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                builder.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return builder.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(RSA rsa)
    {
        /// <summary>Imports a PEM public key (SubjectPublicKeyInfo or PKCS#1).</summary>
        public void ImportFromPem(ReadOnlySpan<char> input)
        {
            using var reader = new StringReader(input.ToString());
            var key = new PemReader(reader).ReadObject() as RsaKeyParameters
                ?? throw new CryptographicException("PEM sem chave RSA.");
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
        }
    }

    extension(TextBox textBox)
    {
        /// <summary>
        /// Shown over the box while it is empty and unfocused; Text is never changed. A click on it
        /// focuses the box.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var label) ? label.Text : string.Empty;
            set
            {
                if (!Placeholders.TryGetValue(textBox, out var label))
                {
                    label = new PlaceholderLabel { Dock = DockStyle.Fill, ForeColor = Color.Gray, Cursor = Cursors.IBeam, BackColor = Color.Transparent };
                    label.Click += (_, _) => textBox.Focus();
                    textBox.Controls.Add(label);
                    void Refresh(object? sender, EventArgs e)
                    {
                        label.BackColor = textBox.BackColor;
                        label.Font = textBox.Font;
                        label.Visible = textBox.TextLength == 0 && !textBox.Focused;
                    }
                    textBox.TextChanged += Refresh;
                    textBox.GotFocus += Refresh;
                    textBox.LostFocus += Refresh;
                    textBox.BackColorChanged += Refresh;
                    textBox.FontChanged += Refresh;
                    Placeholders.Add(textBox, label);
                    Refresh(null, EventArgs.Empty);
                }
                label.Text = value ?? string.Empty;
            }
        }
    }

    /// <summary>Draws its one line even where the box is shorter than a Label's own line box.</summary>
    private sealed class PlaceholderLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}
