/*
 * Runs a window that queries either room orders or retail orders through App.OrderService, lists
 * them in one of two grids with a record count and an amount total, and shows a detail panel for
 * the selected row. The private _isRetailMode flag, set by the order-type radio buttons, decides
 * whether DoSearch sends the query to DoSearchRoom or DoSearchRetail. Each search replaces the
 * grid's items and hides the detail panel. Selecting a row then fills the room or retail part of
 * the shared DetailBorder and loads that order's line items. ApplyTheme colours the controls
 * directly rather than through resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Lornetia.Shared.Models;
using NordaNex.Services;

namespace NordaNex.Views
{
    using Controls = System.Windows.Controls;

    public partial class OrderQueryWindow : Window
    {
        /// <summary>
        /// Starts false, so the window opens in room mode; only RbOrderType_Changed changes it, and
        /// DoSearch reads it to pick the query.
        /// </summary>
        private bool _isRetailMode = false;
        public OrderQueryWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (System.Exception ex)
            {
                // A XAML load failure is shown and then rethrown, so the window is never
                // constructed with missing named elements.
                MessageDialog.ShowError("窗口初始化失败(XAML): " + ex.Message + "\n\n" + ex.StackTrace, "错误");
                throw;
            }

            try
            {
                // The theme is applied twice here. This call uses App.IsDarkTheme, and the later
                // call uses !IsDayTheme(), so the ThemeMode setting read there decides the final
                // colours.
                ApplyTheme(App.IsDarkTheme);

                // 初始化状态下拉（仅全部/已结账/进行中）
                if (CmbStatus != null)
                {
                    CmbStatus.Items.Clear();
                    CmbStatus.Items.Add("全部");
                    CmbStatus.Items.Add("已结账");
                    CmbStatus.Items.Add("进行中");
                    // Index 1 is selected before the handler is attached on the next line, so this
                    // initial choice does not run CmbStatus_SelectionChanged and the room date
                    // pickers stay visible.
                    CmbStatus.SelectedIndex = 1; // 默认已结账
                    CmbStatus.SelectionChanged += CmbStatus_SelectionChanged;
                }
                // Both the room range and the retail range default to today-to-today, so the first
                // query covers only the current day.
                if (DpEndDate != null) DpEndDate.SelectedDate = DateTime.Today;
                if (DpStartDate != null) DpStartDate.SelectedDate = DateTime.Today;
                if (DpRetailEndDate != null) DpRetailEndDate.SelectedDate = DateTime.Today;
                if (DpRetailStartDate != null) DpRetailStartDate.SelectedDate = DateTime.Today;

                // 再次强制应用当前主题（确保动态控件颜色与主题一致）
                ApplyTheme(!IsDayTheme());

                // 窗口加载完成后再查询一次
                this.Loaded += (s, e) =>
                {
                    // The list is also queried once near the end of the constructor, so opening
                    // the window runs the query twice: once during construction and once when
                    // Loaded fires.
                    DoSearch();
                };

                // 首次查询（即使 Loaded 稍后触发也不影响）
                DoSearch();
            }
            catch (System.Exception ex)
            {
                // Errors after the controls are built are shown but swallowed, so the window still
                // opens, possibly with an empty list or default colours.
                MessageDialog.ShowError(
                    "初始化失败: " + ex.Message + "\n\n类型: " + ex.GetType().Name + "\n\n" + ex.StackTrace,
                    "错误");
            }
        }

        /// <summary>
        /// Only the room date pickers and the hint react to this. Choosing index 2 collapses the
        /// pickers and shows DateHintText, and either other index reverses that. It does not start
        /// a search, so the new filter applies on the next search.
        /// </summary>
        private void CmbStatus_SelectionChanged(object sender, Controls.SelectionChangedEventArgs e)
        {
            // 索引: 0=全部, 1=已结账, 2=进行中
            // 选择"进行中"时，隐藏下方日期 DateRange
            bool isInProgress = CmbStatus?.SelectedIndex == 2;
            if (DpStartDate != null) DpStartDate.Visibility = isInProgress ? Visibility.Collapsed : Visibility.Visible;
            if (DpEndDate != null) DpEndDate.Visibility = isInProgress ? Visibility.Collapsed : Visibility.Visible;
            if (DateHintText != null) DateHintText.Visibility = isInProgress ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true when the ThemeMode setting is missing, empty or exactly "Day", and also
        /// when reading the setting throws. Any other stored value counts as dark.
        /// </summary>
        private bool IsDayTheme()
        {
            try
            {
                // The empty default makes a missing setting fall into the day branch below.
                var s = SystemSettingService.GetSetting("ThemeMode", "");
                return string.IsNullOrEmpty(s) || s == "Day";
            }
            catch { return true; }
        }

        /// <summary>
        /// Builds a new brush on every call from a hex colour string, and both three-digit and
        /// six-digit forms are passed in. An invalid string makes ColorConverter throw, which the
        /// catch in ApplyTheme absorbs.
        /// </summary>
        private System.Windows.Media.SolidColorBrush B(string hex)
        {
            return new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Sets each named control's brushes one by one, and every step has a dark and a light
        /// value. TitleText and FilterBar are used without null checks. Because the whole body is
        /// wrapped in one empty catch, a failure at any step leaves every later control with its
        /// previous colours.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            try
            {
                // 窗口背景
                Background = isDark ? B("#1E1E1E") : System.Windows.Media.Brushes.White;
                TitleText.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");

                // 筛选条卡片 & 文字
                FilterBar.Background = isDark ? B("#2D2D2D") : B("#F0F4F8");
                // 遍历搜索区域所有 TextBlock 前景色
                if (FilterBar.Child is Controls.StackPanel sp)
                {
                    // The walk only looks two levels into FilterBar's child StackPanel: TextBlocks
                    // in each column panel, and TextBlocks in panels nested one level inside a
                    // column. Labels deeper than that or inside other container types keep their
                    // colour.
                    foreach (var child in sp.Children)
                    {
                        if (child is Controls.StackPanel col)
                        {
                            foreach (var item in col.Children)
                            {
                                // This check and the nested-panel check below are independent, so
                                // an item is tested against both types.
                                if (item is Controls.TextBlock tb) tb.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#555555");
                                if (item is Controls.StackPanel nested)
                                {
                                    foreach (var inner in nested.Children)
                                        if (inner is Controls.TextBlock innerTb) innerTb.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#555555");
                                }
                            }
                        }
                    }
                }

                // 输入框 & 下拉
                if (TxtKeyword != null)
                {
                    TxtKeyword.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
                    TxtKeyword.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                    TxtKeyword.BorderBrush = isDark ? B("#555") : B("#CCCCCC");
                }
                if (DpStartDate != null)
                {
                    DpStartDate.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
                    DpStartDate.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                }
                if (DpEndDate != null)
                {
                    DpEndDate.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
                    DpEndDate.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                }
                if (DpRetailStartDate != null)
                {
                    DpRetailStartDate.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
                    DpRetailStartDate.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                }
                if (DpRetailEndDate != null)
                {
                    DpRetailEndDate.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
                    DpRetailEndDate.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                }
                if (CmbStatus != null)
                {
                    CmbStatus.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
                    CmbStatus.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                }
                if (DateHintText != null)
                {
                    DateHintText.Foreground = isDark ? B("#777777") : B("#999999");
                }

                // 数据列表
                if (OrderListBorder != null)
                {
                    OrderListBorder.Background = isDark ? B("#2D2D2D") : System.Windows.Media.Brushes.White;
                    OrderListBorder.BorderBrush = isDark ? B("#404040") : B("#E0E0E0");
                }
                if (OrderDataGrid != null)
                {
                    OrderDataGrid.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                    OrderDataGrid.RowBackground = isDark ? B("#333") : System.Windows.Media.Brushes.White;
                    OrderDataGrid.AlternatingRowBackground = isDark ? B("#2A2A2A") : B("#F8F9FA");
                    OrderDataGrid.HorizontalGridLinesBrush = isDark ? B("#404040") : B("#E8E8E8");
                }
                if (RetailListBorder != null)
                {
                    RetailListBorder.Background = isDark ? B("#2D2D2D") : System.Windows.Media.Brushes.White;
                    RetailListBorder.BorderBrush = isDark ? B("#404040") : B("#E0E0E0");
                }
                if (RetailDataGrid != null)
                {
                    RetailDataGrid.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                    RetailDataGrid.RowBackground = isDark ? B("#333") : System.Windows.Media.Brushes.White;
                    RetailDataGrid.AlternatingRowBackground = isDark ? B("#2A2A2A") : B("#F8F9FA");
                    RetailDataGrid.HorizontalGridLinesBrush = isDark ? B("#404040") : B("#E8E8E8");
                }

                // 详情区
                if (DetailBorder != null)
                {
                    DetailBorder.Background = isDark ? B("#2D2D2D") : B("#F8F9FA");
                }
                if (DetailTitleText != null)
                {
                    DetailTitleText.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");
                }
                if (BtnCloseDetail != null)
                {
                    BtnCloseDetail.Foreground = isDark ? B("#999") : B("#999999");
                }
                if (Divider1 != null) Divider1.Fill = isDark ? B("#404040") : B("#E0E0E0");
                if (Divider2 != null) Divider2.Fill = isDark ? B("#404040") : B("#E0E0E0");
                if (ProductDetailTitle != null) ProductDetailTitle.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333");

                // 详情值文字
                var valBrush = isDark ? System.Windows.Media.Brushes.White : B("#333");
                if (DetailOrderId != null) DetailOrderId.Foreground = valBrush;
                if (DetailRoom != null) DetailRoom.Foreground = valBrush;
                if (DetailStatus != null) DetailStatus.Foreground = valBrush;
                if (DetailStart != null) DetailStart.Foreground = valBrush;
                if (DetailEnd != null) DetailEnd.Foreground = valBrush;
                if (DetailPayMethod != null) DetailPayMethod.Foreground = valBrush;
                if (DetailPaymentNo != null) DetailPaymentNo.Foreground = valBrush;
                if (DetailRefundNo != null) DetailRefundNo.Foreground = valBrush;
                if (DetailOperator != null) DetailOperator.Foreground = valBrush;
                if (RetailDetailId != null) RetailDetailId.Foreground = valBrush;
                if (RetailDetailTime != null) RetailDetailTime.Foreground = valBrush;
                if (RetailDetailPayment != null) RetailDetailPayment.Foreground = valBrush;
                if (RetailDetailOperator != null) RetailDetailOperator.Foreground = valBrush;

                // 合计文字
                if (ResultCount != null) ResultCount.Foreground = isDark ? B("#B0B0B0") : B("#888888");

                // 关闭按钮
                if (BtnClose != null)
                {
                    // Both branches give the same brush, so the close button looks the same in
                    // either theme.
                    BtnClose.Background = isDark ? B("#555") : B("#555"); // 保持深色灰
                }

                // 类型切换单选按钮文字颜色
                if (RbRoomOrder != null)
                    RbRoomOrder.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333333");
                if (RbRetailOrder != null)
                    RbRetailOrder.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333333");
            }
            catch { }
        }

        // 类型切换（StackPanel 显示/隐藏）
        private void RbOrderType_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null IsChecked counts as room mode. Switching mode swaps the filter panels and
                // grids and hides the hint and all detail panels, so no detail from the other mode
                // stays on screen.
                _isRetailMode = RbRetailOrder.IsChecked == true;
                if (RoomFilterPanel != null) RoomFilterPanel.Visibility = _isRetailMode ? Visibility.Collapsed : Visibility.Visible;
                if (RetailFilterPanel != null) RetailFilterPanel.Visibility = _isRetailMode ? Visibility.Visible : Visibility.Collapsed;
                if (DateHintText != null) DateHintText.Visibility = Visibility.Collapsed;
                if (OrderListBorder != null) OrderListBorder.Visibility = _isRetailMode ? Visibility.Collapsed : Visibility.Visible;
                if (RetailListBorder != null) RetailListBorder.Visibility = _isRetailMode ? Visibility.Visible : Visibility.Collapsed;
                if (DetailBorder != null) DetailBorder.Visibility = Visibility.Collapsed;
                if (RoomDetailPanel != null) RoomDetailPanel.Visibility = Visibility.Collapsed;
                if (RetailDetailPanel != null) RetailDetailPanel.Visibility = Visibility.Collapsed;
                // Each mode switch runs a fresh query with that mode's current filters. The old
                // list in the now-hidden grid is left as it was.
                DoSearch();
            }
            catch { }
        }

        // ==================== 查询 ====================

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            DoSearch();
        }

        /// <summary>
        /// Any exception from either query is caught here, and the message shows the stack trace
        /// and the inner exception's message when there is one. The grids keep whatever they held
        /// before the failure.
        /// </summary>
        private void DoSearch()
        {
            try
            {
                if (_isRetailMode)
                    DoSearchRetail();
                else
                    DoSearchRoom();
            }
            catch (Exception ex)
            {
                // When there is no inner exception this is empty, so only the outer message and
                // stack trace appear.
                var inner = ex.InnerException != null ? "\n内部: " + ex.InnerException.Message : "";
                MessageDialog.ShowError("查询失败：" + ex.Message + "\n\n" + ex.StackTrace + inner, "错误");
            }
        }

        private void DoSearchRoom()
        {
            // A missing text box or null text becomes an empty keyword after trimming, and it is
            // passed to QueryOrders as is.
            string keyword = TxtKeyword?.Text?.Trim() ?? "";
            DateTime? start = DpStartDate?.SelectedDate;
            DateTime? end = DpEndDate?.SelectedDate;
            int? status = null;
            // Maps the combo index to the status code the service expects, and the order is
            // reversed: index 1 sends 2 and index 2 sends 1. Index 0, no selection (-1) or a
            // missing combo leaves status null, meaning no status filter. The dates are still
            // passed when index 2 hides the pickers.
            switch (CmbStatus?.SelectedIndex ?? 0)
            {
                case 1: status = 2; break;  // 已结账
                case 2: status = 1; break;  // 使用中
            }

            // If App.OrderService is null an empty list is used, so the grid clears and the count
            // reads zero instead of throwing.
            var list = App.OrderService?.QueryOrders(keyword, start, end, status) ?? new List<Order>();
            if (OrderDataGrid != null) OrderDataGrid.ItemsSource = list;
            if (ResultCount != null) ResultCount.Text = string.Format("共 {0} 条记录", list.Count);
            // Sums TotalAmount over all rows and formats it with two decimals. For example, orders
            // of 12.5 and 7.25 give 19.75, shown as ¥19.75.
            decimal roomTotal = list.Sum(o => o.TotalAmount);
            if (RoomTotalText != null)
            {
                RoomTotalText.Text = string.Format("消费合计: ¥{0:F2}", roomTotal);
                // The total is hidden when there are no rows, so an empty result shows only the
                // count line.
                RoomTotalText.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (RetailTotalText != null) RetailTotalText.Visibility = Visibility.Collapsed;
            // The detail panel is hidden after the grid's items are replaced. The row it described
            // may no longer be in the list.
            if (DetailBorder != null) DetailBorder.Visibility = Visibility.Collapsed;
            if (RoomDetailPanel != null) RoomDetailPanel.Visibility = Visibility.Collapsed;
            if (RetailDetailPanel != null) RetailDetailPanel.Visibility = Visibility.Collapsed;
        }

        private void DoSearchRetail()
        {
            DateTime? start = DpRetailStartDate?.SelectedDate;
            DateTime? end = DpRetailEndDate?.SelectedDate;
            // Retail queries use only the two retail dates, with no keyword or status. A null
            // service gives an empty list, as in the room query.
            var list = App.OrderService?.QueryRetailOrders(start, end) ?? new List<RetailOrder>();
            if (RetailDataGrid != null) RetailDataGrid.ItemsSource = list;
            if (ResultCount != null) ResultCount.Text = string.Format("共 {0} 条记录", list.Count);
            decimal retailTotal = list.Sum(o => o.TotalAmount);
            if (RetailTotalText != null)
            {
                RetailTotalText.Text = string.Format("消费合计: ¥{0:F2}", retailTotal);
                RetailTotalText.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (RoomTotalText != null) RoomTotalText.Visibility = Visibility.Collapsed;
            if (DetailBorder != null) DetailBorder.Visibility = Visibility.Collapsed;
            if (RoomDetailPanel != null) RoomDetailPanel.Visibility = Visibility.Collapsed;
            if (RetailDetailPanel != null) RetailDetailPanel.Visibility = Visibility.Collapsed;
        }

        // ==================== 选中行 ====================

        private void OrderDataGrid_SelectionChanged(object sender, Controls.SelectionChangedEventArgs e)
        {
            // Clearing the selection raises this event with a null item, which fails the type
            // test, so no detail is shown.
            if (OrderDataGrid.SelectedItem is Order order)
                ShowOrderDetail(order);
        }

        /// <summary>
        /// Runs as each row is created for display. Rows whose order has a Discount above zero get
        /// a fixed foreground brush. Other rows are not assigned a foreground here.
        /// </summary>
        private void OrderDataGrid_LoadingRow(object sender, Controls.DataGridRowEventArgs e)
        {
            var order = e.Row.Item as Order;
            if (order != null && order.Discount > 0)
            {
                e.Row.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(231, 76, 60));
            }
        }

        /// <summary>
        /// Uses DetailBorder without a null check and only acts while the detail panel is visible.
        /// A click outside the panel collapses it but leaves the grid selection in place.
        /// </summary>
        private void OrderDataGrid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DetailBorder.Visibility == Visibility.Visible)
            {
                // 检查是否点击在详情区域内，点击详情内部不关闭
                var point = e.GetPosition(this);
                // Builds the panel's bounds in window coordinates by mapping its top-left corner
                // to the window and adding its rendered size. The click point is also taken
                // relative to the window, so both are in the same coordinate space.
                var detailRect = new System.Windows.Rect(
                    DetailBorder.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0)),
                    DetailBorder.RenderSize);
                if (!detailRect.Contains(point))
                    DetailBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void RetailDataGrid_SelectionChanged(object sender, Controls.SelectionChangedEventArgs e)
        {
            if (RetailDataGrid.SelectedItem is RetailOrder order)
                ShowRetailDetail(order);
        }

        /// <summary>
        /// Shows a label and text-box row only when the number has non-whitespace text. A null,
        /// empty or blank value collapses the row and leaves the box's old text unchanged, which is
        /// hidden with it.
        /// </summary>
        private void SetNoRow(Controls.Grid row, Controls.TextBox box, string no)
        {
            if (string.IsNullOrWhiteSpace(no))
            {
                row.Visibility = Visibility.Collapsed;
                return;
            }
            row.Visibility = Visibility.Visible;
            box.Text = no;
        }

        // ==================== 房台详情 ====================

        private void ShowOrderDetail(Order order)
        {
            try
            {
                // The room panel is shown and the retail panel hidden inside the shared detail
                // area. EndTime falls back to a dash when null, as do PaymentMethod and
                // OperatorName further down.
                DetailBorder.Visibility = Visibility.Visible;
                RoomDetailPanel.Visibility = Visibility.Visible;
                RetailDetailPanel.Visibility = Visibility.Collapsed;
                DetailOrderId.Text = order.Id.ToString();
                DetailRoom.Text = order.RoomNumber + "号";
                DetailStatus.Text = order.StatusText;
                DetailStart.Text = order.StartTime.ToString("yyyy-MM-dd HH:mm");
                DetailEnd.Text = order.EndTime?.ToString("yyyy-MM-dd HH:mm") ?? "—";
                DetailDeposit.Text = $"¥{order.Deposit:F2}";
                DetailRoomFee.Text = $"¥{order.RoomFee:F2}";
                DetailProductFee.Text = $"¥{order.ProductFee:F2}";
                DetailTotal.Text = $"¥{order.TotalAmount:F2}";

                // 折扣
                if (order.Discount > 0)
                {
                    // The discount and actual-amount rows appear only when Discount is above zero.
                    // The discount is shown with a leading minus, so a Discount of 5 reads -¥5.00.
                    DetailDiscountRow.Visibility = Visibility.Visible;
                    DetailDiscount.Text = $"-¥{order.Discount:F2}";
                    DetailActualRow.Visibility = Visibility.Visible;
                    DetailActual.Text = $"¥{order.ActualAmount:F2}";
                }
                else
                {
                    DetailDiscountRow.Visibility = Visibility.Collapsed;
                    DetailActualRow.Visibility = Visibility.Collapsed;
                }

                DetailPayMethod.Text = order.PaymentMethod ?? "—";
                // The payment and refund order-number rows are shown or hidden separately,
                // depending on whether each number has text.
                SetNoRow(DetailPaymentNoRow, DetailPaymentNo, order.PaymentOrderNo);
                SetNoRow(DetailRefundNoRow, DetailRefundNo, order.RefundPaymentOrderNo);
                DetailOperator.Text = order.OperatorName ?? "—";

                // 退款信息
                if (order.RefundAmount > 0)
                {
                    // The refund row is shown only for a positive RefundAmount. A null
                    // RefundMethod is shown as empty text rather than a dash.
                    DetailRefundRow.Visibility = Visibility.Visible;
                    DetailRefundAmount.Text = $"¥{order.RefundAmount:F2}";
                    DetailRefundMethod.Text = order.RefundMethod ?? "";
                }
                else
                {
                    DetailRefundRow.Visibility = Visibility.Collapsed;
                }

                // 加时金额
                if (order.ExtraAmount > 0)
                {
                    DetailExtraRow.Visibility = Visibility.Visible;
                    DetailExtraAmount.Text = $"¥{order.ExtraAmount:F2}";
                }
                else
                {
                    DetailExtraRow.Visibility = Visibility.Collapsed;
                }

                // The line items are fetched per order id on every selection. A null service or a
                // failing query throws into the catch below, and the fields set above stay filled
                // in.
                var items = App.OrderService.GetAllOrderItems(order.Id);
                DetailItems.ItemsSource = items;
            }
            catch (Exception ex)
            {
                // Only the message is shown here, without a stack trace, and the detail panel
                // stays open.
                MessageDialog.ShowError("加载明细失败：" + ex.Message, "错误");
            }
        }

        // ==================== 零售详情 ====================

        private void ShowRetailDetail(RetailOrder order)
        {
            try
            {
                // Uses the same DetailBorder as the room detail but shows only the retail panel,
                // with dashes for a null payment method or operator.
                DetailBorder.Visibility = Visibility.Visible;
                RoomDetailPanel.Visibility = Visibility.Collapsed;
                RetailDetailPanel.Visibility = Visibility.Visible;
                RetailDetailId.Text = order.Id.ToString();
                RetailDetailTime.Text = order.CreatedAt.ToString("yyyy-MM-dd HH:mm");
                RetailDetailTotal.Text = $"¥{order.TotalAmount:F2}";
                RetailDetailPayment.Text = order.PaymentMethod ?? "—";
                RetailDetailOperator.Text = order.OperatorName ?? "—";

                // The retail line items are loaded by order id. Failures go to the same
                // catch-and-message handling as the room detail.
                var items = App.OrderService.GetRetailOrderItems(order.Id);
                RetailDetailItems.ItemsSource = items;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载明细失败：" + ex.Message, "错误");
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnCloseDetail_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both selections lets a click on the same row select it again, which raises
            // SelectionChanged and reopens its detail.
            DetailBorder.Visibility = Visibility.Collapsed;
            OrderDataGrid.SelectedItem = null;
            RetailDataGrid.SelectedItem = null;
        }
    }
}
