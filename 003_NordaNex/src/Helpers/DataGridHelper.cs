using System.Windows;
using System.Windows.Controls;

namespace NordaNex.Helpers
{
    public static class DataGridHelper
    {
        /// <summary>
        /// Lets every DataGrid of the program scroll by finger on the touch screen. Registered once
        /// at start, before any window exists.
        /// </summary>
        public static void Initialize()
        {
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, e) => ScrollViewer.SetPanningMode((DataGrid)s, PanningMode.Both)));
        }
    }
}
