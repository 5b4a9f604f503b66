/*
 * Backs the front-desk screen. It lists rooms as cards, filters them by status, and keeps a detail
 * panel with live room fee, product fee, deposit and balance for the selected room. It also runs
 * desk actions such as opening, checkout, adding products, pause, transfer, cleaning, and gift,
 * return or exchange of items through App.OrderService and App.RoomService. LoadRooms fills the
 * shared _allRooms cache, which the filter, the count labels and the stats bar all read.
 * SelectRoom fills _selectedRoom, _currentOrder and _currentOrderItems, and ClearDetail resets
 * them. A one-second timer refreshes the detail fees, a thirty-second timer refreshes the stats
 * bar, and most actions pass CheckPerm before calling a service and then reload the rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lornetia.Shared.Models;
using NordaNex.Services;
using Lornetia.Shared.Helpers;

namespace NordaNex.Views
{
    public partial class MainDeskControl : UserControl
    {
        /// <summary>
        /// Room whose details the right panel shows. It is set by SelectRoom and RoomCard_Click and
        /// cleared by ClearDetail and after checkout. Most action handlers return early while it is
        /// null.
        /// </summary>
        private Room _selectedRoom;
        /// <summary>
        /// Active order of the selected room. SelectRoom loads it only for rooms with status 1 and
        /// leaves it null for any other status. Handlers that need an order return early when it is
        /// null, and each of them re-fetches it from the service after changing the order.
        /// </summary>
        private Order _currentOrder;
        /// <summary>
        /// Ticks every second to recompute the detail panel fees of the selected in-use room; see
        /// Timer_Tick.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Rooms from the last LoadRooms call. Status-1 rooms here also carry ActiveOrder, Deposit
        /// and DepositMethods. ApplyFilter, UpdateFilterCounts and the room loops in
        /// UpdateRealtimeStats read only this list, so they reflect the state as of the last load.
        /// </summary>
        private List<Room> _allRooms = new List<Room>();
        /// <summary>
        /// Items of _currentOrder. Every assignment falls back to an empty list, so LINQ over it
        /// does not meet null. The product fee is the sum of Price × Quantity over the items that
        /// are neither returned nor gifted.
        /// </summary>
        private List<OrderItem> _currentOrderItems = new List<OrderItem>();
        /// <summary>
        /// Filter key used by ApplyFilter: "active" keeps status 1, "free" keeps status 0 and
        /// "dirty" keeps status 2. "all", and any other value, shows the whole cache.
        /// </summary>
        private string _currentFilter = "all";
        /// <summary>
        /// Refreshes the stats bar every thirty seconds, independently of the detail timer.
        /// </summary>
        private DispatcherTimer _statsTimer;
        /// <summary>
        /// Whether the income and deposit figures are shown or masked. InitRevenueVisibility and
        /// the eye button set it, and UpdateRevenueDisplay applies it.
        /// </summary>
        private bool _revenueVisible = true;
        /// <summary>
        /// Set by ShowButtons to the mode chosen in SelectRoom or ClearDetail: "open", "active",
        /// "dirty" or "none".
        /// </summary>
        private string _lastButtonMode = "none"; // 上次按钮模式

        /// <summary>
        /// Builds the view and starts both timers. Room data is loaded later, in the Loaded
        /// handler.
        /// </summary>
        public MainDeskControl()
        {
            // A failure while building the markup is logged and then rethrown, so construction
            // still fails visibly.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                try
                {
                    // Appends to a log file in the user's temp folder. LoadRooms appends to the
                    // same file, so entries from both accumulate there.
                    var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lornetia_error.log");
                    System.IO.File.AppendAllText(tempPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] MainDeskControl InitializeComponent异常: {ex}\n\n");
                }
                catch { }
                // A bare rethrow keeps the original exception and its stack for the caller.
                throw;
            }

            // Started here, before the control is loaded. Each tick does nothing until a room with
            // an active, unpaused order is selected.
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            _timer.Start();

            // 统计栏定时器：每30秒刷新
            _statsTimer = new DispatcherTimer();
            _statsTimer.Interval = TimeSpan.FromSeconds(30);
            // UpdateRealtimeStats catches its own exceptions, so a failing tick does not stop this
            // timer.
            _statsTimer.Tick += (s, e) => UpdateRealtimeStats();
            _statsTimer.Start();

            // Data loading waits for Loaded, when the named elements exist and the control is in a
            // window.
            Loaded += MainDeskControl_Loaded;
        }

        /// <summary>
        /// Loads data when the control enters the visual tree. WPF can raise Loaded again when the
        /// control is re-attached, and each time the rooms are reloaded.
        /// </summary>
        private void MainDeskControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                App.LogSelf("MainDeskControl_Loaded: 开始");

                // Without a database, the root grid's children are replaced by a message and
                // loading stops. The timers keep running, but UpdateRealtimeStats returns at once
                // and Timer_Tick has no selection to work on.
                if (App.Database == null)
                {
                    App.LogSelf("MainDeskControl_Loaded: Database 为 null!");
                    var errPanel = new StackPanel { Margin = new Thickness(20) };
                    errPanel.Children.Add(new TextBlock
                    {
                        Text = "数据库未初始化，无法加载数据。",
                        FontSize = 16,
                        Foreground = new SolidColorBrush(Colors.Red)
                    });
                    errPanel.Children.Add(new TextBlock
                    {
                        Text = "请重启程序或联系技术支持。",
                        FontSize = 14,
                        Foreground = new SolidColorBrush(Colors.Gray),
                        Margin = new Thickness(0, 10, 0, 0)
                    });
                    // The message is swapped in only when the root content is a Grid; otherwise
                    // the panel is built and not attached.
                    if (Content is Grid contentGrid)
                    {
                        contentGrid.Children.Clear();
                        contentGrid.Children.Add(errPanel);
                    }
                    return;
                }

                App.LogSelf("MainDeskControl_Loaded: 开始 LoadRooms");
                // LoadRooms also applies the filter and refreshes the stats bar and the count
                // labels.
                LoadRooms();
                App.LogSelf("MainDeskControl_Loaded: LoadRooms 完成");

                // ★ 启动时默认选中"全部"
                if (FilterAll != null)
                {
                    // Setting IsChecked raises FilterAll_Checked, which sets the "all" filter and
                    // reapplies it once IsLoaded is true.
                    FilterAll.IsChecked = true;
                }

                // 根据权限初始化收入显示
                InitRevenueVisibility();

                App.LogSelf("MainDeskControl_Loaded: 完成");
            }
            catch (Exception ex)
            {
                // The exception is logged first, so the details survive even if building the error
                // panel fails.
                App.LogSelf($"MainDeskControl_Loaded异常: {ex}");
                var panel = new StackPanel { Margin = new Thickness(20) };
                panel.Children.Add(new TextBlock
                {
                    Text = "页面加载失败：" + ex.Message,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Colors.Red),
                    TextWrapping = TextWrapping.Wrap
                });
                // The inner exception message is added as a second, smaller line only when there
                // is one.
                if (ex.InnerException != null)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = "内部错误：" + ex.InnerException.Message,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Colors.Gray),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 5, 0, 0)
                    });
                }
                // The error panel takes the control's place, so the failure is shown.
                Content = panel;
            }
        }

        /// <summary>
        /// 应用主题色（dark=true 深色 / dark=false 浅色）
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            // Every failure is swallowed. An exception partway through leaves the brushes set
            // before it in place and the later ones unchanged.
            try
            {
                // The mode is stored on ThemeManager before any brush is built.
                NordaNex.Converters.ThemeManager.IsDarkMode = isDark;

                // Each colour is chosen by the flag: for example, isDark true gives a background
                // of 30,30,30 and false gives 245,245,245.
                var bgColor = isDark ? Color.FromRgb(30, 30, 30) : Color.FromRgb(245, 245, 245);
                var panelColor = isDark ? Color.FromRgb(44, 44, 44) : Color.FromRgb(255, 255, 255);
                var foreColor = isDark ? Color.FromRgb(255, 255, 255) : Color.FromRgb(51, 51, 51);
                var secondaryForeColor = isDark ? Color.FromRgb(176, 176, 176) : Color.FromRgb(102, 102, 102);
                var borderColor = isDark ? Color.FromRgb(64, 64, 64) : Color.FromRgb(221, 221, 221);
                var primaryColor = isDark ? Color.FromRgb(52, 152, 219) : Color.FromRgb(26, 82, 118);
                var filterBarBg = isDark ? Color.FromRgb(37, 37, 37) : Color.FromRgb(255, 255, 255);

                // Fresh brushes are created on every call and assigned directly to the elements.
                this.Background = new SolidColorBrush(bgColor);
                this.Foreground = new SolidColorBrush(foreColor);

                // 顶层背景
                if (RightPanel != null) RightPanel.Background = new SolidColorBrush(isDark ? Color.FromRgb(30, 30, 30) : Color.FromRgb(240, 242, 245));

                // 左面板背景与边框
                if (LeftPanel != null) { LeftPanel.Background = new SolidColorBrush(panelColor); LeftPanel.BorderBrush = new SolidColorBrush(borderColor); }
                // 左面板文字
                if (LeftContent != null) LeftContent.SetValue(TextElement.ForegroundProperty, new SolidColorBrush(foreColor));

                // 筛选栏背景与边框
                if (FilterBar != null) { FilterBar.Background = new SolidColorBrush(filterBarBg); FilterBar.BorderBrush = new SolidColorBrush(borderColor); }
                // Each element is null-checked before its brush is set, so a null element is
                // skipped instead of throwing and ending the method early.
                if (FilterSep != null) FilterSep.Fill = new SolidColorBrush(borderColor);

                // 详情面板文字
                if (DetailTitle != null) DetailTitle.Foreground = new SolidColorBrush(foreColor);
                if (DetailRoomNumber != null) DetailRoomNumber.Foreground = new SolidColorBrush(foreColor);
                if (DetailStatus != null) DetailStatus.Foreground = new SolidColorBrush(secondaryForeColor);
                if (StatLabelDeposit != null) StatLabelDeposit.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelDuration != null) LabelDuration.Foreground = new SolidColorBrush(secondaryForeColor);

                // 费用详情
                if (LabelFeeDetail != null) LabelFeeDetail.Foreground = new SolidColorBrush(foreColor);
                if (LabelRoomFee != null) LabelRoomFee.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelProductFee != null) LabelProductFee.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelTotalFee != null) LabelTotalFee.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelDepositPaid != null) LabelDepositPaid.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelBalance != null) LabelBalance.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelProducts != null) LabelProducts.Foreground = new SolidColorBrush(foreColor);

                // 详情面板数值
                if (DetailDeposit != null) DetailDeposit.Foreground = new SolidColorBrush(foreColor);
                if (DetailStartTime != null) DetailStartTime.Foreground = new SolidColorBrush(foreColor);
                if (DetailDuration != null) DetailDuration.Foreground = new SolidColorBrush(foreColor);
                if (DetailRoomFee != null) DetailRoomFee.Foreground = new SolidColorBrush(foreColor);
                if (DetailProductFee != null) DetailProductFee.Foreground = new SolidColorBrush(foreColor);
                // 总消费、已付押金保留固定颜色（红/绿）
                if (DetailTotalFee != null) DetailTotalFee.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                if (DetailDepositPaid != null) DetailDepositPaid.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96));
                if (DetailBalance != null) DetailBalance.Foreground = new SolidColorBrush(foreColor);

                // 分隔线
                var sepColor = isDark ? Color.FromRgb(64, 64, 64) : Color.FromRgb(224, 224, 224);
                if (Sep1 != null) Sep1.Fill = new SolidColorBrush(sepColor);
                if (SepFee != null) SepFee.Fill = new SolidColorBrush(sepColor);
                if (Sep2 != null) Sep2.Fill = new SolidColorBrush(sepColor);

                // ★ 操作按钮使用强调色
                if (BtnRetail != null) { BtnRetail.Background = new SolidColorBrush(primaryColor); BtnRetail.Foreground = new SolidColorBrush(Colors.White); }
                // Apart from the retail button, which follows primaryColor, the action buttons
                // keep the same fixed colours in both modes.
                if (BtnRefresh != null) { BtnRefresh.Background = new SolidColorBrush(Color.FromRgb(127, 140, 141)); BtnRefresh.Foreground = new SolidColorBrush(Colors.White); }
                if (BtnShiftHandover != null) { BtnShiftHandover.Background = new SolidColorBrush(Color.FromRgb(230, 126, 34)); BtnShiftHandover.Foreground = new SolidColorBrush(Colors.White); }
                if (BtnOrderQuery != null) { BtnOrderQuery.Background = new SolidColorBrush(Color.FromRgb(44, 62, 80)); BtnOrderQuery.Foreground = new SolidColorBrush(Colors.White); }

                // ★ 统计栏文字
                if (StatShiftTime != null) StatShiftTime.Foreground = new SolidColorBrush(foreColor);
                // The stats values keep fixed colours in both modes, and each masked twin gets the
                // same colour as its real value.
                if (StatCheckedOut != null) StatCheckedOut.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96));
                if (StatEstimateIncome != null) StatEstimateIncome.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                if (StatEstimateIncomeMasked != null) StatEstimateIncomeMasked.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                if (StatDeposit != null) StatDeposit.Foreground = new SolidColorBrush(Color.FromRgb(52, 152, 219));
                if (StatDepositMasked != null) StatDepositMasked.Foreground = new SolidColorBrush(Color.FromRgb(52, 152, 219));
                if (FilterAll != null) FilterAll.Foreground = new SolidColorBrush(foreColor);
                if (FilterActive != null) FilterActive.Foreground = new SolidColorBrush(foreColor);
                if (FilterFree != null) FilterFree.Foreground = new SolidColorBrush(foreColor);
                if (FilterDirty != null) FilterDirty.Foreground = new SolidColorBrush(foreColor);

                // 统计栏
                if (StatsBar != null) StatsBar.Background = new SolidColorBrush(isDark ? Color.FromRgb(37, 37, 37) : Color.FromRgb(247, 248, 250));
                if (LabelShiftTime != null) LabelShiftTime.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelCheckedOut != null) LabelCheckedOut.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelUnit != null) LabelUnit.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelEstIncome != null) LabelEstIncome.Foreground = new SolidColorBrush(secondaryForeColor);
                if (LabelDeposit != null) LabelDeposit.Foreground = new SolidColorBrush(secondaryForeColor);
                if (StatSep1 != null) StatSep1.Fill = new SolidColorBrush(borderColor);
                if (StatSep2 != null) StatSep2.Fill = new SolidColorBrush(borderColor);
                if (StatSep3 != null) StatSep3.Fill = new SolidColorBrush(borderColor);

                // 重新应用筛选状态
                ApplyFilter();
            }
            catch { }
        }
        /// <summary>
        /// Reloads the rooms and their active orders, then refreshes everything derived from them.
        /// The stats and counts read the ActiveOrder values attached in the loop, so they must run
        /// after it.
        /// </summary>
        private void LoadRooms()
        {
            try
            {
                // A null result becomes an empty list, so the filter, counts and stats work on
                // zero rooms.
                _allRooms = App.RoomService.GetAllActive() ?? new List<Room>();

                // Only status-1 rooms get an order, a deposit total and payment methods attached;
                // rooms with other statuses keep what the service returned.
                foreach (var room in _allRooms.Where(r => r.Status == 1))
                {
                    // A failure for one room leaves that room without ActiveOrder. The other rooms
                    // are still processed, and the stats loops skip that room.
                    try
                    {
                        var order = App.OrderService.GetActiveOrderByRoomId(room.Id, room.RoomNumber);
                        if (order != null)
                        {
                            room.ActiveOrder = order;
                            room.Deposit = App.OrderService.GetTotalDeposit(order.Id);
                            room.DepositMethods = App.OrderService.GetDepositMethodsDisplay(order.Id);
                        }
                    }
                    catch { }
                }

                // The cards are bound only after orders and deposits are attached, so they show
                // the enriched values.
                ApplyFilter();

                UpdateRealtimeStats();
                UpdateFilterCounts();
            }
            catch (Exception ex)
            {
                // Failures are written to the same temp log and otherwise ignored. If the read
                // itself threw, _allRooms keeps the previous list.
                try
                {
                    var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lornetia_error.log");
                    System.IO.File.AppendAllText(tempPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] LoadRooms异常: {ex}\n\n");
                }
                catch { }
            }
        }

        // ★ 更新筛选按钮上的台位数量显示
        private void UpdateFilterCounts()
        {
            try
            {
                // Example: 10 rooms with 4 at status 1, 5 at status 0 and 1 at status 2 give the
                // labels 全部(10), 已开台(4), 空闲(5) and 待清理(1). A room with status 3 is counted only in
                // the total.
                if (_allRooms == null) return;

                int total = _allRooms.Count;
                int inProgress = _allRooms.Count(r => r.Status == 1);
                int free = _allRooms.Count(r => r.Status == 0);
                int dirty = _allRooms.Count(r => r.Status == 2);

                // 更新按钮文字：状态 + 数量
                if (FilterAll != null)
                    FilterAll.Content = $"全部({total})";
                if (FilterActive != null)
                    FilterActive.Content = $"已开台({inProgress})";
                if (FilterFree != null)
                    FilterFree.Content = $"空闲({free})";
                if (FilterDirty != null)
                    FilterDirty.Content = $"待清理({dirty})";
            }
            catch { }
        }

        // 根据权限初始化收入显示
        private void InitRevenueVisibility()
        {
            // Without a current user, nothing is changed: _revenueVisible stays true and the
            // figures keep the visibility they had before this call.
            if (App.CurrentUser == null) return;

            // 先检查配置开关：如果营业统计收入为关闭，直接隐藏，不验证密码
            if (!SystemSettingService.ShowRevenueInfo())
            {
                // When the setting is off, the figures are masked for every role, admins included,
                // until the eye button is used.
                _revenueVisible = false;
                UpdateRevenueDisplay();
                return;
            }

            // Admins and users holding the "view_revenue" permission see the figures; everyone
            // else starts with them masked.
            if (App.CurrentUser.Role == UserRole.Admin || SystemSettingService.HasPermission(App.CurrentUser.Id, "view_revenue"))
            {
                _revenueVisible = true;
            }
            else
            {
                _revenueVisible = false;
            }
            UpdateRevenueDisplay();
        }

        // 更新收入数值显示/隐藏
        private void UpdateRevenueDisplay()
        {
            // Each figure has a masked twin, and exactly one of each pair is visible, chosen by
            // _revenueVisible.
            if (StatEstimateIncome != null) StatEstimateIncome.Visibility = _revenueVisible ? Visibility.Visible : Visibility.Collapsed;
            if (StatEstimateIncomeMasked != null) StatEstimateIncomeMasked.Visibility = _revenueVisible ? Visibility.Collapsed : Visibility.Visible;
            if (StatDeposit != null) StatDeposit.Visibility = _revenueVisible ? Visibility.Visible : Visibility.Collapsed;
            if (StatDepositMasked != null) StatDepositMasked.Visibility = _revenueVisible ? Visibility.Collapsed : Visibility.Visible;
            if (BtnViewRevenue != null)
            {
                // While the figures are shown, the button offers hiding; while they are masked, it
                // offers revealing behind the admin password.
                BtnViewRevenue.Content = _revenueVisible ? "🔒" : "👁";
                BtnViewRevenue.ToolTip = _revenueVisible ? "点击隐藏" : "点击查看（需admin密码）";
            }
        }

        // 眼睛按钮点击事件 - 需要admin密码验证
        private void BtnViewRevenue_Click(object sender, RoutedEventArgs e)
        {
            // Hiding needs no password: the flag flips, the display updates and the method
            // returns.
            if (_revenueVisible)
            {
                _revenueVisible = false;
                UpdateRevenueDisplay();
                return;
            }

            // 弹出密码验证对话框
            try
            {
                // The dialog is modal and owned by this control's window. Only an OK result goes
                // on to the password check.
                var dlg = new PasswordInputDialog("请输入admin密码以查看收入信息");
                dlg.Owner = Window.GetWindow(this);
                if (dlg.ShowDialog() == true)
                {
                    // A null password becomes an empty string before verification.
                    string enteredPwd = dlg.PasswordText ?? "";
                    // The typed password is checked against the stored hash of the user named
                    // "admin", whoever is logged in. A null UserService or a missing admin user
                    // leads to the warning branch.
                    var adminUser = App.UserService?.GetUserByUsername("admin");
                    if (adminUser != null && Lornetia.Shared.Helpers.SecurityHelper.VerifyPassword(enteredPwd, adminUser.PasswordHash, UserService.PasswordSalt))
                    {
                        _revenueVisible = true;
                        UpdateRevenueDisplay();
                        // The stats are recomputed after revealing, so the now-visible figures are
                        // current instead of up to thirty seconds old.
                        UpdateRealtimeStats();
                    }
                    else
                    {
                        MessageDialog.ShowWarning("密码错误，无法查看收入信息", "验证失败");
                    }
                }
            }
            catch (System.Xaml.XamlParseException xamlEx)
            {
                // XAML 解析异常
                var inner = xamlEx.InnerException?.Message ?? "";
                // Markup parse failures of the dialog are reported with the inner message. Other
                // exceptions, handled below, also report the exception type.
                MessageDialog.ShowError("验证窗口XAML解析失败:\n" + xamlEx.Message + "\n内部: " + inner, "错误");
            }
            catch (Exception ex)
            {
                var inner = ex.InnerException?.Message ?? "";
                MessageDialog.ShowError("打开验证窗口失败:\n" + ex.Message + "\n内部: " + inner + "\n类型: " + ex.GetType().Name, "错误");
            }
        }

        // ★ 实时统计刷新（每30秒）
        private void UpdateRealtimeStats()
        {
            // Everything is inside one catch, so an exception partway through leaves the fields
            // set before it updated and the later fields with their previous text.
            try
            {
                if (App.Database == null) return;

                // 交班时间
                var lastTime = App.ShiftHandoverService?.GetLastHandoverTime();
                // The time is null when there is no handover service or no handover record yet,
                // and then a fixed placeholder is shown.
                if (StatShiftTime != null)
                    StatShiftTime.Text = lastTime.HasValue ? lastTime.Value.ToString("yyyy/MM/dd HH:mm:ss") : "暂无交班记录";

                // ★ 合并查询：一次连接完成所有日统计查询
                var now = DateTime.Now;
                // Both bounds are text. For example, at 14:05:09 the window runs from that day's
                // 00:00:00 to 14:05:09, and the SQL compares these strings with EndTime and
                // CreatedAt.
                var todayStart = now.ToString("yyyy-MM-dd 00:00:00");
                var todayEnd = now.ToString("yyyy-MM-dd HH:mm:ss");

                // One connection serves all the queries and is disposed when the block ends.
                using (var conn = App.Database.GetConnection())
                {
                    // 已结账单数（状态=2）
                    var checkedOutCount = Dapper.SqlMapper.QueryFirstOrDefault<long>(conn,
                        "SELECT COUNT(*) FROM Orders WHERE Status = 2 AND EndTime >= @TodayStart AND EndTime <= @Now",
                        new { TodayStart = todayStart, Now = todayEnd });
                    // Counts orders with status 2 whose EndTime falls inside today's window.
                    if (StatCheckedOut != null)
                        StatCheckedOut.Text = checkedOutCount.ToString();

                    // 当日结账收入（已结账订单的实际收入）
                    var todayCheckoutRevenue = Dapper.SqlMapper.QueryFirstOrDefault<double>(conn,
                        "SELECT COALESCE(SUM(TotalAmount), 0) FROM Orders WHERE Status = 2 AND EndTime >= @TodayStart AND EndTime <= @Now",
                        new { TodayStart = todayStart, Now = todayEnd });

                    // 当日零售收入（RetailOrders）
                    var todayRetailRevenue = Dapper.SqlMapper.QueryFirstOrDefault<double>(conn,
                        "SELECT COALESCE(SUM(TotalAmount), 0) FROM RetailOrders WHERE CreatedAt >= @TodayStart AND CreatedAt <= @Now",
                        new { TodayStart = todayStart, Now = todayEnd });

                    // Realised income today is checkout totals plus retail totals, both in the
                    // same window.
                    double todayRealIncome = todayCheckoutRevenue + todayRetailRevenue;

                    // 预估收入（进行中的包间：按当前时长计费 + 开台至今商品费）
                    double activeRoomIncome = 0;
                    // Only rooms in the cache with an attached order are counted, so a room opened
                    // since the last LoadRooms is not in the estimate yet.
                    foreach (var room in _allRooms.Where(r => r.Status == 1 && r.ActiveOrder != null))
                    {
                        try
                        {
                            // If the fee calculation fails for one room, only that room's fee is
                            // left out; the loop continues.
                            var calculatedRoomFee = (double)App.OrderService.CalculateRoomFee(room.ActiveOrder.Id);
                            activeRoomIncome += calculatedRoomFee;
                        }
                        catch
                        {
                            // 计算失败则只算商品，不加入房费估算
                        }
                    }

                    // 进行中包间的商品费（Status=1 的订单累积商品费）
                    var activeProductFee = Dapper.SqlMapper.QueryFirstOrDefault<double>(conn,
                        "SELECT COALESCE(SUM(ProductFee), 0) FROM Orders WHERE Status = 1",
                        new { });
                    // The product fee is summed in SQL over every status-1 order in the database,
                    // not over the cache. Example: checkout 300 plus retail 50 plus room fees 120
                    // plus product fees 80 is shown as ¥550.00.
                    activeRoomIncome += activeProductFee;

                    double totalEstimateIncome = todayRealIncome + activeRoomIncome;
                    if (StatEstimateIncome != null)
                        StatEstimateIncome.Text = $"¥{totalEstimateIncome:F2}";

                    // 预收押金（进行中包间的押金合计）
                    double totalActiveDeposit = 0;
                    // This loop has no per-room catch, so an exception from any room ends the
                    // method and leaves the deposit figure at its previous text.
                    foreach (var room in _allRooms.Where(r => r.Status == 1 && r.ActiveOrder != null))
                    {
                        totalActiveDeposit += (double)App.OrderService.GetTotalDeposit(room.ActiveOrder.Id);
                    }
                    if (StatDeposit != null)
                        StatDeposit.Text = $"¥{totalActiveDeposit:F2}";
                }
            }
            catch { }
        }

        private void ApplyFilter()
        {
            // Does nothing when there is no items control.
            if (RoomsItemsControl == null) return;

            // For "all" or any unknown key, the cache list itself is bound without copying.
            List<Room> filtered = _allRooms;

            // ★ 台位状态筛选
            if (_currentFilter == "active")
                filtered = _allRooms.Where(r => r.Status == 1).ToList();
            else if (_currentFilter == "free")
                filtered = _allRooms.Where(r => r.Status == 0).ToList();
            else if (_currentFilter == "dirty")
                filtered = _allRooms.Where(r => r.Status == 2).ToList();

            // ItemsSource is cleared first because assigning the same list instance again would
            // not regenerate the cards.
            RoomsItemsControl.ItemsSource = null;
            RoomsItemsControl.ItemsSource = filtered;
        }

        /// <summary>
        /// Runs every second but only for a selected room whose current order has status 1. The
        /// detail fees are recomputed with the same formula as SelectRoom and checkout.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_selectedRoom != null && _currentOrder != null && _currentOrder.Status == 1)
                {
                    // While the order is paused, the panel keeps its last values until resume.
                    if (_currentOrder.IsPaused) return;

                    // The room fee is computed by the service on every tick; the product fee comes
                    // from the cached item list.
                    decimal roomFee = App.OrderService.CalculateRoomFee(_currentOrder.Id);
                    // Example: items of 2 × 15 and 1 × 8, where the 8 item is a gift, give a
                    // product fee of 30.
                    decimal productFee = _currentOrderItems.Where(i => i.IsReturned == 0 && i.IsGift == 0).Sum(i => i.Price * i.Quantity);
                    decimal totalFee = roomFee + productFee;
                    decimal totalDeposit = App.OrderService.GetTotalDeposit(_currentOrder.Id);
                    // A positive balance means money goes back to the guest. For example, a
                    // deposit of 200 against a total of 230 gives −30, shown as 补¥30.00 in red.
                    decimal balance = totalDeposit - totalFee;

                    Dispatcher.Invoke(() =>
                    {
                        if (DetailDuration != null)
                            DetailDuration.Text = _selectedRoom.DisplayDuration;
                        if (DetailRoomFee != null)
                            DetailRoomFee.Text = $"¥{roomFee:F2}";
                        if (DetailProductFee != null)
                            DetailProductFee.Text = $"¥{productFee:F2}";
                        if (DetailTotalFee != null)
                            DetailTotalFee.Text = $"¥{totalFee:F2}";
                        if (DetailDepositPaid != null)
                            DetailDepositPaid.Text = $"¥{totalDeposit:F2}";
                        if (DetailDepositMethod != null)
                        {
                            // The payment-method text is re-read from the service on every tick.
                            var methods = App.OrderService.GetDepositMethodsDisplay(_currentOrder.Id);
                            // "扫码" is widened to "扫码支付", and any other value is kept as it is.
                            var methodWord = methods == "扫码" ? "扫码支付" : (methods == "现金" ? "现金" : methods);
                            // An empty method shows nothing; otherwise it is wrapped in full-width
                            // brackets.
                            DetailDepositMethod.Text = string.IsNullOrEmpty(methodWord) ? "" : "（" + methodWord + "）";
                        }
                        if (DetailBalance != null)
                        {
                            // The sign picks the prefix, refund or top-up, and the colour; the
                            // amount is shown as an absolute value.
                            DetailBalance.Text = balance >= 0 ? $"退¥{balance:F2}" : $"补¥{Math.Abs(balance):F2}";
                            DetailBalance.Foreground = balance >= 0
                                ? new SolidColorBrush(Color.FromRgb(39, 174, 96))
                                : new SolidColorBrush(Color.FromRgb(231, 76, 60));
                        }
                    });
                }
            }
            catch { }
        }

        // ★ 点击包间卡片：空闲→开台，其他状态→选中或弹出菜单
        private void RoomCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Border carries its Room as DataContext. Clicks from anything else, or on
            // a card without a Room, are ignored.
            try
            {
                var border = sender as Border;
                if (border == null) return;
                var room = border.DataContext as Room;
                if (room == null) return;

                // 空闲台位：直接开台
                if (room.Status == 0)
                {
                    // A free room is selected and the open-table flow starts at once. The mouse
                    // arguments are passed on as routed event arguments.
                    _selectedRoom = room;
                    SelectRoom(room);
                    BtnOpenTable_Click(sender, e);
                    return;
                }

                // 待清理或其他状态：弹出操作菜单
                if (room.Status == 2 || room.Status == 3)
                {
                    // Rooms with status 2 or 3 open the action menu on the first click.
                    _selectedRoom = room;
                    SelectRoom(room);
                    ShowRoomActionMenu(border);
                    return;
                }

                // 再次点击已选中的包间：弹出操作菜单
                if (_selectedRoom != null && _selectedRoom.Id == room.Id)
                {
                    // For an in-use room, the first click only selects it, reaching SelectRoom
                    // below. A second click on the same Id opens the menu. Ids are compared
                    // because LoadRooms replaces the Room objects.
                    _selectedRoom = room;
                    SelectRoom(room);
                    ShowRoomActionMenu(border);
                    return;
                }

                // 选中新包间
                SelectRoom(room);
            }
            catch (Exception ex)
            {
                // Any failure in selection or in the started flow is shown as a single error
                // message.
                MessageDialog.ShowError("操作失败: " + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Resets the selection state and zeroes the panel before filling it, so figures from the
        /// previous room never remain. Then it branches on the room's status.
        /// </summary>
        private void SelectRoom(Room room)
        {
            _selectedRoom = room;
            _currentOrder = null;
            _currentOrderItems = new List<OrderItem>();

            // The text comes from the Room display properties, so these values show even when no
            // order is found.
            if (DetailRoomNumber != null) DetailRoomNumber.Text = room.RoomNumber + "号";
            if (DetailStatus != null) DetailStatus.Text = room.StatusText;
            if (DetailDeposit != null) DetailDeposit.Text = room.DepositDisplay;
            if (DetailStartTime != null) DetailStartTime.Text = room.StartTimeFull;
            if (DetailDuration != null) DetailDuration.Text = room.DisplayDuration;
            if (DetailRoomFee != null) DetailRoomFee.Text = "¥0.00";
            if (DetailProductFee != null) DetailProductFee.Text = "¥0.00";
            if (DetailTotalFee != null) DetailTotalFee.Text = "¥0.00";
            if (DetailDepositPaid != null) DetailDepositPaid.Text = "¥0.00";
            if (DetailDepositMethod != null) DetailDepositMethod.Text = "";
            if (DetailBalance != null) DetailBalance.Text = "¥0.00";
            if (OrderItemsList != null) OrderItemsList.ItemsSource = null;

            if (room.Status == 0)
            {
                // 空闲包间
                ShowButtons("open");
            }
            else if (room.Status == 1)
            {
                // For an in-use room, the order is re-read from the service instead of the cache.
                // A failure anywhere below leaves the zeroed panel and still sets the active mode.
                try
                {
                    _currentOrder = App.OrderService.GetActiveOrderByRoomId(room.Id, room.RoomNumber);
                    // The order is copied onto the Room even when it is null, so the card and the
                    // stats see the current state.
                    room.ActiveOrder = _currentOrder; // 同步到 Room 对象

                    if (_currentOrder != null)
                    {
                        // 刷新押金（可能加了押金）
                        room.Deposit = App.OrderService.GetTotalDeposit(_currentOrder.Id);
                        // Refreshes the cached deposit data on the Room, since deposits may have
                        // been added since the last load.
                        room.DepositMethods = App.OrderService.GetDepositMethodsDisplay(_currentOrder.Id);

                        // The items must be loaded before RefreshOrderItemsDisplay, which computes
                        // the product fee from them.
                        _currentOrderItems = App.OrderService.GetOrderItems(_currentOrder.Id) ?? new List<OrderItem>();
                        RefreshOrderItemsDisplay();

                        // 实时更新已付押金显示
                        decimal depositAmt = App.OrderService.GetTotalDeposit(_currentOrder.Id);
                        // The deposit label is overwritten with the fresh total instead of the
                        // Room's DepositDisplay text set above.
                        if (DetailDeposit != null)
                            DetailDeposit.Text = $"¥{depositAmt:F2}";

                        // 预结账费用（进入包间即计算，TotalFee = RoomFee + ProductFee 始终一致）
                        try
                        {
                            // Uses the same formula as Timer_Tick and checkout, so the panel
                            // matches what checkout will charge at this moment.
                            decimal roomFee = App.OrderService.CalculateRoomFee(_currentOrder.Id);
                            decimal productFee = _currentOrderItems.Where(i => i.IsReturned == 0 && i.IsGift == 0).Sum(i => i.Price * i.Quantity);
                            decimal totalFee = roomFee + productFee;
                            decimal totalDeposit = App.OrderService.GetTotalDeposit(_currentOrder.Id);
                            decimal balance = totalDeposit - totalFee;

                            if (DetailRoomFee != null) DetailRoomFee.Text = $"¥{roomFee:F2}";
                            if (DetailProductFee != null) DetailProductFee.Text = $"¥{productFee:F2}";
                            if (DetailTotalFee != null) DetailTotalFee.Text = $"¥{totalFee:F2}";
                            if (DetailDepositPaid != null) DetailDepositPaid.Text = $"¥{totalDeposit:F2}";
                            if (DetailDepositMethod != null)
                            {
                                var methods = App.OrderService.GetDepositMethodsDisplay(_currentOrder.Id);
                                var methodWord = methods == "扫码" ? "扫码支付" : (methods == "现金" ? "现金" : methods);
                                DetailDepositMethod.Text = string.IsNullOrEmpty(methodWord) ? "" : "（" + methodWord + "）";
                            }
                            if (DetailBalance != null)
                            {
                                DetailBalance.Text = balance >= 0 ? $"退¥{balance:F2}" : $"补¥{Math.Abs(balance):F2}";
                                DetailBalance.Foreground = balance >= 0
                                    ? new SolidColorBrush(Color.FromRgb(39, 174, 96))
                                    : new SolidColorBrush(Color.FromRgb(231, 76, 60));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                // The mode is set to active even when no order was found or loading threw.
                ShowButtons("active");
            }
            else if (room.Status == 2)
            {
                ShowButtons("dirty");
            }
            else
            {
                // Status 3 and any other value leave the mode at none.
                ShowButtons("none");
            }
        }

        /// <summary>
        /// Only records the mode; nothing on screen changes here.
        /// </summary>
        private void ShowButtons(string mode)
        {
            // 仅记录当前按钮模式
            _lastButtonMode = mode;
        }

        // ★ 弹出房间操作菜单
        private void ShowRoomActionMenu(FrameworkElement anchor)
        {
            // The dialog receives the selected room, and its SelectedAction string picks one of
            // six handlers.
            try
            {
                if (_selectedRoom == null) return;

                var dlg = new RoomActionDialog(_selectedRoom);
                dlg.Owner = Window.GetWindow(this);
                // Only an OK result with a non-empty action continues; an unknown action string
                // matches no case and does nothing.
                if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedAction))
                {
                    switch (dlg.SelectedAction)
                    {
                        case "checkout":
                            // The handlers get null sender and arguments. None of the six reads
                            // them, and each still runs its own permission check and null guards.
                            BtnCheckout_Click(null, null);
                            break;
                        case "addproduct":
                            BtnAddProduct_Click(null, null);
                            break;
                        case "pause":
                            BtnPauseResume_Click(null, null);
                            break;
                        case "transfer":
                            BtnTransfer_Click(null, null);
                            break;
                        case "cleandone":
                            BtnCleanDone_Click(null, null);
                            break;
                        case "restore":
                            BtnRestoreRoom_Click(null, null);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged before the message is shown.
                App.LogSelf("弹出操作对话框失败: " + ex.Message);
                MessageDialog.ShowError("弹出操作对话框失败: " + ex.Message, "错误");
            }
        }

        private void BtnOpenTable_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes first, so an unauthorised user sees the warning even when
            // no room is selected.
            if (!CheckPerm("desk_open")) return;
            if (_selectedRoom == null) return;
            try
            {
                // The Id and number are captured now because the background callback may run after
                // _selectedRoom has changed.
                var id = _selectedRoom.Id;
                var roomNumber = _selectedRoom.RoomNumber.ToString();

                // 创建扫码回调（支付确认后在后台完成开台）
                Action<NordaNex.Services.PendingPaymentInfo> scanCallback = (info) =>
                {
                    try
                    {
                        // 写入数据库（后台开台）
                        var room = App.RoomService.GetById(info.RoomId);
                        // If the room is no longer free when the payment arrives, no order is
                        // created; the user is told the payment was received and the list is
                        // reloaded.
                        if (room != null && room.Status != 0)
                        {
                            MessageDialog.ShowInfo(
                                $"{info.RoomNumber}号已被其他人开台，本次支付 ¥{info.Amount:F2} 已收到，请联系商家处理。",
                                "提示");
                            LoadRooms();
                            return;
                        }
                        // When no user name is set, the cashier is recorded as "admin".
                        var cashier = App.CurrentUserName ?? "admin";
                        // The order is recorded as a scan payment, with the payment info's OrderId
                        // as its payment order number and an empty second order number.
                        App.OrderService.CreateOrder(info.RoomId, info.RoomNumber, info.Amount, cashier, "扫码", info.OrderId, "");
                        // The status is set after the order is created. The same order is used in
                        // the dialog path below.
                        App.RoomService.UpdateStatus(info.RoomId, 1);
                        MessageDialog.ShowInfo(
                            $"{info.RoomNumber}号已开台！\n押金 ¥{info.Amount:F2}（扫码·后台确认）",
                            "开台成功");
                        LoadRooms();
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.ShowError("后台开台失败: " + ex.Message, "错误");
                    }
                };

                // The window starts with the room's cached deposit and half-hour price and gets
                // the callback for late payments.
                var win = new OpenRoomWindow(roomNumber, _selectedRoom.Deposit, _selectedRoom.PricePerHalfHour, id, scanCallback);
                win.Owner = Window.GetWindow(this);
                if (win.ShowDialog() == true)
                {
                    var cashier = App.CurrentUserName ?? "admin";
                    // A PaymentType of 1 is recorded as cash, and every other value as a scan
                    // payment.
                    var paymentTypeStr = win.PaymentType == 1 ? "现金" : "扫码";
                    var paymentOrderNoStr = win.PaymentOrderNo ?? "";
                    var yeepayOrderNoStr = win.YeepayOrderNo ?? "";
                    App.OrderService.CreateOrder(id, roomNumber, win.Deposit, cashier, paymentTypeStr, paymentOrderNoStr, yeepayOrderNoStr);
                    App.RoomService.UpdateStatus(id, 1);
                    // A deposit of zero or less is reported as opening without a deposit.
                    var depositDesc = win.Deposit > 0 ? $"押金 ¥{win.Deposit:F2}（{paymentTypeStr}）" : "零押金开台";
                    MessageDialog.ShowInfo(roomNumber + "号已开台！\n" + depositDesc, "开台成功");
                    // The reload shows the room as in use; the detail panel keeps its previous
                    // contents until the next selection.
                    LoadRooms();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("开台失败: " + ex.Message, "错误");
            }
        }

        // 结账
        private void BtnCheckout_Click(object sender, RoutedEventArgs e)
        {
            // Checkout needs the desk_close permission and a selected room with an active order.
            if (!CheckPerm("desk_close")) return;
            if (_selectedRoom == null || _currentOrder == null) return;
            try
            {
                // 计算房费与商品费
                decimal roomFee = App.OrderService.CalculateRoomFee(_currentOrder.Id);
                // Fees are computed here with the panel's formula and passed to the window, so the
                // window and the panel show the same totals.
                decimal productFee = _currentOrderItems.Where(i => i.IsReturned == 0 && i.IsGift == 0)
                    .Sum(i => i.Price * i.Quantity);
                decimal totalFee = roomFee + productFee;

                // 传入预估总费用给结账窗口，确保与台位费用面板一致
                var win = new CheckoutWindow(_selectedRoom, roomFee, productFee, totalFee);
                // The checkout window is modal and owned by this control's window; only an OK
                // result goes on to save.
                win.Owner = Window.GetWindow(this);
                if (win.ShowDialog() == true)
                {
                    var payment = win.PaymentMethod;
                    var refundOrderNo = win.RefundPaymentOrderNo ?? "";
                    var yeepayOrderNo = win.YeepayOrderNo ?? "";
                    // When the save reports failure, the method returns with the room still
                    // occupied and all selection state unchanged, so checkout can be retried.
                    if (!App.OrderService.CheckoutOrder(_currentOrder.Id, totalFee, roomFee, productFee, payment, win.RefundAmount, win.ExtraAmount, win.RefundMethod, refundOrderNo,
                        yeepayOrderNo, win.DiscountAmount, win.DiscountNoteText))
                    {
                        MessageDialog.ShowError("结账保存失败，台位保持占用，请重新点击结账", "结账失败");
                        return;
                    }
                    // The room moves to status 2 only after the order save succeeded.
                    App.RoomService.UpdateStatus(_selectedRoom.Id, 2);

                    // ★ 自动打印结账小票（如果配置开启）
                    try
                    {
                        // Printing runs only when it is enabled, and any printing failure is
                        // swallowed, so a completed checkout is never undone by the printer.
                        if (NordaNex.Services.ReceiptPrinterService.IsPrinterEnabled())
                        {
                            // 从数据库实时查询，避免使用可能过期的内存 _currentOrder
                            var completedOrder = App.OrderService.GetOrderById(_currentOrder.Id);
                            var items = App.OrderService.GetOrderItems(_currentOrder.Id);
                            var printer = new NordaNex.Services.ReceiptPrinterService(
                                NordaNex.Services.ReceiptPrinterService.LoadConfig());
                            // Every item of the order goes onto the receipt, with gifts flagged
                            // through IsGift.
                            var receiptItems = items.Select(i => new NordaNex.Services.ReceiptItem
                            {
                                Name = i.ProductName ?? "",
                                Quantity = i.Quantity,
                                UnitPrice = i.Price,
                                TotalPrice = i.Price * i.Quantity,
                                IsGift = i.IsGift == 1
                            }).ToList();
                            decimal depositTotal = App.OrderService.GetTotalDeposit(_currentOrder.Id);
                            // Example: an initial deposit of 100 with deposits totalling 150 gives
                            // deposit 100, extra 50 and an extra count of 1. With no initial
                            // deposit, the whole total is the deposit and the extra is 0.
                            decimal deposit = completedOrder.InitialDeposit > 0
                                ? completedOrder.InitialDeposit
                                : depositTotal;
                            // The paid amount is the order total minus all deposits, clamped at
                            // zero. For example, a total of 230 with deposits of 150 gives 80, and
                            // a total of 120 with 150 gives 0.
                            var receiptData = printer.BuildCheckoutReceipt(
                                shopName: Lornetia.Shared.Services.BrandService.Config.BrandName,
                                roomNumber: completedOrder.TableNumber ?? "",
                                startTime: completedOrder.StartTime.ToString("yyyy/MM/dd HH:mm"),
                                endTime: completedOrder.EndTime?.ToString("yyyy/MM/dd HH:mm") ?? "",
                                duration: string.Format("{0:0.0}小时", completedOrder.EndTime.HasValue ? (completedOrder.EndTime.Value - completedOrder.StartTime).TotalHours : 0),
                                roomFee: completedOrder.RoomFee,
                                items: receiptItems,
                                totalAmount: completedOrder.TotalAmount,
                                deposit: deposit,
                                depositExtra: depositTotal - deposit,
                                depositExtraCount: depositTotal > deposit ? 1 : 0,
                                paidAmount: System.Math.Max(0, completedOrder.TotalAmount - App.OrderService.GetTotalDeposit(_currentOrder.Id)),
                                paymentType: win.PaymentMethod ?? "",
                                operatorName: completedOrder.OperatorName ?? ""
                            );
                            printer.Print(receiptData);
                        }
                    }
                    catch { }

                    // The reload shows the new status, and ClearDetail also resets the three
                    // selection fields that were just cleared.
                    LoadRooms();
                    _selectedRoom = null;
                    _currentOrder = null;
                    _currentOrderItems = new List<OrderItem>();
                    ClearDetail();
                }
            }
            catch (Exception ex) { MessageDialog.ShowError("结账失败: " + ex.Message, "错误"); }
        }

        private void BtnAddProduct_Click(object sender, RoutedEventArgs e)
        {
            // Adding products needs the retail permission and an active order on the selected
            // room.
            if (!CheckPerm("retail")) return;
            if (_selectedRoom == null || _currentOrder == null) return;
            try
            {
                // The window works on the order Id directly; this control only re-reads the data
                // afterwards.
                var win = new AddProductWindow(_currentOrder.Id);
                win.Owner = Window.GetWindow(this);
                if (win.ShowDialog() == true)
                {
                    // The order and its items are re-read after the dialog so the fees include the
                    // new products.
                    _currentOrder = App.OrderService.GetActiveOrderByRoomId(_selectedRoom.Id, _selectedRoom.RoomNumber);
                    if (_selectedRoom != null && _currentOrder != null)
                    {
                        _selectedRoom.ActiveOrder = _currentOrder; // 同步到 Room 对象
                    }
                    _currentOrderItems = App.OrderService.GetOrderItems(_currentOrder.Id) ?? new List<OrderItem>();
                    RefreshOrderItemsDisplay();
                }
            }
            catch (Exception ex) { MessageDialog.ShowError("加商品失败: " + ex.Message, "错误"); }
        }

        private void BtnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            // Pause and resume are guarded by the desk_close permission, and a missing selection
            // gets a warning.
            if (!CheckPerm("desk_close")) return;
            if (_selectedRoom == null || _currentOrder == null) { MessageDialog.ShowWarning("请先选择一个在用中的包间", "提示"); return; }
            try
            {
                // The state before the toggle chooses which message is shown.
                bool wasPaused = _currentOrder.IsPaused;
                App.OrderService.TogglePause(_currentOrder.Id);
                // Re-reading the order updates IsPaused, which Timer_Tick checks to freeze or
                // resume the fee display.
                _currentOrder = App.OrderService.GetActiveOrderByRoomId(_selectedRoom.Id, _selectedRoom.RoomNumber);
                if (_selectedRoom != null && _currentOrder != null)
                {
                    _selectedRoom.ActiveOrder = _currentOrder; // 同步到 Room 对象
                }
                MessageDialog.ShowInfo(wasPaused ? (_selectedRoom.RoomNumber + "号已继续计费") : (_selectedRoom.RoomNumber + "号已暂停，暂停期间不计费"), "提示");
            }
            catch (Exception ex) { MessageDialog.ShowError("操作失败: " + ex.Message, "错误"); }
        }

        private void BtnTransfer_Click(object sender, RoutedEventArgs e)
        {
            // Transfer needs the desk_close permission and an active order on the selected room.
            if (!CheckPerm("desk_close")) return;
            if (_selectedRoom == null || _currentOrder == null) return;
            try
            {
                // Free rooms are read from the service, not the cache, so a room opened elsewhere
                // is not offered.
                var availableRooms = App.RoomService.GetAllActive().FindAll(r => r.Status == 0);
                if (availableRooms.Count == 0)
                {
                    MessageDialog.ShowWarning("当前没有空闲台位可以转入！", "提示");
                    return;
                }

                // The transfer window is shown without an owner.
                var dialog = new TransferRoomWindow(_selectedRoom.RoomNumber, availableRooms);
                if (dialog.ShowDialog() == true)
                {
                    int newRoomId = dialog.SelectedRoomId;
                    string newRoomNumber = dialog.SelectedRoomNumber;

                    // Cancelling the confirmation leaves the order and both rooms unchanged.
                    if (!ConfirmDialog.Show($"确认将 {_selectedRoom.RoomNumber}号 转到 {newRoomNumber}号？\n\n订单信息将自动转移到新台位。", "转台确认", "确认", "取消"))
                        return;

                    // The source room's half-hour price is passed with the order, and the move
                    // itself is done by the service.
                    App.OrderService.TransferOrder(
                        _currentOrder.Id,
                        _selectedRoom.Id,
                        _selectedRoom.PricePerHalfHour,
                        newRoomId,
                        newRoomNumber
                    );

                    // The old room goes straight back to free (0), not to status 2, and the new
                    // room becomes in use.
                    App.RoomService.UpdateStatus(_selectedRoom.Id, 0);
                    App.RoomService.UpdateStatus(newRoomId, 1);

                    MessageDialog.ShowInfo($"已从 {_selectedRoom.RoomNumber}号 转到 {newRoomNumber}号！", "转台成功");
                    LoadRooms();
                    // The reload comes before clearing, so the panel is empty and the list shows
                    // both rooms with their new statuses.
                    ClearDetail();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("转台失败: " + ex.Message, "错误");
            }
        }

        private void BtnCleanDone_Click(object sender, RoutedEventArgs e)
        {
            // Marks the selected room free. This needs the desk_clean permission and a selected
            // room.
            if (!CheckPerm("desk_clean")) return;
            if (_selectedRoom == null) return;
            try { App.RoomService.UpdateStatus(_selectedRoom.Id, 0); LoadRooms(); ClearDetail(); }
            catch (Exception ex) { MessageDialog.ShowError("操作失败: " + ex.Message, "错误"); }
        }

        private void BtnRestoreRoom_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("desk_clean")) return;
            if (_selectedRoom == null) return;
            // Performs the same calls as the clean-done handler: set status 0, reload, clear the
            // panel.
            try { App.RoomService.UpdateStatus(_selectedRoom.Id, 0); LoadRooms(); ClearDetail(); }
            catch (Exception ex) { MessageDialog.ShowError("操作失败: " + ex.Message, "错误"); }
        }

        private void BtnRetail_Click(object sender, RoutedEventArgs e)
        {
            // Opens the retail sale window under the retail permission.
            if (!CheckPerm("retail")) return;
            try
            {
                var win = new RetailWindow();
                win.Owner = Window.GetWindow(this);
                win.ShowDialog();
                // 零售不改变包间数据，关闭后无需刷新包间列表
            }
            catch (Exception ex) { MessageDialog.ShowError("零售失败: " + ex.Message, "错误"); }
        }

        /// <summary>
        /// Reloads the rooms and then rebuilds the panel for the same room from fresh data.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 只刷新包间列表和统计数据，不销毁右侧详情面板
                LoadRooms();

                // 如果当前有选中的包间，重新加载该包间的详情
                if (_selectedRoom != null)
                {
                    // The room is matched by Id because LoadRooms created new objects. SelectRoom
                    // reloads its order and items, and a room that is gone clears the panel.
                    var freshRoom = _allRooms.FirstOrDefault(r => r.Id == _selectedRoom.Id);
                    if (freshRoom != null)
                        SelectRoom(freshRoom);
                    else
                        ClearDetail();
                }
            }
            catch (Exception ex)
            {
                // Any failure during the reload or reselection is shown as one error message.
                MessageDialog.ShowError("刷新失败: " + ex.Message, "错误");
            }
        }

        private void BtnShiftHandover_Click(object sender, RoutedEventArgs e)
        {
            // The handover window receives the shared database object.
            if (!CheckPerm("shift_handover")) return;
            try
            {
                var win = new ShiftHandoverWindow(App.Database);
                win.Owner = Window.GetWindow(this);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("交班失败: " + ex.Message, "错误");
            }
        }

        private void BtnOrderQuery_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("desk_order")) return;
            try
            {
                var win = new OrderQueryWindow();
                win.Owner = Window.GetWindow(this);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // The inner exception's message and stack are appended only when present.
                var innerInfo = ex.InnerException != null
                    ? $"\n\n内部异常: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}"
                    : "";
                MessageDialog.ShowError("订单查询失败: " + ex.Message + "\n\n类型: " + ex.GetType().Name + "\n\n堆栈:\n" + ex.StackTrace + innerInfo, "错误");
            }
        }

        private void BtnGiftItem_Click(object sender, RoutedEventArgs e)
        {
            // Gifting uses the user's CanGift flag instead of CheckPerm, and returns without any
            // message when it is not allowed.
            if (App.CurrentUser == null || !App.CurrentUser.CanGift) return;
            try
            {
                var btn = sender as Button;
                if (btn == null) return;
                // The button's Tag holds the item Id as an int.
                var itemId = (int)btn.Tag;
                var item = _currentOrderItems.FirstOrDefault(i => i.Id == itemId);
                // Items that are already gifted or returned are ignored.
                if (item == null || item.IsGift == 1 || item.IsReturned == 1) return;

                if (!ConfirmDialog.Show($"确认将 {item.ProductName} 设为赠送？\n赠送后该商品不计入消费金额。", "赠送确认", "确认", "取消"))
                    return;

                // After the service marks the item as a gift, the order and items are re-read, so
                // the product fee drops by that item.
                App.OrderService.GiftOrderItem(itemId);
                _currentOrder = App.OrderService.GetActiveOrderByRoomId(_selectedRoom.Id, _selectedRoom.RoomNumber);
                if (_selectedRoom != null && _currentOrder != null)
                {
                    _selectedRoom.ActiveOrder = _currentOrder; // 同步到 Room 对象
                }
                // With no active order, the Id 0 is used for the item lookup.
                _currentOrderItems = App.OrderService.GetOrderItems(_currentOrder?.Id ?? 0) ?? new List<OrderItem>();
                RefreshOrderItemsDisplay();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("赠送失败: " + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Rebinds the item list with per-item gift-button visibility, then recomputes product fee,
        /// total, deposit and balance for the current order.
        /// </summary>
        private void RefreshOrderItemsDisplay()
        {
            // 重新渲染商品列表（赠送/退货状态也会更新）
            if (_currentOrderItems != null && OrderItemsList != null)
            {
                // 为每项设置 CanGiftVisible：已赠送或已退货的商品不显示赠送按钮
                var hasGiftPermission = App.CurrentUser != null && App.CurrentUser.CanGift;
                foreach (var item in _currentOrderItems)
                {
                    // The gift button shows only for users with CanGift and for items that are
                    // neither gifted nor returned.
                    item.CanGiftVisible = hasGiftPermission && item.IsGift == 0 && item.IsReturned == 0;
                }

                // Cleared first so that rebinding regenerates the rows even when the list instance
                // is the same.
                OrderItemsList.ItemsSource = null;
                OrderItemsList.ItemsSource = _currentOrderItems;
            }

            // 同时更新费用详情区域的产品费/总消费/预估余额（不含房费，房费由 Timer 实时更新）
            if (_currentOrder != null)
            {
                // The room fee is computed so the total and balance include it.
                decimal roomFee = App.OrderService.CalculateRoomFee(_currentOrder.Id);
                decimal productFee = _currentOrderItems.Where(i => i.IsReturned == 0 && i.IsGift == 0).Sum(i => i.Price * i.Quantity);
                decimal totalFee = roomFee + productFee;
                decimal totalDeposit = App.OrderService.GetTotalDeposit(_currentOrder.Id);
                decimal balance = totalDeposit - totalFee;
                // Updated only when the element exists; the same pattern guards every label below.
                if (DetailProductFee != null)
                    DetailProductFee.Text = $"¥{productFee:F2}";
                if (DetailTotalFee != null)
                    DetailTotalFee.Text = $"¥{totalFee:F2}";
                if (DetailDepositPaid != null)
                    DetailDepositPaid.Text = $"¥{totalDeposit:F2}";
                if (DetailBalance != null)
                {
                    // Uses the same sign rule and colours as Timer_Tick.
                    DetailBalance.Text = balance >= 0 ? $"退¥{balance:F2}" : $"补¥{Math.Abs(balance):F2}";
                    DetailBalance.Foreground = balance >= 0
                        ? new SolidColorBrush(Color.FromRgb(39, 174, 96))
                        : new SolidColorBrush(Color.FromRgb(231, 76, 60));
                }
            }
        }

        private void BtnReturnItem_Click(object sender, RoutedEventArgs e)
        {
            // Returning an item is guarded by the deposit_refund permission.
            if (!CheckPerm("deposit_refund")) return;
            try
            {
                var btn = sender as Button;
                if (btn == null) return;
                int itemId = (int)btn.Tag;
                var item = _currentOrderItems.FirstOrDefault(i => i.Id == itemId);
                // Any item found in the current list can be returned after confirmation.
                if (item == null) return;

                if (!ConfirmDialog.Show($"确认退货 {item.ProductName}？", "退货确认", "确认", "取消"))
                    return;

                // After the service records the return, the order and items are re-read so the
                // fees drop.
                App.OrderService.ReturnOrderItem(itemId);
                _currentOrder = App.OrderService.GetActiveOrderByRoomId(_selectedRoom.Id, _selectedRoom.RoomNumber);
                if (_selectedRoom != null && _currentOrder != null)
                {
                    _selectedRoom.ActiveOrder = _currentOrder; // 同步到 Room 对象
                }
                _currentOrderItems = App.OrderService.GetOrderItems(_currentOrder.Id) ?? new List<OrderItem>();
                RefreshOrderItemsDisplay();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("退货失败: " + ex.Message, "错误");
            }
        }

        private void BtnExchangeItem_Click(object sender, RoutedEventArgs e)
        {
            // Exchange is guarded by the retail permission and needs both the item and an active
            // order.
            if (!CheckPerm("retail")) return;
            try
            {
                var btn = sender as Button;
                if (btn == null) return;
                int itemId = (int)btn.Tag;
                var item = _currentOrderItems.FirstOrDefault(i => i.Id == itemId);
                if (item == null || _currentOrder == null) return;

                // AddProductWindow gets the order Id and the item being exchanged.
                var win = new AddProductWindow(_currentOrder.Id, item);
                win.Owner = Window.GetWindow(this);
                if (win.ShowDialog() == true)
                {
                    // The order and items are re-read after an OK result, as in the add-product
                    // handler.
                    _currentOrder = App.OrderService.GetActiveOrderByRoomId(_selectedRoom.Id, _selectedRoom.RoomNumber);
                    if (_selectedRoom != null && _currentOrder != null)
                    {
                        _selectedRoom.ActiveOrder = _currentOrder; // 同步到 Room 对象
                    }
                    _currentOrderItems = App.OrderService.GetOrderItems(_currentOrder.Id) ?? new List<OrderItem>();
                    RefreshOrderItemsDisplay();
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("换货失败: " + ex.Message, "错误");
            }
        }

        // 清除详情面板
        private void ClearDetail()
        {
            // Resets the selection state and writes placeholder text into every detail field.
            _selectedRoom = null;
            _currentOrder = null;
            _currentOrderItems = new List<OrderItem>();
            if (DetailRoomNumber != null) DetailRoomNumber.Text = "未选择包间";
            if (DetailStatus != null) DetailStatus.Text = "";
            if (DetailDeposit != null) DetailDeposit.Text = "¥0.00";
            if (DetailStartTime != null) DetailStartTime.Text = "----:--";
            if (DetailDuration != null) DetailDuration.Text = "0小时0分钟";
            if (DetailRoomFee != null) DetailRoomFee.Text = "¥0.00";
            if (DetailProductFee != null) DetailProductFee.Text = "¥0.00";
            if (DetailTotalFee != null) DetailTotalFee.Text = "¥0.00";
            if (DetailDepositPaid != null) DetailDepositPaid.Text = "¥0.00";
            if (DetailDepositMethod != null) DetailDepositMethod.Text = "";
            if (DetailBalance != null) DetailBalance.Text = "¥0.00";
            if (OrderItemsList != null) OrderItemsList.ItemsSource = null;
            // The mode becomes "none", as for a room with an unknown status.
            ShowButtons("none");
        }

        // 分类筛选
        private void FilterAll_Checked(object sender, RoutedEventArgs e)
        {
            // Events raised before the control is loaded are ignored, so the filter stays at its
            // default "all".
            if (!this.IsLoaded) return;
            _currentFilter = "all";
            ApplyFilter();
        }

        private void FilterActive_Checked(object sender, RoutedEventArgs e)
        {
            // Shows only rooms with status 1.
            if (!this.IsLoaded) return;
            _currentFilter = "active";
            ApplyFilter();
        }

        private void FilterFree_Checked(object sender, RoutedEventArgs e)
        {
            // Shows only rooms with status 0.
            if (!this.IsLoaded) return;
            _currentFilter = "free";
            ApplyFilter();
        }

        private void FilterDirty_Checked(object sender, RoutedEventArgs e)
        {
            // Shows only rooms with status 2.
            if (!this.IsLoaded) return;
            _currentFilter = "dirty";
            ApplyFilter();
        }

        // ★ 权限检查（只拦截权限细分功能，保留原有检查如 CanGift 等）
        private bool CheckPerm(string permissionCode)
        {
            // With no user, the check fails silently without showing a message.
            if (App.CurrentUser == null) return false;
            // 管理员拥有全部权限
            if (App.CurrentUser.Role == UserRole.Admin) return true;
            // Non-admin users need the named permission granted by SystemSettingService.
            if (SystemSettingService.HasPermission(App.CurrentUser.Id, permissionCode))
                return true;
            // Every denial shows the same warning before returning false.
            MessageDialog.ShowWarning("您没有执行此操作的权限，请联系管理员", "权限不足");
            return false;
        }
    }
}
