/*
 * Holds one process-wide dark-mode flag that any code can read or set.
 */
using System.Windows;

namespace NordaNex.Converters
{
    public static class ThemeManager
    {
        public static bool IsDarkMode { get; set; }
    }
}
