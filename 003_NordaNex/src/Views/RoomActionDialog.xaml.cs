/*
 * Shows a modal window for one room with its number, its status label and a column of action
 * buttons chosen by the room's status code. Each button's Tag holds an action key. Clicking a
 * button stores that key in SelectedAction, sets DialogResult to true and closes the window. A
 * caller reads SelectedAction after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    /// <summary>
    /// 房间操作弹窗
    /// </summary>
    public partial class RoomActionDialog : Window
    {
        /// <summary>
        /// Set only by a button click, so it stays null if the window is closed any other way.
        /// </summary>
        public string? SelectedAction { get; private set; }

        public RoomActionDialog(Room room)
        {
            InitializeComponent();

            TxtRoomName.Text = $"{room.RoomNumber}号";
            
            string statusText = "";
            // Status codes 0 to 3 map to fixed labels, and any other value is shown with the
            // status-0 label.
            switch (room.Status)
            {
                case 0: statusText = "空闲"; break;
                case 1: statusText = "使用中"; break;
                case 2: statusText = "待清理"; break;
                case 3: statusText = "维修中"; break;
                default: statusText = "空闲"; break;
            }
            TxtRoomStatus.Text = $"当前状态：{statusText}";

            BuildActionButtons(room);
        }

        private void BuildActionButtons(Room room)
        {
            // Cleared first so the panel holds only the buttons for this room.
            ActionPanel.Children.Clear();

            // Status 0 and any code outside 1 to 3 add no buttons, so the only way out is closing
            // the window.
            if (room.Status == 1)
            {
                AddActionButton("checkout", "结账", "#E74C3C");
                AddActionButton("addproduct", "加商品", "#3498DB");
                // A null ActiveOrder or an IsPaused of false both give the pause label; only a
                // paused order gives the resume label.
                string pauseText = room.ActiveOrder?.IsPaused == true ? "继续" : "暂停";
                AddActionButton("pause", pauseText, "#F39C12");
                AddActionButton("transfer", "转台", "#9B59B6");
            }
            else if (room.Status == 2)
            {
                AddActionButton("cleandone", "清理完成", "#27AE60");
            }
            else if (room.Status == 3)
            {
                AddActionButton("restore", "恢复使用", "#27AE60");
            }
        }

        private void AddActionButton(string action, string text, string bgColor)
        {
            var btn = new Button
            {
                Content = text,
                Tag = action,
                MinHeight = 52,
                Margin = new Thickness(0, 0, 0, 10),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // bgColor must be a string ColorConverter can parse, such as "#E74C3C", or the
            // conversion throws.
            var bgBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgColor));
            btn.Background = bgBrush;
            
            // The template replaces the default button look so corners round at 10 and the brush
            // set above shows through the template binding.
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            
            template.VisualTree = borderFactory;
            btn.Template = template;

            btn.Click += ActionButton_Click;
            ActionPanel.Children.Add(btn);
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the action key, for example "checkout" for the first busy-room button.
            if (sender is Button btn && btn.Tag is string action)
            {
                SelectedAction = action;
                DialogResult = true;
                Close();
            }
        }
    }
}
