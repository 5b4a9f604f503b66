using System.Windows;
using System.Windows.Media;
using NordaNex.Converters;
using NordaNex.Services;

namespace NordaNex.Helpers
{
    /// <summary>
    /// Day or night theme from the "ThemeMode" setting ("" or "Day" is the day theme, as
    /// OrderQueryWindow reads it). Windows read App.IsDarkTheme when they open.
    /// </summary>
    public static class ThemeHelper
    {
        public static void Initialize()
        {
            try
            {
                var mode = SystemSettingService.GetSetting("ThemeMode", "") ?? "";
                App.IsDarkTheme = !(mode == "" || mode == "Day");
            }
            catch
            {
                // The database may not be ready this early: the day theme then.
                App.IsDarkTheme = false;
            }
            ThemeManager.IsDarkMode = App.IsDarkTheme;
        }

        /// <summary>Gives a dialog the night colours; the day theme keeps the window's own.</summary>
        public static void ApplyWindowTheme(Window window)
        {
            if (window == null || !App.IsDarkTheme) return;
            window.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
            window.Foreground = Brushes.White;
        }
    }
}
