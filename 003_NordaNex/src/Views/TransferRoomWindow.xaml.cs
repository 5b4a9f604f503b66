/*
 * Dialog for choosing the room to move to. It builds one clickable card per available room. A
 * click restyles all the cards, highlights the chosen one and records its Room, and Confirm is
 * enabled only after a room is chosen. Confirm sets DialogResult to true, after which the caller
 * reads SelectedRoomId and SelectedRoomNumber. The theme changes only the window background.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class TransferRoomWindow : Window
    {
        private List<Room> _availableRooms;
        private Room _selectedRoom;

        /// <summary>
        /// Returns 0 and "" until a card is clicked, so callers should check DialogResult first.
        /// </summary>
        public int SelectedRoomId => _selectedRoom?.Id ?? 0;
        public string SelectedRoomNumber => _selectedRoom?.RoomNumber ?? "";

        public TransferRoomWindow(string currentRoomNumber, List<Room> availableRooms)
        {
            InitializeComponent();
            ApplyTheme(App.IsDarkTheme);
            CurrentRoomText.Text = currentRoomNumber + "号";
            // A null list is treated as empty, so no cards are rendered.
            _availableRooms = availableRooms ?? new List<Room>();
            RenderRooms();
        }

        private void RenderRooms()
        {
            RoomPanel.Children.Clear();
            foreach (var room in _availableRooms)
            {
                // The Tag holds the Room so the click handler can recover it from sender. These
                // unselected colours are repeated in RoomCard_Click's reset loop and must be
                // changed in both places.
                var border = new Border
                {
                    Width = 120,
                    Height = 70,
                    Margin = new Thickness(4),
                    Background = new SolidColorBrush(Color.FromRgb(232, 245, 233)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(165, 214, 167)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = room
                };

                var sp = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var roomNumber = new TextBlock
                {
                    Text = room.RoomNumber + "号",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var categoryText = new TextBlock
                {
                    Text = room.CategoryName ?? "",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(102, 187, 106)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                var priceText = new TextBlock
                {
                    Text = $"¥{room.PricePerHalfHour}/半小时",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(129, 199, 132)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 1, 0, 0)
                };

                sp.Children.Add(roomNumber);
                sp.Children.Add(categoryText);
                sp.Children.Add(priceText);
                border.Child = sp;

                border.MouseLeftButtonDown += RoomCard_Click;
                RoomPanel.Children.Add(border);
            }
        }

        private void RoomCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Resets every card to the unselected style before the clicked card is highlighted, so
            // only one card looks selected.
            foreach (var child in RoomPanel.Children)
            {
                if (child is Border b)
                {
                    b.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                    b.BorderBrush = new SolidColorBrush(Color.FromRgb(165, 214, 167));
                    b.BorderThickness = new Thickness(1);
                    // A label turned white on selection gets back the colour kept in its Tag.
                    if (b.Child is StackPanel cardPanel)
                        foreach (var label in cardPanel.Children)
                            if (label is TextBlock text && text.Tag is Brush original) text.Foreground = original;
                }
            }
            if (sender is Border selected)
            {
                selected.Background = new SolidColorBrush(Color.FromRgb(26, 82, 118));
                selected.BorderBrush = new SolidColorBrush(Color.FromRgb(26, 82, 118));
                selected.BorderThickness = new Thickness(2);
                // Becomes null if the Tag is not a Room, which leaves Confirm disabled below.
                _selectedRoom = selected.Tag as Room;
                if (selected.Child is StackPanel sp)
                {
                    foreach (var child in sp.Children)
                    {
                        if (child is TextBlock tb)
                        {
                            // Saves the original brush only the first time. On later selections
                            // the Tag is already set, so White is never stored, and the reset loop
                            // relies on this.
                            tb.Tag = tb.Tag ?? tb.Foreground;
                            tb.Foreground = Brushes.White;
                        }
                    }
                }
            }
            // Confirm stays disabled until a card with a Room has been clicked; its starting state
            // comes from the XAML.
            BtnConfirm.IsEnabled = _selectedRoom != null;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Guards the case where Confirm is clicked while no room is selected.
            if (_selectedRoom == null)
            {
                MessageDialog.ShowWarning("请选择目标台位", "提示");
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public void ApplyTheme(bool isDark)
        {
            // Only the window background follows the theme; the room cards keep their light
            // colours in dark mode.
            this.Background = new System.Windows.Media.SolidColorBrush(
                isDark
                    ? (Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E1E1E")
                    : System.Windows.Media.Colors.White);
        }
    }
}
