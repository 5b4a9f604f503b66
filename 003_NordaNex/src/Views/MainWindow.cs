using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lornetia.Shared.Models;
using Lornetia.Shared.Services;
using NordaNex.Services;

namespace NordaNex.Views
{
    /// <summary>
    /// The main window after a login: a section list on the left, the chosen section on the right.
    /// A section shows only to a user holding its view permission (admin sees all). Each section
    /// is built the first time it is chosen and kept. Closing the window (also after a data reset)
    /// goes back to a new login window.
    /// </summary>
    public class MainWindow : Window
    {
        private static readonly string[] SystemPermissions =
            { "basic_setting", "user_manage", "role_manage", "front_setting", "data_manage", "failed_orders" };

        private readonly ContentControl _content = new ContentControl();
        private readonly Dictionary<string, UserControl> _sections = new Dictionary<string, UserControl>();

        public MainWindow(string username)
        {
            var brand = BrandService.Config;
            Title = brand.BrandName + brand.SystemName + " - " + (App.CurrentUser?.DisplayName ?? username);
            WindowState = WindowState.Maximized;
            Width = 1280;
            Height = 800;

            var nav = new StackPanel { Width = 140, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(BrandService.GetPrimaryColorHex())) };
            AddSection(nav, "前台", () => new MainDeskControl(), "desk_view");
            AddSection(nav, "商品包间", () => new ProductManagementControl(), "product_view");
            AddSection(nav, "库存", () => new StockManagementControl(), "stock_view");
            AddSection(nav, "报表", () => new StockReportWindow(App.Database), "report_view");
            AddSection(nav, "系统", () => new SystemManagementControl(), SystemPermissions);

            var root = new DockPanel();
            DockPanel.SetDock(nav, Dock.Left);
            root.Children.Add(nav);
            root.Children.Add(_content);
            Content = root;

            nav.Children.OfType<Button>().FirstOrDefault()?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Closing += (s, e) =>
            {
                App.CurrentUser = null;
                // While the application shuts down (a restart after a restore), Show() shows nothing
                // and the shutdown closes this login window too; only a shown one becomes the main
                // window, whose closing ends the process.
                var login = new LoginWindow();
                login.Show();
                if (login.IsVisible) Application.Current.MainWindow = login;
            };
        }

        private static bool Holds(string[] codes)
        {
            var user = App.CurrentUser;
            if (user == null) return false;
            return user.Role == UserRole.Admin || codes.Any(c => SystemSettingService.HasPermission(user.Id, c));
        }

        /// <summary>Every section has ApplyTheme(bool); it is called once the section is built.</summary>
        private void AddSection(StackPanel nav, string name, Func<UserControl> create, params string[] permissions)
        {
            if (!Holds(permissions)) return;
            var button = new Button { Content = name, Height = 56, FontSize = 18, Margin = new Thickness(8, 8, 8, 0) };
            button.Click += (s, e) =>
            {
                if (!_sections.TryGetValue(name, out var section))
                {
                    section = create();
                    ((dynamic)section).ApplyTheme(App.IsDarkTheme);
                    _sections[name] = section;
                }
                _content.Content = section;
            };
            nav.Children.Add(button);
        }
    }
}
