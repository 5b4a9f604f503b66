/*
 * Shows a window from its XAML layout; its single button handler closes the window.
 */
using System.Windows;

namespace NordaNex.Views
{
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
