using System.Linq;
using System.Windows;

namespace NordaNex.Views
{
    /// <summary>
    /// The program's message boxes. A message box is not a Window, so one shown before any window
    /// exists (App's start) never becomes the application's main window; an active window on the
    /// calling thread becomes its owner.
    /// </summary>
    public static class MessageDialog
    {
        public static void ShowInfo(string message, string title) { Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information); }
        public static void ShowSuccess(string message, string title) { Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information); }
        public static void ShowWarning(string message, string title) { Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        public static void ShowError(string message, string title) { Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error); }

        /// <summary>True when the user chose confirmText ("是"), false for cancelText.</summary>
        public static bool ShowConfirm(string message, string title, string confirmText, string cancelText)
        {
            string text = message + "\n\n是：" + confirmText + "    否：" + cancelText;
            return Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            var app = Application.Current;
            Window owner = app != null && app.Dispatcher.CheckAccess()
                ? app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                : null;
            return owner != null
                ? MessageBox.Show(owner, message, title, buttons, image)
                : MessageBox.Show(message, title, buttons, image);
        }
    }
}
