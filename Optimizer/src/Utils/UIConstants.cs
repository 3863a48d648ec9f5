using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Management;

namespace Optimizer.Utils
{
    /// <summary>
    /// Constantes de UI compartilhadas.
    /// </summary>
    public static class UIConstants
    {
        /// <summary>
        /// The name also appears in the title of the background-task error dialog in
        /// UiTask.ShowError.
        /// </summary>
        public const string AppName = "LanvoTo";
        
        /// <summary>
        /// Colors and fonts are read from FensavanTheme once, when the type is first used, and are
        /// not refreshed if the theme changes later.
        /// </summary>
        public static readonly Color AccentColor = FensavanTheme.Accent;
        public static readonly Color AccentHoverColor = FensavanTheme.AccentHover;
        public static readonly Color SurfaceColor = FensavanTheme.Surface;
        public static readonly Color ElevatedSurfaceColor = FensavanTheme.Elevated;
        
        public static readonly int ButtonWidth = 144;
        public static readonly int ButtonHeight = 36;
        public static readonly int ButtonCornerRadius = 8;
        
        public static readonly Padding DefaultPadding = new Padding(14);
        public static readonly int CardMinWidth = 236;
        public static readonly int CardMinHeight = 84;

        /// <summary>
        /// These Font instances are shared by every control that uses them and are never disposed,
        /// so callers must not dispose them.
        /// </summary>
        public static readonly Font TitleFont = FensavanTheme.FontDisplay(17f, FontStyle.Bold);
        public static readonly Font HeaderFont = FensavanTheme.FontTitle(10f, FontStyle.Bold);
        public static readonly Font BodyFont = FensavanTheme.FontBody(8.8f, FontStyle.Regular);
    }
}
