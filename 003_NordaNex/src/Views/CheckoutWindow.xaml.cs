/*
 * Works out how a room's active order settles at checkout and carries out that settlement. The
 * balance is the deposit minus what was already refunded minus the fee after discount: a positive
 * balance is refunded, a negative one is collected, and zero just closes. The constructor loads
 * the deposit and any earlier refund, and UpdateSettlement repaints the panel and sets the public
 * result properties each time the discount changes. ConfirmBtn_Click then picks a path: a scan
 * deposit goes through ProcessRefund on a background task, a cash deposit records the chosen
 * refund method, and a shortfall opens ScanPayWindow or CashInputDialog. The refund flags and
 * _refundNo persist across retries, and the caller reads the public properties once the dialog
 * returns true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NordaNex.Services;
using Lornetia.Shared.Models;
using Lornetia.Shared.Services;

namespace NordaNex.Views
{
    public partial class CheckoutWindow : Window
    {
        /// <summary>
        /// Read once in the constructor, so a theme change while the window is open is not
        /// reflected in the brushes.
        /// </summary>
        private bool _isDark;
        private Room _room;
        private decimal _roomFee;
        private decimal _productFee;
        private decimal _totalFee;
        /// <summary>
        /// Sum of all deposits on the order, loaded through the order service; it is zero-based
        /// when there is no active order.
        /// </summary>
        private decimal _deposit;
        private string _depositPaymentMethod;
        private decimal _discount;
        /// <summary>
        /// Always equals _totalFee minus _discount, and the clamp in DiscountInput_TextChanged
        /// keeps it from going below zero.
        /// </summary>
        private decimal _actualFee;
        /// <summary>
        /// Worked example: deposit 200, already refunded 50, total 180 with a 30 discount gives 200
        /// - 50 - 150 = 0; a deposit of 100 against a fee of 130 gives -30, which must be
        /// collected.
        /// </summary>
        private decimal _balance; // 余额（退款或补交）：押金 - 已退款 - 折后应收
        private decimal _alreadyRefunded; // 已经原路退款成功的金额
        /// <summary>
        /// Initialized before the constructor body runs, so the hiding logic in the constructor and
        /// in UpdateSettlement can rely on it.
        /// </summary>
        private bool _showCash = SystemSettingService.ShowCashOption(); // 是否显示现金选项
        /// <summary>
        /// Only BtnPayCash_Click sets this to false; ConfirmBtn_Click reads it to choose between
        /// the scan window and the cash dialog for a shortfall.
        /// </summary>
        private bool _isScanPay = true; // 补交方式：扫码 or 现金
        private int _orderId;
        private bool _isProcessing; // 防止重复点击
        private bool _scanRefundFailed; // 扫码退款失败，允许改用现金
        /// <summary>
        /// Set only together with _scanRefundFailed; ConfirmBtn_Click tests both flags, so an
        /// unconfirmed result routes to a retry and never to cash.
        /// </summary>
        private bool _refundUncertain; // 退款结果未确认（超时/渠道无响应），与确定性失败区别对待
        private string _refundNo; // 上次发出的退款流水号，结果未确认时重试沿用

        /// <summary>
        /// Cumulative refund for the order, earlier refunds included, which the caller reads after
        /// the dialog closes with true.
        /// </summary>
        public decimal RefundAmount { get; private set; }
        public string PaymentMethod { get; private set; } = "扫码";
        public decimal ExtraAmount { get; private set; }
        public string RefundMethod { get; private set; } = "";
        public decimal DiscountAmount { get; private set; }
        public string DiscountNoteText { get; private set; } = "";
        public string RefundPaymentOrderNo { get; private set; } = "";
        /// <summary>
        /// Copied from ScanPayWindow after a successful extra payment; otherwise it stays empty.
        /// </summary>
        public string YeepayOrderNo { get; private set; } = "";

        /// <summary>
        /// roomFee and productFee are used only for the breakdown text; every calculation starts
        /// from totalFee, with the discount at zero.
        /// </summary>
        public CheckoutWindow(Room room, decimal roomFee, decimal productFee, decimal totalFee)
        {
            InitializeComponent();
            _room = room;
            _roomFee = roomFee;
            _productFee = productFee;
            _totalFee = totalFee;
            _discount = 0;
            _actualFee = totalFee;
            // An order id of 0 means no active order; it is still passed to GetTotalDeposit and
            // used later to choose the refund number prefix.
            _orderId = room.ActiveOrder?.Id ?? 0;
            _deposit = App.OrderService.GetTotalDeposit(room.ActiveOrder?.Id ?? 0);
            // A missing deposit method counts as cash, which sends a positive balance to the
            // manual refund choice rather than the original-route refund.
            _depositPaymentMethod = room.ActiveOrder?.DepositPaymentMethod ?? "现金";
            // 已退款金额（继续结账场景）
            var currentOrder = _orderId > 0 ? App.OrderService.GetOrderById(_orderId) : null;
            // Picks up a refund already stored on the order, so reopening checkout after a
            // successful refund does not refund the same money again.
            _alreadyRefunded = currentOrder?.RefundAmount ?? 0;
            _balance = _deposit - _alreadyRefunded - _actualFee;
            _isDark = App.IsDarkTheme;

            RoomInfoText.Text = room.Name + " (" + room.RoomNumber + ")";
            DurationText.Text = room.DisplayDuration ?? "00:00:00";
            TotalFeeText.Text = "¥" + totalFee.ToString("F2");

            // 费用明细
            var details = new System.Collections.Generic.List<string>();
            // Only positive parts are listed; when both are zero the breakdown is blank, joined
            // with a plus sign when both appear.
            if (roomFee > 0) details.Add($"包间费 ¥{roomFee:F2}");
            if (productFee > 0) details.Add($"商品费 ¥{productFee:F2}");
            FeeDetailText.Text = details.Count > 0 ? string.Join("  +  ", details) : "";

            ActualFeeText.Text = "¥" + _actualFee.ToString("F2");

            // 已付押金支付方式
            var depositMethodLabel = GetDepositMethodLabel(_depositPaymentMethod);
            DepositLabel.Text = $"已付押金（{depositMethodLabel}）";
            DepositText.Text = "¥" + _deposit.ToString("F2");

            // 绑定数字键盘到折扣输入框
            Keyboard.SetBinding(Controls.NumericKeyboard.ValueProperty,
                new System.Windows.Data.Binding("Text")
                {
                    Source = DiscountInput,
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });

            // 根据设置隐藏现金选项
            if (!_showCash)
            {
                // The named controls are null-checked before they are hidden.
                if (BtnPayCash != null)
                    BtnPayCash.Visibility = Visibility.Collapsed;
                if (RefundCash != null)
                {
                    RefundCash.Visibility = Visibility.Collapsed;
                    RefundCash.IsChecked = false;
                    // With cash hidden, transfer is preselected so a cash deposit can still be
                    // refunded.
                    RefundTransfer.IsChecked = true;
                }
            }

            // Set before the permission block below, so writing "0" into DiscountInput raises
            // TextChanged with the fields ready and resets the discount.
            _initialized = true;

            // 折扣限制：无权限时禁止编辑
            if (App.CurrentUser != null && !App.CurrentUser.AllowEditDiscount && App.CurrentUser.Role != Lornetia.Shared.Models.UserRole.Admin)
            {
                // Applies only when a user is logged in, lacks discount permission and is not an
                // admin; a null current user leaves the discount editable.
                DiscountInput.IsEnabled = false;
                DiscountInput.Text = "0";
                DiscountInput.Background = new SolidColorBrush(Colors.LightGray);
                Keyboard.Visibility = Visibility.Collapsed;
            }

            // First paint of the settlement panel from the undiscounted balance.
            UpdateSettlement();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by any point while the left button is held.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Routes the close button through the cancel handler so a refund in flight also blocks
        /// closing here.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e) { CancelBtn_Click(sender, e); }

        /// <summary>
        /// Keeps the discount and settlement handlers from running until the constructor has set
        /// the fees and controls.
        /// </summary>
        private bool _initialized;

        private void DiscountInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Ignores events raised during construction, before the fees exist.
            if (!_initialized) return;
            // 支持用户输入-且后面一定是数字（如-5）
            if (!decimal.TryParse(DiscountInput.Text, out decimal d) || d < 0)
            {
                if (DiscountInput.Text != "-") d = 0;
                else return;
            }
            // 折扣上限校验：不能超过总费用（防止手动输入绕过键盘限制）
            if (d > _totalFee)
            {
                d = _totalFee;
                DiscountInput.Text = d.ToString("F2");
                DiscountInput.Select(DiscountInput.Text.Length, 0);
            }
            // The discount is kept in the field and mirrored to DiscountAmount so the caller sees
            // the same value.
            _discount = d;
            DiscountAmount = d;
            _actualFee = _totalFee - _discount;
            // Recomputed with the same formula as the constructor so the refund and shortfall
            // follow the discount.
            _balance = _deposit - _alreadyRefunded - _actualFee;
            ActualFeeText.Text = "¥" + _actualFee.ToString("F2");
            // The note is also captured here, and again in ConfirmBtn_Click in case it was edited
            // last.
            DiscountNoteText = DiscountNoteInput.Text ?? "";
            UpdateSettlement();
        }

        /// <summary>
        /// Chooses one of three states from _balance (refund, settled, or shortfall) and sets
        /// RefundAmount, ExtraAmount and RefundMethod along with the visuals.
        /// </summary>
        private void UpdateSettlement()
        {
            if (!_initialized) return;
            if (_balance >= 0)
            {
                // Example: 50 already refunded plus a balance of 20 gives RefundAmount 70, while
                // the button shows only the 20 still to refund.
                RefundAmount = _alreadyRefunded + _balance;
                ExtraAmount = 0;
                SettlementBorder.Background = _isDark
                    ? new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x1A))
                    : new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
                SettlementLabel.Text = "应退余额";
                SettlementLabel.Foreground = _isDark
                    ? new SolidColorBrush(Colors.White)
                    : new SolidColorBrush(Color.FromRgb(0x1B, 0x5E, 0x20));
                SettlementAmount.Text = "¥" + _balance.ToString("F2");
                SettlementAmount.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
                ExtraPayPanel.Visibility = Visibility.Collapsed;

                // A zero balance needs no channel call; ConfirmBtn_Click closes straight away on
                // this state.
                if (_balance == 0)
                {
                    // 费用已结清，无需退款操作
                    SettlementBorder.Background = _isDark
                        ? new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A))
                        : new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
                    SettlementLabel.Text = "费用已结清";
                    SettlementAmount.Text = "¥0.00";
                    SettlementAmount.Foreground = _isDark
                        ? new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0))
                        : new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
                    // A zero balance reached through an earlier refund is reported so the operator
                    // knows the money has already gone back.
                    if (_alreadyRefunded > 0)
                    {
                        // 之前已经退款成功
                        SettlementMethodPanel.Visibility = Visibility.Visible;
                        SettlementMethodIcon.Text = "✅";
                        SettlementMethodIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
                        SettlementMethodText.Text = $"已退款 ¥{_alreadyRefunded:F2}，点「确认结账」完成";
                        SettlementMethodText.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
                    }
                    else
                    {
                        SettlementMethodPanel.Visibility = Visibility.Collapsed;
                    }
                    CashRefundPanel.Visibility = Visibility.Collapsed;
                    ConfirmBtn.Content = "确认结账";
                    ConfirmBtn.Background = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
                }
                else
                {
                    // A positive balance shows either the original-route refund or the cash refund
                    // choice.
                    SettlementMethodPanel.Visibility = Visibility.Visible;
                    { if (_depositPaymentMethod == "扫码") {
                            SettlementMethodIcon.Text = "↩";
                            SettlementMethodIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0x98, 0xDB));
                            if (_alreadyRefunded > 0)
                                SettlementMethodText.Text = $"已退 ¥{_alreadyRefunded:F2}，还需退 ¥{_balance:F2}（扫码支付）";
                            else
                                SettlementMethodText.Text = "原路退回（扫码支付）";
                            SettlementMethodText.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0x98, 0xDB));
                            RefundMethod = "原路退回";
                            CashRefundPanel.Visibility = Visibility.Collapsed;
                        } else {
                            SettlementMethodIcon.Text = "💰";
                            SettlementMethodIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12));
                            SettlementMethodText.Text = "现金押金，请选择退款方式";
                            SettlementMethodText.Foreground = _isDark
                                ? new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0))
                                : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                            CashRefundPanel.Visibility = Visibility.Visible;
                            // With cash hidden the transfer option is forced; otherwise the refund
                            // method defaults to cash until Confirm reads the radios.
                            if (!_showCash) { RefundMethod = "扫码退款"; RefundTransfer.IsChecked = true; }
        else RefundMethod = "退现金";
                        }
                    ConfirmBtn.Content = $"确认退¥{_balance:F2}并结账";
                    ConfirmBtn.Background = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
                }
}
            }
            else
            {
                // 需补金额（之前已退的金额仍计入退款合计）
                RefundAmount = _alreadyRefunded;
                // Example: a balance of -30 gives ExtraAmount 30; earlier refunds stay in
                // RefundAmount.
                ExtraAmount = Math.Abs(_balance);
                SettlementBorder.Background = _isDark
                    ? new SolidColorBrush(Color.FromRgb(0x3A, 0x1A, 0x1A))
                    : new SolidColorBrush(Color.FromRgb(0xFD, 0xE8, 0xE8));
                SettlementLabel.Text = "需补金额";
                SettlementLabel.Foreground = _isDark
                    ? new SolidColorBrush(Colors.White)
                    : new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));
                SettlementAmount.Text = "¥" + ExtraAmount.ToString("F2");
                SettlementAmount.Foreground = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));

                SettlementMethodPanel.Visibility = Visibility.Visible;
                SettlementMethodIcon.Text = "📷";
                SettlementMethodIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0x98, 0xDB));
                SettlementMethodText.Text = "请扫码或使用现金补交";
                SettlementMethodText.Foreground = _isDark
                    ? new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0))
                    : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

                // 隐藏退款方式选择
                RefundMethod = "";
                CashRefundPanel.Visibility = Visibility.Collapsed;
                ExtraPayPanel.Visibility = Visibility.Visible;

                ConfirmBtn.Content = $"补交¥{ExtraAmount:F2}并结账";
                ConfirmBtn.Background = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));

                // Cash controls are hidden again on each repaint into this state when the setting
                // turns cash off.
                if (!_showCash && BtnPayCash != null)
                    BtnPayCash.Visibility = Visibility.Collapsed;
                if (!_showCash && RefundCash != null) RefundCash.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>获取押金支付方式的中文标签</summary>
        private string GetDepositMethodLabel(string method)
        {
            // Null or empty is labelled as cash, matching the constructor's default; unknown
            // methods are shown as they are.
            if (string.IsNullOrEmpty(method)) return "现金";
            switch (method)
            {
                case "扫码": return "扫码支付";
                case "现金": return "现金";
                case "微信": return "微信";
                case "支付宝": return "支付宝";
                default: return method;
            }
        }

        /// <summary>
        /// Pays the shortfall through the scan window directly and closes with true on success,
        /// without going through ConfirmBtn_Click.
        /// </summary>
        private void BtnPayScan_Click(object sender, RoutedEventArgs e)
        {
            if (!PaymentRouter.IsConfigured()) { MessageDialog.ShowWarning("支付未配置，请先到系统设置中填写商户号！", "提示"); return; }
            decimal payAmount = Math.Abs(_balance);
            // A zero balance has nothing to collect; a positive balance also gets here, since
            // Math.Abs turns it into a positive amount.
            if (payAmount <= 0) return;
            var scanWin = new ScanPayWindow(payAmount, BrandService.Config.PaymentDescription + "补交-" + _room.RoomNumber + "号") { Owner = this };
            if (scanWin.ShowDialog() == true && scanWin.PaymentSuccess)
            {
                _isScanPay = true;
                PaymentMethod = "扫码";
                RefundPaymentOrderNo = scanWin.OrderNo;
                YeepayOrderNo = scanWin.YeepayOrderNo ?? "";
                DialogResult = true;
            }
        }

        /// <summary>
        /// Only switches the flag and the visuals; the cash is collected when ConfirmBtn_Click
        /// opens CashInputDialog.
        /// </summary>
        private void BtnPayCash_Click(object sender, RoutedEventArgs e)
        {
            _isScanPay = false;
            BtnPayCash.Background = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
            BtnPayCash.Foreground = new SolidColorBrush(Colors.White);
            var bg = _isDark ? Color.FromRgb(68, 68, 68) : Color.FromRgb(224, 224, 224);
            var fg = _isDark ? Color.FromRgb(204, 204, 204) : Color.FromRgb(85, 85, 85);
            BtnPayScan.Background = new SolidColorBrush(bg);
            BtnPayScan.Foreground = new SolidColorBrush(fg);
            ScanBorder.Visibility = Visibility.Collapsed;
            CashBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// While a refund request is in flight the window cannot be dismissed, so its result is
        /// still handled here.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing)
            {
                MessageDialog.ShowWarning("支付处理中，请稍候...", "提示");
                return;
            }
            DialogResult = false;
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // Also blocks Confirm while ProcessRefund's background call is pending.
            if (_isProcessing) return; // 防止重复点击

            DiscountNoteText = DiscountNoteInput.Text ?? "";

            if (_balance >= 0)
            {
                // Default for the refund paths; a successful original-route refund overwrites it
                // with scan.
                PaymentMethod = "现金";
                // 费用已结清（balance=0），无需退款
                if (_balance == 0)
                {
                    RefundMethod = "";
                    DialogResult = true;
                    return;
                }
                // 有退款
                if (_depositPaymentMethod == "扫码")
                {
                    // 扫码支付：原路退回
                    // 如果扫码退款已经失败（确定性失败），允许用户改用现金退款
                    if (_scanRefundFailed && _refundUncertain)
                    {
                        // 退款结果未确认（超时/无响应）：允许重试，禁止直接跳转现金（可能已退款）
                        ProcessRefund();
                        return;
                    }
                    // A definite failure leaves the choice to the refund radios: cash closes at
                    // once, and anything else retries with a new refund number.
                    if (_scanRefundFailed)
                    {
                        bool wantCash = RefundCash.IsChecked == true;
                        if (wantCash)
                        {
                            // 用户选择改用现金退款
                            PaymentMethod = "现金";
                            RefundMethod = "退现金";
                            DialogResult = true;
                        }
                        else
                        {
                            // 重新尝试扫码退款
                            ProcessRefund();
                            return;
                        }
                    }
                    else
                    {
                        // First attempt for a scan deposit; ProcessRefund closes the window itself
                        // on success.
                        ProcessRefund();
                        return;
                    }
                }
                else
                {
                    // 现金押金：按所选退款方式
                    if (RefundTransfer.IsChecked == true)
                    {
                        // 转账退款
                        RefundMethod = "扫码退款";
                    }
                    else
                    {
                        // 退现金
                        RefundMethod = "退现金";
                    }
                }
                DialogResult = true;
            }
            else
            {
                // The shortfall path collects Math.Abs(_balance), through scan unless the cash
                // button was pressed.
                decimal payAmount = Math.Abs(_balance);
                if (_isScanPay)
                {
                    // 扫码补交
                    var scanWin = new ScanPayWindow(payAmount, BrandService.Config.PaymentDescription + "补交-" + _room.RoomNumber + "号") { Owner = this };
                    if (scanWin.ShowDialog() == true && scanWin.PaymentSuccess)
                    {
                        PaymentMethod = "扫码";
                        RefundPaymentOrderNo = scanWin.OrderNo;
                        YeepayOrderNo = scanWin.YeepayOrderNo ?? "";
                        RefundMethod = "";
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    // 现金补交
                    var cashWin = new CashInputDialog(payAmount) { Owner = this };
                    if (cashWin.ShowDialog() == true)
                    {
                        PaymentMethod = "现金";
                        RefundMethod = "";
                        // ExtraAmount is set again from the amount passed to the cash dialog.
                        ExtraAmount = payAmount;
                        DialogResult = true;
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// Refunds the positive balance through the original payment channel on a background task,
        /// then applies the result on the UI thread. Success closes the window; an unconfirmed
        /// result allows only a retry; a definite failure or an exception opens the cash choice.
        /// </summary>
        private void ProcessRefund()
        {
            if (_isProcessing) return;
            // Nothing to refund, so the window closes with true.
            if (_balance <= 0) { DialogResult = true; return; }

            _isProcessing = true;
            // The button is disabled and _isProcessing is set until the result is known, which
            // blocks Confirm, Cancel and ForceCash.
            ConfirmBtn.IsEnabled = false;
            ConfirmBtn.Content = "退款中...";
            SettlementMethodIcon.Text = "⏳";
            SettlementMethodText.Text = "正在原路退回，请稍候...";
            SettlementMethodText.Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12));

            // The refund number is generated fresh unless the last attempt is unconfirmed; that one
            // is retried under its own number, so the channel can't refund it twice. It is prefixed
            // with the order id when one exists, or with a bare prefix when the order id is 0.
            var refundNo = _refundUncertain && _refundNo != null ? _refundNo : PaymentRouter.GenerateOrderNo(_orderId > 0 ? $"REF{_orderId}T" : "REF");
            // Kept so an unconfirmed attempt can be retried under the same number on the next
            // call.
            _refundNo = refundNo;
            // Both original order numbers come from the active order and are empty when it has
            // none.
            var origOrderNo = _room.ActiveOrder?.PaymentOrderNo ?? "";
            var uniqueOrderNo = _room.ActiveOrder?.YeepayOrderNo ?? "";

            // The amount is captured before the task starts, so later changes to _balance cannot
            // change what is refunded.
            decimal refundAmount = _balance;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The channel call runs off the UI thread, which keeps the window responsive
                    // while it waits.
                    var refundResult = PaymentRouter.Refund(origOrderNo, refundAmount, refundNo, uniqueOrderNo);

                    // Control updates and field changes are marshalled back through the
                    // Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        if (refundResult.Success)
                        {
                            // 记录退款成功（防止后续重试重复退款），忽略记录失败
                            try { App.OrderService.RecordRefundSuccess(_orderId, refundAmount, refundResult.RefundNo); } catch { }
                            // 退款成功 — 累加本次退款金额（_alreadyRefunded 表示之前已退，本次需额外退 _balance）
                            _alreadyRefunded += refundAmount;
                            // Example: deposit 200, fee 150 and a refund of 50 give 200 - 50 - 150
                            // = 0.
                            _balance = _deposit - _alreadyRefunded - _actualFee;
                            RefundAmount = _alreadyRefunded;
                            SettlementMethodIcon.Text = "✅";
                            SettlementMethodText.Text = "退款成功！";
                            SettlementMethodText.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
                            string succMsg = string.IsNullOrEmpty(refundResult.Message) ? "退款成功" : refundResult.Message;
                            MessageDialog.ShowSuccess($"已原路退款 ¥{refundAmount:F2}\n{succMsg}", "退款成功");
                            RefundMethod = "原路退回";
                            RefundPaymentOrderNo = refundResult.RefundNo;
                            PaymentMethod = "扫码"; // 支付方式为扫码（填充到PaymentMethod属性）
                            DialogResult = true;
                            Close();
                        }
                        else
                        {
                            // 退款失败，区分"结果未确认"（超时/无响应）与"确定性失败"（按渠道错误处理）
                            if (refundResult.Uncertain)
                            {
                                SettlementMethodIcon.Text = "⚠";
                                SettlementMethodText.Text = "退款结果未确认：" + refundResult.Message;
                                SettlementMethodText.Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12));
                                MessageDialog.ShowWarning(
                                    "退款请求已发出，但未收到渠道确认：\n" + refundResult.Message + "\n\n"
                                    + "请点「重试原路退款」由系统自动核对（不会重复退款）。\n\n"
                                    + "⚠ 若重试仍不成功，请勿直接退现金！先登录收款商户后台核对该订单的退款记录。",
                                    "退款结果未确认");
                                _isProcessing = false;
                                _scanRefundFailed = true;
                                _refundUncertain = true;
                                ConfirmBtn.IsEnabled = true;
                                ConfirmBtn.Content = "重试原路退款";
                                ForceCashBtn.Visibility = Visibility.Visible;
                                CashRefundPanel.Visibility = Visibility.Collapsed;
                                SettlementMethodText.Text = "退款结果未确认，请重试原路退款";
                            }
                            else
                            {
                                // 确定性失败：如果是"可退金额不足"，说明该笔钱渠道侧几乎肯定已退
                                string msg = refundResult.Message ?? "";
                                // A channel message about the refundable amount is treated like an
                                // uncertain result, so the cash panel stays hidden and the same
                                // refund number is reused.
                                bool maybeAlreadyRefunded = msg.Contains("可退金额") || msg.Contains("超出可退") || msg.Contains("超过可退");
                                SettlementMethodIcon.Text = "❌";
                                SettlementMethodText.Text = "退款失败：" + msg;
                                SettlementMethodText.Foreground = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));

                                if (maybeAlreadyRefunded)
                                {
                                    MessageDialog.ShowWarning(
                                        "渠道返回：" + msg + "\n\n"
                                        + "这通常表示这笔钱此前已经原路退回给客户了（不是本次退款失败）。\n\n"
                                        + "⚠ 请勿再退现金！请先到拉卡拉商户后台核对该订单的退款记录：\n"
                                        + origOrderNo + "\n\n"
                                        + "确认已退款 → 关闭本窗口后重新点结账，系统会自动识别不需再退，直接释放台位。",
                                        "请先核对退款，勿重复退款");
                                    _isProcessing = false;
                                    _scanRefundFailed = true;
                                    _refundUncertain = true;
                                    ConfirmBtn.IsEnabled = true;
                                    ConfirmBtn.Content = "重试原路退款";
                                    ForceCashBtn.Visibility = Visibility.Visible;
                                    CashRefundPanel.Visibility = Visibility.Collapsed;
                                    SettlementMethodText.Text = "渠道已无可退金额，请核对后重新结账";
                                }
                                else
                                {
                                    // With _refundUncertain false, the next attempt gets a new
                                    // refund number, and ConfirmBtn_Click takes the cash route if
                                    // the cash radio is checked.
                                    MessageDialog.ShowError("原路退款失败：" + msg + "\n\n请选择其他退款方式（如退现金）", "退款失败");
                                    _isProcessing = false;
                                    _scanRefundFailed = true;
                                    _refundUncertain = false;
                                    ConfirmBtn.IsEnabled = true;
                                    ConfirmBtn.Content = $"确认退¥{_balance:F2}并结账";
                                    // 扫码退款失败，允许用户改用现金退款
                                    ForceCashBtn.Visibility = Visibility.Collapsed;
                                    CashRefundPanel.Visibility = Visibility.Visible;
                                    SettlementMethodText.Text = "原路退款失败，请选择其他退款方式";
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An exception from the channel call is handled like a definite failure: cash
                    // becomes available and a retry uses a new refund number.
                    Dispatcher.Invoke(() =>
                    {
                        MessageDialog.ShowError("退款处理异常：" + ex.Message, "退款异常");
                        _isProcessing = false;
                        _scanRefundFailed = true;
                        _refundUncertain = false;
                        ConfirmBtn.IsEnabled = true;
                        ConfirmBtn.Content = $"确认退¥{_balance:F2}并结账";
                        ForceCashBtn.Visibility = Visibility.Collapsed;
                        CashRefundPanel.Visibility = Visibility.Visible;
                        SettlementMethodText.Text = "退款异常，请选择其他退款方式";
                    });
                }
            });
        }

        /// <summary>扫码退款失败后，允许用户强制改为现金退款（用户自行确认是否已退款）</summary>
        private void ForceCashBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a refund request is in flight; otherwise it closes with a cash refund
            // only after the operator confirms the warning.
            if (_isProcessing) return;
            bool confirm = MessageDialog.ShowConfirm(
                "您选择了改用现金退款。\n\n"
                + "⚠ 如果这笔原路退款实际已成功，再退现金将造成重复退款（多退的钱需门店自行承担）！\n\n"
                + "请先登录收款商户后台核对订单退款记录：\n"
                + "· 已退款 → 点「取消」，再点「重试原路退款」由系统自动核对\n"
                + "· 确认未退款 → 点「已核实，确认退现金」\n\n"
                + "是否已核实该订单未退款？",
                "重复退款风险提示", "已核实，确认退现金", "取消");
            if (!confirm) return;
            PaymentMethod = "现金";
            RefundMethod = "退现金";
            DialogResult = true;

        }
    }
}
