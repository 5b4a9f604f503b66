/*
 * Runs the stock management screen. It has a side navigation with a collapsible stock-order group
 * and three pages: stock-in orders, stock-out orders and stock query. Every navigation handler
 * leaves exactly one page visible. The stock-in and stock-out handlers mirror each other. Each
 * gates actions through CheckPerm, refuses to edit, delete or re-audit orders whose Status is 1,
 * hosts StockInOrderWindow or StockOutOrderWindow in a modal Window, and reloads its grid from
 * StockService after a change. One DatabaseService, created in the constructor, is shared by
 * StockService, every child window and the query control. ApplyTheme records the dark flag so the
 * query page, rebuilt on each visit, can use it later.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class StockManagementControl : UserControl
    {
        /// <summary>
        /// All order loading, auditing and deleting goes through this service, which wraps the
        /// shared _dbService.
        /// </summary>
        private readonly StockService _stockService;
        /// <summary>
        /// The single database service for this control. It is handed to StockService and to every
        /// child window, so all of them work against the same instance.
        /// </summary>
        private readonly DatabaseService _dbService;
        /// <summary>
        /// Replaced with a new collection on each LoadStockInOrders call and bound as the grid's
        /// ItemsSource. Rows are never added to or removed from it in place.
        /// </summary>
        private ObservableCollection<StockInOrder> _stockInOrders;
        private ObservableCollection<StockOutOrder> _stockOutOrders;
        /// <summary>
        /// Holds the last value passed to ApplyTheme and stays false until that is called.
        /// NavStockQuery_Checked reads it to theme the query control it builds.
        /// </summary>
        private bool _isDark;

        public StockManagementControl()
        {
            InitializeComponent();
            // Must be created before the StockService below, which takes it as its constructor
            // argument.
            _dbService = new DatabaseService();
            _stockService = new StockService(_dbService);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Switches the panel between Visible and Collapsed and sets the header text to match the
        /// new state. The caller supplies both labels, so the header always shows the text for the
        /// state it is in.
        /// </summary>
        private void TogglePanel(TextBlock header, StackPanel panel, string expandedText, string collapsedText)
        {
            if (panel.Visibility == Visibility.Visible)
            {
                panel.Visibility = Visibility.Collapsed;
                header.Text = collapsedText;
            }
            else
            {
                panel.Visibility = Visibility.Visible;
                header.Text = expandedText;
            }
        }

        private void NavStockOrderHeader_Click(object sender, RoutedEventArgs e)
        {
            // The two labels differ only in the leading arrow: ▼ when the group is open, ▶ when it
            // is collapsed.
            TogglePanel(NavStockOrderHeader, NavStockOrderPanel, "▼ 出入库管理", "▶ 出入库管理");
        }

        /// <summary>
        /// Each navigation handler calls this before making its own page visible. A new page added
        /// to the control must also be collapsed here, or it would stay on screen beneath the next
        /// page shown.
        /// </summary>
        private void HideAllPages()
        {
            PagePlaceholder.Visibility = Visibility.Collapsed;
            PageStockInOrder.Visibility = Visibility.Collapsed;
            PageStockOutOrder.Visibility = Visibility.Collapsed;
            PageStockQuery.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unlike TogglePanel, this only opens the panel and never collapses it. Selecting a
        /// sub-item therefore reveals its group, and an already open group is left untouched.
        /// </summary>
        private void EnsureExpanded(TextBlock header, StackPanel panel, string expandedText)
        {
            if (panel.Visibility != Visibility.Visible)
            {
                panel.Visibility = Visibility.Visible;
                header.Text = expandedText;
            }
        }

        /// <summary>
        /// The group is expanded first, then the page is swapped in, and then orders are fetched
        /// fresh. So every time this item is checked, the grid shows current data.
        /// </summary>
        private void NavStockInOrder_Checked(object sender, RoutedEventArgs e)
        {
            EnsureExpanded(NavStockOrderHeader, NavStockOrderPanel, "▼ 出入库管理");
            HideAllPages();
            PageStockInOrder.Visibility = Visibility.Visible;
            LoadStockInOrders();
        }

        /// <summary>
        /// Same order of steps as the stock-in item: expand the group, swap in the stock-out page,
        /// then reload its grid.
        /// </summary>
        private void NavStockOutOrder_Checked(object sender, RoutedEventArgs e)
        {
            EnsureExpanded(NavStockOrderHeader, NavStockOrderPanel, "▼ 出入库管理");
            HideAllPages();
            PageStockOutOrder.Visibility = Visibility.Visible;
            LoadStockOutOrders();
        }

        private void NavStockQuery_Checked(object sender, RoutedEventArgs e)
        {
            // Unlike the two order pages, this does not expand or touch the stock-order group.
            HideAllPages();
            PageStockQuery.Visibility = Visibility.Visible;
            // A new query control replaces the old content on every visit, so no query state
            // carries over. The theme is pushed only when _isDark is true, so in light mode the
            // control keeps the look it was built with.
            var queryControl = new StockQueryWindow(_dbService);
            StockQueryContent.Content = queryControl;
            if (_isDark) queryControl.ApplyTheme(true);
        }

        // ─── 入库单 ───

        private void LoadStockInOrders()
        {
            try
            {
                // If the service throws, the error is shown and the grid keeps whatever
                // ItemsSource it had before.
                var orders = _stockService.GetStockInOrders();
                _stockInOrders = new ObservableCollection<StockInOrder>(orders);
                DgStockInOrders.ItemsSource = _stockInOrders;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"加载入库单失败: {ex.Message}", "错误");
            }
        }

        private void BtnAddStockInOrder_Click(object sender, RoutedEventArgs e)
        {
            // CheckPerm shows its own warning when access is denied, so this handler only needs to
            // return.
            if (!CheckPerm("stock_in")) return;
            var window = new StockInOrderWindow(_dbService);
            // The entry control is hosted in a plain Window owned by the window that contains this
            // control, so it opens centred over it. ShowDialog blocks until the window closes.
            var parentWindow = new Window
            {
                Title = "新增入库单",
                Content = window,
                Width = 1050,
                Height = 700,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            parentWindow.ShowDialog();
            // The dialog result is not read. The grid therefore reloads whether the user saved or
            // cancelled.
            LoadStockInOrders();
        }

        private void BtnEditStockInOrder_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("stock_in")) return;
            // The clicked button's Tag must carry a StockInOrder. If it holds anything else, the
            // click does nothing.
            if (sender is Button btn && btn.Tag is StockInOrder order)
            {
                OpenEditStockInOrder(order);
            }
        }

        /// <summary>
        /// Works from the grid's SelectedItem rather than the clicked cell, so nothing happens when
        /// no row is selected.
        /// </summary>
        private void DgStockInOrders_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            if (DgStockInOrders.SelectedItem is StockInOrder order)
            {
                // Status 1 means audited. An audited order opens read-only, and anything else
                // opens the edit path, which needs the stock-in permission as the Edit button does.
                if (order.Status == 1)
                {
                    // 已审核 → 只查看
                    var window = new StockInOrderWindow(_dbService, order);
                    // The read-only path needs no permission and reloads nothing afterwards,
                    // because no change is expected.
                    var parentWindow = new Window
                    {
                        Title = $"查看入库单 - {order.OrderNo}",
                        Content = window,
                        Width = 1050,
                        Height = 700,
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    parentWindow.ShowDialog();
                }
                else if (CheckPerm("stock_in"))
                {
                    OpenEditStockInOrder(order);
                }
            }
        }

        /// <summary>
        /// Shared by the Edit button and the double-click path. The Status test uses the order
        /// object from the last load, and the grid is reloaded once the editor closes.
        /// </summary>
        private void OpenEditStockInOrder(StockInOrder order)
        {
            if (order.Status == 1)
            {
                MessageDialog.ShowInfo("已审核的入库单不可修改", "提示");
                return;
            }
            var window = new StockInOrderWindow(_dbService, order);
            var parentWindow = new Window
            {
                Title = "编辑入库单",
                Content = window,
                Width = 1050,
                Height = 700,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            parentWindow.ShowDialog();
            LoadStockInOrders();
        }

        private void BtnAuditStockInOrder_Click(object sender, RoutedEventArgs e)
        {
            // Auditing is gated by its own "stock_audit" code rather than "stock_in". A user can
            // hold one permission without the other.
            if (!CheckPerm("stock_audit")) return;
            if (sender is Button btn && btn.Tag is StockInOrder order)
            {
                // Blocks a second audit of an order the loaded data already shows as audited.
                if (order.Status == 1)
                {
                    MessageDialog.ShowInfo("该入库单已审核", "提示");
                    return;
                }
                // The audit runs only when the user confirms. Cancelling leaves the order as it
                // is.
                if (ConfirmDialog.Show($"确定审核入库单 {order.OrderNo}？审核后库存将增加且不可修改。", "审核确认", "确认", "取消"))
                {
                    try
                    {
                        // The audit runs by Id. On success a message is shown, then the reload
                        // makes the row show its new status. If the service throws, the error is
                        // shown and the grid is not reloaded.
                        _stockService.AuditStockInOrder(order.Id);
                        MessageDialog.ShowInfo("审核成功", "提示");
                        LoadStockInOrders();
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.ShowError($"审核失败: {ex.Message}", "错误");
                    }
                }
            }
        }

        private void BtnDeleteStockInOrder_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs "stock_in", the same code as adding and editing, not the audit
            // permission.
            if (!CheckPerm("stock_in")) return;
            if (sender is Button btn && btn.Tag is StockInOrder order)
            {
                // Audited orders cannot be deleted, which matches the rule that locks them against
                // edits.
                if (order.Status == 1)
                {
                    MessageDialog.ShowInfo("已审核的入库单不可删除", "提示");
                    return;
                }
                if (ConfirmDialog.Show($"确定删除入库单 {order.OrderNo}？删除后不可恢复。", "删除确认", "确认", "取消"))
                {
                    try
                    {
                        // The delete runs by Id, and the grid reloads only after the service call
                        // returns. On an exception the row stays listed and an error is shown.
                        _stockService.DeleteStockInOrder(order.Id);
                        MessageDialog.ShowInfo("删除成功", "提示");
                        LoadStockInOrders();
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.ShowError($"删除失败: {ex.Message}", "错误");
                    }
                }
            }
        }

        /// <summary>
        /// Viewing needs no permission and triggers no reload.
        /// </summary>
        private void BtnViewStockInOrder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is StockInOrder order)
            {
                var window = new StockInOrderWindow(_dbService, order);
                var parentWindow = new Window
                {
                    Title = $"查看入库单 - {order.OrderNo}",
                    Content = window,
                    Width = 1050,
                    Height = 700,
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                parentWindow.ShowDialog();
            }
        }

        // ─── 出库单 ───

        private void LoadStockOutOrders()
        {
            try
            {
                // Mirrors LoadStockInOrders. On failure, the stock-out grid keeps its previous
                // ItemsSource.
                var orders = _stockService.GetStockOutOrders();
                _stockOutOrders = new ObservableCollection<StockOutOrder>(orders);
                DgStockOutOrders.ItemsSource = _stockOutOrders;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"加载出库单失败: {ex.Message}", "错误");
            }
        }

        private void BtnAddStockOutOrder_Click(object sender, RoutedEventArgs e)
        {
            // Creating a stock-out order needs "stock_out". The grid reloads after the dialog
            // closes, whatever its outcome.
            if (!CheckPerm("stock_out")) return;
            var window = new StockOutOrderWindow(_dbService);
            var parentWindow = new Window
            {
                Title = "新增出库单",
                Content = window,
                Width = 1050,
                Height = 700,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            parentWindow.ShowDialog();
            LoadStockOutOrders();
        }

        private void BtnEditStockOutOrder_Click(object sender, RoutedEventArgs e)
        {
            // Expects the clicked button's Tag to be a StockOutOrder, then hands off to
            // OpenEditStockOutOrder, which rejects audited orders.
            if (!CheckPerm("stock_out")) return;
            if (sender is Button btn && btn.Tag is StockOutOrder order)
            {
                OpenEditStockOutOrder(order);
            }
        }

        /// <summary>
        /// Mirrors the stock-in double-click. An audited order opens for viewing with no permission
        /// check, and any other status needs "stock_out" before the editor opens.
        /// </summary>
        private void DgStockOutOrders_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            if (DgStockOutOrders.SelectedItem is StockOutOrder order)
            {
                if (order.Status == 1)
                {
                    var window = new StockOutOrderWindow(_dbService, order);
                    var parentWindow = new Window
                    {
                        Title = $"查看出库单 - {order.OrderNo}",
                        Content = window,
                        Width = 1050,
                        Height = 700,
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    parentWindow.ShowDialog();
                }
                else if (CheckPerm("stock_out"))
                {
                    OpenEditStockOutOrder(order);
                }
            }
        }

        private void OpenEditStockOutOrder(StockOutOrder order)
        {
            // Audited stock-out orders are locked. This duplicate check covers the double-click
            // path too, so every caller is guarded.
            if (order.Status == 1)
            {
                MessageDialog.ShowInfo("已审核的出库单不可修改", "提示");
                return;
            }
            var window = new StockOutOrderWindow(_dbService, order);
            var parentWindow = new Window
            {
                Title = "编辑出库单",
                Content = window,
                Width = 1050,
                Height = 700,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            parentWindow.ShowDialog();
            LoadStockOutOrders();
        }

        private void BtnAuditStockOutOrder_Click(object sender, RoutedEventArgs e)
        {
            // Auditing stock-out orders uses the same "stock_audit" code as stock-in auditing.
            if (!CheckPerm("stock_audit")) return;
            if (sender is Button btn && btn.Tag is StockOutOrder order)
            {
                if (order.Status == 1)
                {
                    MessageDialog.ShowInfo("该出库单已审核", "提示");
                    return;
                }
                if (ConfirmDialog.Show($"确定审核出库单 {order.OrderNo}？审核后库存将减少且不可修改。", "审核确认", "确认", "取消"))
                {
                    try
                    {
                        // On success the grid reloads so the row shows as audited. On an exception
                        // nothing is reloaded.
                        _stockService.AuditStockOutOrder(order.Id);
                        MessageDialog.ShowInfo("审核成功", "提示");
                        LoadStockOutOrders();
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.ShowError($"审核失败: {ex.Message}", "错误");
                    }
                }
            }
        }

        private void BtnDeleteStockOutOrder_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs "stock_out", and audited orders are refused before the user is asked
            // to confirm.
            if (!CheckPerm("stock_out")) return;
            if (sender is Button btn && btn.Tag is StockOutOrder order)
            {
                if (order.Status == 1)
                {
                    MessageDialog.ShowInfo("已审核的出库单不可删除", "提示");
                    return;
                }
                if (ConfirmDialog.Show($"确定删除出库单 {order.OrderNo}？删除后不可恢复。", "删除确认", "确认", "取消"))
                {
                    try
                    {
                        // The row leaves the grid only through the reload that follows a
                        // successful delete.
                        _stockService.DeleteStockOutOrder(order.Id);
                        MessageDialog.ShowInfo("删除成功", "提示");
                        LoadStockOutOrders();
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.ShowError($"删除失败: {ex.Message}", "错误");
                    }
                }
            }
        }

        private void BtnViewStockOutOrder_Click(object sender, RoutedEventArgs e)
        {
            // Viewing a stock-out order has no permission check and does not reload the grid.
            if (sender is Button btn && btn.Tag is StockOutOrder order)
            {
                var window = new StockOutOrderWindow(_dbService, order);
                var parentWindow = new Window
                {
                    Title = $"查看出库单 - {order.OrderNo}",
                    Content = window,
                    Width = 1050,
                    Height = 700,
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                parentWindow.ShowDialog();
            }
        }

        // ─── 主题 ───

        public void ApplyTheme(bool isDark)
        {
            // Set before the try block, so the flag is recorded even if a later styling step
            // throws.
            _isDark = isDark;
            // Any exception from the styling below is caught and discarded without showing a
            // message.
            try
            {
                // New brushes are built on every call. For example, the dark control background is
                // RGB 30,30,30, and in light mode it is the stock white brush.
                this.Background = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30))
                    : System.Windows.Media.Brushes.White;

                var navBorderBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 62, 80))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));
                var navHeaderFg = isDark
                    ? System.Windows.Media.Brushes.White
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
                var navItemFg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb0, 0xb0, 0xb0))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
                var contentBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                var placeholderFg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x80, 0x80, 0x80))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xaa, 0xaa, 0xaa));

                // Each theme change collapses the stock-order group and resets its header to the ▶
                // label, whatever state it was in. The visible page is not hidden.
                if (NavStockOrderPanel != null)
                {
                    NavStockOrderPanel.Visibility = Visibility.Collapsed;
                    if (NavStockOrderHeader != null)
                        NavStockOrderHeader.Text = "▶ 出入库管理";
                }

                // Each named element is null-checked before its brush is set, so a missing element
                // is skipped instead of stopping the rest.
                if (NavBorder != null) NavBorder.Background = navBorderBg;
                if (NavStockOrderHeader != null) NavStockOrderHeader.Foreground = navHeaderFg;
                if (NavStockInOrder != null) NavStockInOrder.Foreground = navItemFg;
                if (NavStockOutOrder != null) NavStockOutOrder.Foreground = navItemFg;
                // The query navigation item gets the header foreground, not the dimmer item
                // foreground used for the two order entries.
                if (NavStockQuery != null) NavStockQuery.Foreground = navHeaderFg;
                if (PagePlaceholder != null) PagePlaceholder.Foreground = placeholderFg;
                if (ContentGrid != null) ContentGrid.Background = contentBg;

                // Only the two order grids are restyled here. The query page takes its theme from
                // _isDark when NavStockQuery_Checked next builds it.
                ApplyDataGridTheme(DgStockInOrders, isDark);
                ApplyDataGridTheme(DgStockOutOrders, isDark);
            }
            catch { }
        }

        private void ApplyDataGridTheme(DataGrid dg, bool isDark)
        {
            // A null grid is ignored, so callers need not check it first.
            if (dg == null) return;
            dg.Background = isDark
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            dg.Foreground = isDark
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
            // Rows alternate between this brush and AlternatingRowBackground: RGB 51 and 45 in
            // dark mode, 255 and 248 in light mode.
            dg.RowBackground = isDark
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            dg.AlternatingRowBackground = isDark
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 248, 248));
            // A new Style is built on each call and replaces any header style the grid had,
            // including one set in XAML.
            dg.ColumnHeaderStyle = CreateColumnHeaderStyle(isDark);
        }

        private Style CreateColumnHeaderStyle(bool isDark)
        {
            // The style targets DataGridColumnHeader. Its border thickness is 0,0,0,1, so each
            // header shows only a one-pixel line along its bottom edge.
            return new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, isDark
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 71, 79))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240))),
                    new Setter(Control.ForegroundProperty, isDark
                        ? System.Windows.Media.Brushes.White
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51))),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
                    new Setter(Control.FontSizeProperty, 12.0),
                    new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)),
                    new Setter(Control.BorderBrushProperty, isDark
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 64))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224))),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1))
                }
            };
        }

        /// <summary>
        /// Returns false with no message when no user is logged in. It returns true for an Admin
        /// without any lookup. Otherwise it asks SystemSettingService whether the user's Id holds
        /// the code. For example, a non-admin without "stock_audit" who clicks Audit sees the
        /// warning, and the handler returns.
        /// </summary>
        private bool CheckPerm(string permissionCode)
        {
            if (App.CurrentUser == null) return false;
            if (App.CurrentUser.Role == UserRole.Admin) return true;
            if (SystemSettingService.HasPermission(App.CurrentUser.Id, permissionCode)) return true;
            MessageDialog.ShowWarning("您没有执行此操作的权限，请联系管理员", "权限不足");
            return false;
        }
    }
}
