/*
 * Holds the dark visual theme: persisted theme preferences, a fixed colour palette, font
 * factories, GDI+ painting helpers for panels and rounded outlines, owner-draw styling for lists,
 * and factories for recurring page pieces such as headers, cards and action buttons. ThemeManager
 * loads its settings from a JSON file in the user's roaming application-data folder the first time
 * the type is touched, and writes them back on every change, raising ThemeChanged after each
 * successful write. The drawing helpers share RoundedRect for their outlines, and the card
 * factories paint through DrawPremiumPanel in their Paint handlers. ApplyRecursive recolours an
 * existing control tree in place.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Optimizer.Utils
{
    /// <summary>
    /// Theme preferences stored as JSON; the initializers are the values used for a missing or
    /// unreadable file and for any property absent from the JSON.
    /// </summary>
    public class ThemeSettings
    {
        public bool Particles { get; set; } = true;
        public int AnimSpeed { get; set; } = 40;
    }

    public static class ThemeManager
    {
        /// <summary>
        /// The same Optimizer folder under roaming application data that also holds the Logger's
        /// logs subfolder.
        /// </summary>
        private static readonly string SettingsPath = 
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
        private static readonly string SettingsFile = Path.Combine(SettingsPath, "theme.json");

        public static ThemeSettings Settings { get; private set; } = new ThemeSettings();
        
        /// <summary>
        /// Raised only from Save, after the file has been written; a failed write raises nothing.
        /// </summary>
        public static event Action ThemeChanged;

        /// <summary>
        /// Any access to the type, including subscribing to ThemeChanged, runs this first, so the
        /// Save during a first-run Load fires ThemeChanged with no handlers attached yet.
        /// </summary>
        static ThemeManager()
        {
            Load();
        }

        /// <summary>
        /// Creates the folder, then either writes fresh defaults when no file exists or
        /// deserializes the file. A JSON literal null yields defaults, and any exception, such as
        /// malformed JSON or an I/O error, also leaves defaults in memory without rewriting the
        /// file.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!Directory.Exists(SettingsPath))
                {
                    Directory.CreateDirectory(SettingsPath);
                }

                if (!File.Exists(SettingsFile))
                {
                    Settings = new ThemeSettings();
                    Save();
                    return;
                }

                var json = File.ReadAllText(SettingsFile);
                Settings = System.Text.Json.JsonSerializer.Deserialize<ThemeSettings>(json) ?? new ThemeSettings();
            }
            catch
            {
                Settings = new ThemeSettings();
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current Settings; exceptions are swallowed, so a
        /// failed write is silent and ThemeChanged is skipped.
        /// </summary>
        public static void Save()
        {
            try
            {
                if (!Directory.Exists(SettingsPath))
                {
                    Directory.CreateDirectory(SettingsPath);
                }

                var json = System.Text.Json.JsonSerializer.Serialize(Settings);
                File.WriteAllText(SettingsFile, json);
                ThemeChanged?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The updater edits the live Settings object before saving. If it throws partway, the
        /// edits made so far stay in memory but are not saved, and no event fires.
        /// </summary>
        public static void Update(Action<ThemeSettings> updater)
        {
            try
            {
                updater(Settings);
                Save();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Comes from UIConstants, so the accent colour is fixed there and is not part of the saved
        /// settings.
        /// </summary>
        public static Color AccentColor => UIConstants.AccentColor;
        
        public static Color GetRgbColor()
        {
            return AccentColor;
        }
        
        public static Color GetAnimatedRgb(Color baseColor, int offsetMs = 0)
        {
            return baseColor;
        }
    }

    public static class FensavanTheme
    {
        /// <summary>
        /// Opaque RGB colours. Background, Shell, Surface, Field and Elevated step up slightly in
        /// brightness for layered surfaces, and Text, MutedText and SubtleText step down for text
        /// of decreasing emphasis.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(6, 9, 14);
        public static readonly Color Shell = Color.FromArgb(8, 13, 20);
        public static readonly Color Surface = Color.FromArgb(10, 14, 20);
        public static readonly Color Elevated = Color.FromArgb(16, 21, 29);
        public static readonly Color Field = Color.FromArgb(13, 18, 26);
        public static readonly Color Border = Color.FromArgb(55, 66, 78);
        public static readonly Color BorderSoft = Color.FromArgb(35, 44, 55);
        public static readonly Color Accent = Color.FromArgb(92, 178, 255);
        public static readonly Color AccentHover = Color.FromArgb(132, 204, 255);
        public static readonly Color AccentBlue = Color.FromArgb(58, 143, 220);
        public static readonly Color Warning = Color.FromArgb(236, 177, 78);
        public static readonly Color Danger = Color.FromArgb(226, 80, 88);
        public static readonly Color Text = Color.FromArgb(255, 255, 255);
        public static readonly Color MutedText = Color.FromArgb(188, 197, 206);
        public static readonly Color SubtleText = Color.FromArgb(139, 153, 166);
        public static readonly Color AccentSecondary = Color.FromArgb(132, 204, 255);

        /// <summary>
        /// Aliases of the palette above; GlassShadow has alpha 0, so it is fully transparent.
        /// </summary>
        public static readonly Color GlassDark = Surface;
        public static readonly Color GlassDarkDeep = Elevated;
        public static readonly Color GlassBorder = Border;
        public static readonly Color GlassShadow = Color.FromArgb(0, 0, 0, 0);
        /// <summary>
        /// Expression-bodied, so each read builds the colour anew, though the values are constant.
        /// </summary>
        public static Color ButtonHover => Color.FromArgb(18, 27, 39);
        public static Color ButtonPressed => Color.FromArgb(36, 97, 150);
        public static Color ButtonActive => Color.FromArgb(42, 126, 196);

        /// <summary>
        /// Each font helper returns a new Font that the caller owns and disposes, as the painting
        /// code here does with using; the four helpers differ only in family and default style.
        /// </summary>
        public static Font FontDisplay(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        public static Font FontTitle(float size, FontStyle style = FontStyle.Bold)
        {
            return new Font("Segoe UI", size, style);
        }

        public static Font FontBody(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        public static Font FontMono(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Cascadia Mono", size, style);
        }

        public static void FillAppBackground(Graphics graphics, Rectangle rect)
        {
            // Returns early on a zero or negative size; otherwise fills a 90-degree gradient from
            // a slightly lighter tone at the top down to Background.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            using var brush = new LinearGradientBrush(
                rect,
                Color.FromArgb(7, 12, 18),
                Background,
                90f);
            graphics.FillRectangle(brush, rect);
        }

        /// <summary>
        /// The radius is capped at 8 whatever is passed. The title sits 18 px in and 14 px down in
        /// a 24 px strip and is ellipsized to the width less both margins. The anti-alias mode is
        /// set on the caller's Graphics and left set.
        /// </summary>
        public static void DrawGlassPanel(Graphics graphics, Rectangle rect, int radius, string title = null, int titleSize = 10)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            radius = Math.Min(radius, 8);
            using var path = RoundedRect(rect, radius);
            using var fill = new SolidBrush(Surface);
            using var stroke = new Pen(BorderSoft, 1f);
            if (path.PointCount > 0)
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(stroke, path);
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                using var titleFont = FontTitle(titleSize);
                TextRenderer.DrawText(
                    graphics,
                    title,
                    titleFont,
                    new Rectangle(rect.Left + 18, rect.Top + 14, rect.Width - 36, 24),
                    Text,
                    TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Fills a rounded card with a top-to-bottom gradient, lighter when hover is set, outlines
        /// it in a half-opaque accent or a neutral grey, then draws a short accent stripe just
        /// inside the top edge.
        /// </summary>
        public static void DrawPremiumPanel(Graphics graphics, Rectangle rect, int radius = 8, bool hover = false, bool accent = false)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedRect(rect, radius);
            var top = hover ? Color.FromArgb(19, 28, 40) : Color.FromArgb(16, 21, 29);
            var bottom = hover ? Color.FromArgb(10, 15, 23) : Color.FromArgb(9, 13, 19);
            using var brush = new LinearGradientBrush(rect, top, bottom, 90f);
            using var border = new Pen(accent ? Color.FromArgb(150, Accent) : Color.FromArgb(66, 78, 92), 1f);
            graphics.FillPath(brush, path);
            graphics.DrawPath(border, path);

            // Stripe length is capped at 118 px for accent cards and 54 px otherwise, and it
            // shrinks on narrow cards. A 100 px accent card gives min(76, 118) = 76; at 24 px wide
            // or less the length is zero or negative and no stripe is drawn.
            var lineWidth = accent ? Math.Min(rect.Width - 24, 118) : Math.Min(rect.Width - 24, 54);
            if (lineWidth > 0)
            {
                using var linePen = new Pen(Color.FromArgb(accent ? 150 : 70, Accent), 1.5f);
                graphics.DrawLine(
                    linePen,
                    rect.Left + 12,
                    rect.Top + 1,
                    rect.Left + 12 + lineWidth,
                    rect.Top + 1);
            }
        }

        /// <summary>
        /// Switches the list to owner drawing and attaches three handlers. Headers get a gradient,
        /// a border and bold muted text; DrawItem paints only the row background; DrawSubItem
        /// paints each cell's text on top of it. Calling this twice on one list attaches every
        /// handler twice.
        /// </summary>
        public static void StyleListView(ListView listView)
        {
            listView.BackColor = Field;
            listView.ForeColor = Text;
            listView.BorderStyle = BorderStyle.None;
            listView.FullRowSelect = true;
            listView.GridLines = false;
            listView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listView.HideSelection = false;
            listView.Font = FontBody(8.4f);
            listView.OwnerDraw = true;
            listView.DrawColumnHeader += (_, e) =>
            {
                using var headerBrush = new LinearGradientBrush(e.Bounds, Color.FromArgb(18, 27, 39), Color.FromArgb(10, 14, 20), 90f);
                using var borderPen = new Pen(BorderSoft);
                e.Graphics.FillRectangle(headerBrush, e.Bounds);
                e.Graphics.DrawRectangle(borderPen, e.Bounds);
                using var headerFont = FontBody(7.8f, FontStyle.Bold);
                TextRenderer.DrawText(
                    e.Graphics,
                    e.Header?.Text ?? string.Empty,
                    headerFont,
                    new Rectangle(e.Bounds.Left + 8, e.Bounds.Top, e.Bounds.Width - 12, e.Bounds.Height),
                    MutedText,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            listView.DrawItem += (_, e) =>
            {
                if (e.Item == null) return;
                // Selected rows get a blue fill; otherwise even indices use Field and odd ones a
                // slightly lighter tone, giving alternating stripes.
                using var rowBrush = new SolidBrush(e.Item.Selected ? Color.FromArgb(24, 74, 116) : (e.ItemIndex % 2 == 0 ? Field : Color.FromArgb(15, 22, 32)));
                e.Graphics.FillRectangle(rowBrush, e.Bounds);
            };
            listView.DrawSubItem += (_, e) =>
            {
                // Selected rows force white text; otherwise the subitem's own ForeColor is kept,
                // so callers can colour individual cells.
                var color = e.Item?.Selected == true ? Text : (e.SubItem?.ForeColor ?? Text);
                TextRenderer.DrawText(
                    e.Graphics,
                    e.SubItem?.Text ?? string.Empty,
                    listView.Font,
                    new Rectangle(e.Bounds.Left + 8, e.Bounds.Top, e.Bounds.Width - 12, e.Bounds.Height),
                    color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
        }

        /// <summary>
        /// Draws fixed 30 px rows by hand, with the same selection and stripe colours as the list
        /// view. IntegralHeight is off so the box can take any height rather than snapping to whole
        /// rows.
        /// </summary>
        public static void StyleListBox(ListBox listBox)
        {
            listBox.BackColor = Field;
            listBox.ForeColor = Text;
            listBox.BorderStyle = BorderStyle.None;
            listBox.IntegralHeight = false;
            listBox.ItemHeight = 30;
            listBox.DrawMode = DrawMode.OwnerDrawFixed;
            listBox.Font = FontBody(8.4f, FontStyle.Bold);
            listBox.DrawItem += (_, e) =>
            {
                // Index is -1 when the box draws with no item, for example when an empty list gets
                // focus, and there is nothing to paint then.
                if (e.Index < 0) return;
                var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using var rowBrush = new SolidBrush(selected ? Color.FromArgb(24, 74, 116) : (e.Index % 2 == 0 ? Field : Color.FromArgb(15, 22, 32)));
                e.Graphics.FillRectangle(rowBrush, e.Bounds);
                var text = listBox.Items[e.Index]?.ToString() ?? string.Empty;
                var color = selected ? Text : MutedText;
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    listBox.Font,
                    new Rectangle(e.Bounds.Left + 12, e.Bounds.Top, e.Bounds.Width - 18, e.Bounds.Height),
                    color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
        }

        public static void StyleTextBox(TextBox textBox, bool mono = false)
        {
            textBox.BackColor = Field;
            textBox.ForeColor = Text;
            textBox.BorderStyle = BorderStyle.None;
            // Assigns a new Font on every call: a fixed-width face at 8.8 pt when mono is set,
            // otherwise 9 pt Segoe UI.
            textBox.Font = mono
                ? new Font("Cascadia Mono", 8.8f, FontStyle.Regular)
                : new Font("Segoe UI", 9f, FontStyle.Regular);
        }

        /// <summary>
        /// Builds a closed outline from four quarter arcs. The diameter is twice the radius,
        /// clamped so a corner never exceeds half the shorter side and the radius never drops below
        /// 1. A 100×40 rectangle with radius 8 gives diameter 16, while a 10×3 rectangle gives
        /// min(8, 3/2 = 1) = 1, so diameter 2. Width and height shrink by one first so the right
        /// and bottom arcs lie on the last pixel inside the rectangle, where a 1 px pen is not
        /// clipped. An empty rectangle yields an empty path.
        /// </summary>
        internal static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            if (rect.Width <= 0 || rect.Height <= 0) return path;
            int diameter = Math.Max(1, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2)) * 2;
            rect.Width -= 1;
            rect.Height -= 1;
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>A page's title in the display font over its muted subtitle.</summary>
        public static Control PageHeader(string title, string subtitle)
        {
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Background };
            // Two fixed rows, 44 px for the title and 28 px for the subtitle, so the header needs
            // about 72 px of height from its parent.
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            header.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = Text, Font = FontDisplay(20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            header.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Fill, ForeColor = MutedText, Font = new Font("Segoe UI Semilight", 8.8f), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 1);
            return header;
        }

        /// <summary>A premium card titled at its top, holding content on the field colour.</summary>
        public static Panel Frame(string title, Control content)
        {
            // The top padding of 34 leaves room for the title painted at y 9 in an 18 px strip, so
            // the docked content starts below it.
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 34, 12, 12), BackColor = Background, Margin = new Padding(0, 0, 10, 8) };
            panel.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width and height less one keep the 1 px outline inside the panel's client area.
                DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8);
                using var titleFont = FontBody(8.3f, FontStyle.Bold);
                TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(12, 9, panel.Width - 24, 18), Text, TextFormatFlags.EndEllipsis);
            };
            content.BackColor = Field;
            panel.Controls.Add(content);
            return panel;
        }

        /// <summary>A premium card with its muted title over one large value.</summary>
        public static Panel ValueCard(string title, Label value)
        {
            // Created once and held by the Paint handler for the panel's lifetime, unlike Frame,
            // which builds and disposes a font on every paint.
            var font = FontBody(8.3f, FontStyle.Bold);
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 30, 12, 8), BackColor = Background, Margin = new Padding(0, 4, 10, 8) };
            panel.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DrawPremiumPanel(e.Graphics, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8);
                TextRenderer.DrawText(e.Graphics, title, font, new Rectangle(12, 9, panel.Width - 24, 18), MutedText, TextFormatFlags.EndEllipsis);
            };
            panel.Controls.Add(value);
            return panel;
        }

        /// <summary>The large value a ValueCard holds.</summary>
        public static Label ValueLabel(string text = "--") => new() { Text = text, Dock = DockStyle.Fill, ForeColor = Text, BackColor = Color.Transparent, Font = FontTitle(12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

        /// <summary>The pages' action button.</summary>
        public static Optimizer.Controls.RoundedButton ActionButton(string text) => new()
        {
            Text = text,
            Width = 132,
            Height = 34,
            CornerRadius = UIConstants.ButtonCornerRadius,
            BaseColor = Field,
            HoverColor = ButtonHover,
            PressedColor = ButtonPressed,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 7.8f),
            Margin = new Padding(0, 0, 10, 0)
        };

        /// <summary>
        /// Walks the control tree depth-first and recolours each control in place. Transparent
        /// backgrounds first get Background for forms and user controls, or Surface for everything
        /// else. Then the first matching type branch applies, and forms and user controls always
        /// end on Background. FlowLayoutPanel and TableLayoutPanel derive from Panel, so they take
        /// the Panel branch.
        /// </summary>
        public static void ApplyRecursive(Control control)
        {
            if (control.BackColor.A == 0 || control.BackColor == Color.Empty)
            {
                control.BackColor = control is Form || control is UserControl ? Background : Surface;
            }

            if (control is Form || control is UserControl)
            {
                control.BackColor = Background;
            }
            else if (control is Panel p)
            {
                if (p.BackColor == SystemColors.Control || p.BackColor == Color.Empty) p.BackColor = Surface;
            }
            else if (control is Label l)
            {
                l.AutoEllipsis = true;
                // Only Gray and LightGray map to MutedText; any other label colour is overwritten
                // with Text, and the label ends up transparent even if the first step gave it
                // Surface.
                l.ForeColor = (l.ForeColor == Color.Gray || l.ForeColor == Color.LightGray) ? MutedText : Text;
                l.BackColor = Color.Transparent;
            }
            else if (control is TextBox tb)
            {
                tb.BackColor = Field;
                tb.ForeColor = Text;
                tb.BorderStyle = BorderStyle.None;
                // Multiline text boxes here, and rich text boxes below, lose their scroll bars.
                if (tb.Multiline) tb.ScrollBars = ScrollBars.None;
            }
            else if (control is RichTextBox rtb)
            {
                rtb.BackColor = Field;
                rtb.ForeColor = Color.FromArgb(220, 235, 242);
                rtb.BorderStyle = BorderStyle.None;
                rtb.ScrollBars = RichTextBoxScrollBars.None;
            }
            else if (control is ListView lv)
            {
                lv.BackColor = Field;
                lv.ForeColor = Text;
                lv.BorderStyle = BorderStyle.None;
            }
            else if (control is ListBox lb)
            {
                lb.BackColor = Field;
                lb.ForeColor = Text;
                lb.BorderStyle = BorderStyle.None;
                lb.IntegralHeight = false;
            }
            else if (control is CheckBox cb)
            {
                cb.ForeColor = Text;
                cb.BackColor = Color.Transparent;
            }

            foreach (Control child in control.Controls)
                ApplyRecursive(child);
        }
    }
}
