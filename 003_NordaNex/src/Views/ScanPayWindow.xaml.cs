/*
 * Takes a fixed amount either from a scanned customer payment code sent to PaymentRouter.Micropay,
 * or through a QR code the customer scans, created by a precreate call for the selected channel.
 * Each network call runs on a Task.Run worker and returns to the UI thread through
 * Dispatcher.Invoke. Both paths then poll QueryPayment every 5 seconds until success, a definite
 * failure carrying an error code, or a round limit. QR workers share _pollCts, which is cancelled
 * by every new precreate, scan, wait-paid click, success, cancel and close, so stale workers stop
 * acting; one DispatcherTimer drives either the 300-second QR expiry or the 90-second scan
 * countdown. On success the order is unregistered from PendingPaymentMonitor and the window closes
 * with DialogResult true; closing unpaid with an order, a room and a callback registers the order
 * there instead.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NordaNex.Services;

namespace NordaNex.Views
{
    /// <summary>
    /// 扫码支付窗口 - 收银台扫描客户付款码收款
    /// </summary>
    public partial class ScanPayWindow : Window
    {
        /// <summary>
        /// Read by the caller after the dialog closes; set true only in ShowSuccess, and OnClosed
        /// checks it to decide whether the order becomes pending.
        /// </summary>
        public bool PaymentSuccess { get; private set; } = false;
        /// <summary>
        /// Holds the order of the latest attempt: set when a scan starts, set again after a usable
        /// precreate result, and overwritten by a non-empty order number in a success result.
        /// </summary>
        public string OrderNo { get; private set; }
        /// <summary>
        /// Taken from a precreate or success result; a precreate result without one sets it to an
        /// empty string.
        /// </summary>
        public string YeepayOrderNo { get; private set; }

        private readonly decimal _amount;
        private readonly string _goodsName;
        /// <summary>
        /// True only while a scanned payment is in flight; it blocks Enter, the cancel button and
        /// window closing. Success, failure, QR timeout, QR error and every precreate clear it.
        /// </summary>
        private bool _isProcessing = false;
        private DispatcherTimer _countdownTimer;
        /// <summary>
        /// One counter shared by both countdowns, 300 for QR expiry and 90 for scan polling; the
        /// timer started last owns it.
        /// </summary>
        private int _countdownSeconds = 90;
        /// <summary>
        /// Replaced on every precreate and every wait-paid click; QR polling workers check its
        /// token before and after each 5-second sleep.
        /// </summary>
        private CancellationTokenSource _pollCts;
        /// <summary>
        /// Local order number of the latest precreate; the wait-paid button falls back to it while
        /// OrderNo is still null, as when the first precreate failed.
        /// </summary>
        private string _qrOrderId;
        private int _qrChannel = 0; // 0=聚合码, 1=微信码, 2=支付宝码
        private int _roomId;
        private string _roomNumber;
        /// <summary>
        /// Never invoked here; it is handed to PendingPaymentMonitor when the window closes unpaid.
        /// </summary>
        private Action<PendingPaymentInfo> _onPaymentSuccess;

        /// <summary>
        /// The amount is shown with two decimals, so 12.5 appears as ¥12.50; the first precreate
        /// waits for Loaded rather than starting in the constructor.
        /// </summary>
        public ScanPayWindow(decimal amount, string goodsName = "", int roomId = 0, string roomNumber = "", Action<PendingPaymentInfo> onPaymentSuccess = null)
        {
            InitializeComponent();
            _amount = amount;
            _goodsName = goodsName;
            _roomId = roomId;
            _roomNumber = roomNumber;
            _onPaymentSuccess = onPaymentSuccess;
            AmountText.Text = $"¥{amount:F2}";
            this.Loaded += ScanPayWindow_Loaded;
        }

        private void ScanPayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 默认聚合码
            _qrChannel = 0;
            BtnWechatQr.Visibility = System.Windows.Visibility.Collapsed;
            BtnAlipayQr.Visibility = System.Windows.Visibility.Collapsed;
            // Focus goes to the code input, so scanner keystrokes land there while the QR code is
            // generated in the background.
            ScanCodeInput.Focus();
            StartPrecreate();
        }

        private void ScanCodeInput_KeyDown(object sender, KeyEventArgs e)
        {
            // The code comes from a password box, so the scanned digits are not echoed; Enter
            // submits only when no scanned payment is already running.
            if (e.Key == Key.Enter && !_isProcessing)
            {
                var code = ScanCodeInput.Password;
                if (string.IsNullOrWhiteSpace(code))
                {
                    ShowStatus("⚠️", "请输入付款码", Color.FromRgb(0xF5, 0x7F, 0x17));
                    return;
                }

                StartScanPayment(code);
            }
        }

        /// <summary>
        /// 单步被扫支付：调用付款码支付，支付处理中则降级为查询轮询
        /// </summary>
        private void StartScanPayment(string authCode)
        {
            // With no configuration nothing changes, and the input stays enabled for another try.
            if (!PaymentRouter.IsConfigured())
            {
                ShowStatus("❌", "支付未配置", Color.FromRgb(0xE7, 0x4C, 0x3C));
                return;
            }

            _isProcessing = true;
            ScanCodeInput.IsEnabled = false;
            // The QR order and its countdown are abandoned before the scanned payment starts, so a
            // QR poll, a pending precreate or the QR expiry cannot act on a different order.
            CancelQrPolling();
            _countdownTimer?.Stop();
            HideQrPanels();
            ShowStatus("⏳", "正在发送支付请求...", Color.FromRgb(0x15, 0x65, 0xC0), "1/3 调用支付接口...");
            StepText.Text = "1/3 调用支付接口...";

            // A separate "DEP" order is made for the scan, so the scanned and QR payments never
            // share an order number.
            var orderId = PaymentRouter.GenerateOrderNo("DEP");
            OrderNo = orderId;

            // Micropay blocks, so it runs on a pool thread; the controls belong to the UI thread,
            // so every result is marshalled back with Dispatcher.Invoke.
            Task.Run(() =>
            {
                try
                {
                    var result = PaymentRouter.Micropay(authCode, _amount, orderId, _goodsName);

                    Dispatcher.Invoke(() =>
                    {
                        // Paid ends the window, still paying switches to polling the same order,
                        // and anything else re-enables the input for another scan.
                        if (result.Success)
                        {
                            ShowSuccess(result);
                        }
                        else if (result.Paying)
                        {
                            // 支付处理中 → 降级为查询轮询
                            StartScanPolling(orderId);
                        }
                        else
                        {
                            ShowPaymentFailure(result.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An exception from Micropay takes the same failure path, so the input becomes
                    // usable again.
                    Dispatcher.Invoke(() =>
                    {
                        ShowPaymentFailure($"异常: {ex.Message}");
                    });
                }
            });
        }

        /// <summary>
        /// 单步被扫 - 降级轮询
        /// </summary>
        private void StartScanPolling(string orderId)
        {
            // Polls 18 times, each after a 5-second sleep, so the last query falls at about 90 s,
            // matching the countdown. Unlike QR polling, this loop takes no cancellation token.
            ShowStatus("🔄", "支付处理中...", Color.FromRgb(0x15, 0x65, 0xC0),
                "2/3 等待支付确认...");
            StepText.Text = "2/3 等待支付确认...";

            _countdownSeconds = 90; // 最多查90秒
            StartTimer();

            Task.Run(() =>
            {
                for (int i = 0; i < 18; i++) // 18 × 5s = 90s
                {
                    Thread.Sleep(5000);
                    try
                    {
                        var queryResult = PaymentRouter.QueryPayment(orderId);
                        // Invoke waits for the UI delegate to finish, so the captured i still
                        // holds this round's value when the step text is built.
                        Dispatcher.Invoke(() =>
                        {
                            StepText.Text = $"2/3 第{i + 1}次查询...";

                            if (queryResult.Success)
                            {
                                ShowSuccess(queryResult);
                            }
                            else if (!queryResult.Paying && !string.IsNullOrEmpty(queryResult.ErrorCode))
                            {
                                // 明确失败
                                ShowPaymentFailure(queryResult.Message);
                            }
                        });
                        // The UI delegate's test is repeated on the worker to stop the loop; a
                        // result that is not paying but has no error code counts as undecided and
                        // is queried again.
                        if (queryResult.Success || (!queryResult.Paying && !string.IsNullOrEmpty(queryResult.ErrorCode)))
                            return;
                    }
                    catch (Exception ex)
                    {
                        // A query exception does not end polling; it is shown and the next round
                        // runs.
                        Dispatcher.Invoke(() =>
                        {
                            StepText.Text = $"查询异常: {ex.Message}";
                        });
                    }
                }

                // Reached only when all 18 rounds were undecided or threw.
                Dispatcher.Invoke(() =>
                {
                    ShowPaymentFailure("查询超时，请稍后在订单查询中确认");
                });
            });
        }

        /// <summary>
        /// 预下单生成收款码
        /// </summary>
        private void StartPrecreate()
        {
            // Without configuration only the loading text changes; no order number is made and no
            // worker starts.
            if (!PaymentRouter.IsConfigured())
            {
                QrLoadingText.Text = "支付未配置，收款码不可用";
                return;
            }

            _isProcessing = false;
            QrLoadingText.Visibility = Visibility.Visible;
            QrLoadingText.Text = "正在生成收款码...";
            HideQrPanels();
            CancelQrPolling();
            // This token ties both the precreate callback and the polling it starts to this one
            // request.
            _pollCts = new CancellationTokenSource();
            var token = _pollCts.Token;
            // Every precreate gets a new order number, made here on the UI thread, so refreshing
            // or switching channel never reuses a previous QR order; the worker keeps its own copy.
            var qrOrderId = _qrOrderId = PaymentRouter.GenerateOrderNo("DEP");

            Task.Run(() =>
            {
                try
                {
                    PayResult precreateResult;

                    // Channel 2 calls Precreate, channel 0 AggregatePrecreate, and any other value
                    // WechatPrecreate; _qrChannel is read when the worker runs.
                    if (_qrChannel == 2)
                    {
                        precreateResult = PaymentRouter.Precreate(_amount, qrOrderId, _goodsName);
                    }
                    else if (_qrChannel == 0)
                    {
                        precreateResult = PaymentRouter.AggregatePrecreate(_amount, qrOrderId, _goodsName);
                    }
                    else
                    {
                        precreateResult = PaymentRouter.WechatPrecreate(_amount, qrOrderId, _goodsName);
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // A precreate superseded by a newer one or by a scanned payment shows
                        // nothing and starts no polling.
                        if (token.IsCancellationRequested) return;
                        QrLoadingText.Visibility = Visibility.Collapsed;

                        // A result counts as usable if it reports success or at least returns a
                        // code URL.
                        if (precreateResult.Success || !string.IsNullOrEmpty(precreateResult.CodeUrl))
                        {
                            // The order number returned by the channel takes priority; the locally
                            // generated order number is kept only when none comes back. Polling and
                            // OnClosed both use OrderNo.
                            OrderNo = string.IsNullOrEmpty(precreateResult.OrderNo) ? qrOrderId : precreateResult.OrderNo;
                            YeepayOrderNo = precreateResult.YeepayOrderNo ?? "";
                            ShowQrCode(precreateResult.CodeUrl, GetQrHint());
                            // The token is this precreate's own, which is still live here.
                            StartQrPolling(OrderNo, token);
                        }
                        else
                        {
                            ShowQrError(precreateResult.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A cancelled precreate stays silent on failure too, so it cannot
                        // overwrite a newer QR or the scan status.
                        if (token.IsCancellationRequested) return;
                        QrLoadingText.Visibility = Visibility.Collapsed;
                        ShowQrError($"初始化失败: {ex.Message}");
                    });
                }
            });
        }

        /// <summary>展示二维码</summary>
        private void ShowQrCode(string codeUrl, string hint)
        {
            try
            {
                // QRCoder builds the matrix at error-correction level M and renders PNG bytes at
                // 18 pixels per module. OnLoad makes EndInit read the whole stream, so disposing
                // the MemoryStream afterwards is fine. Freeze makes the bitmap immutable.
                var qrGenerator = new QRCoder.QRCodeGenerator();
                var qrData = qrGenerator.CreateQrCode(codeUrl, QRCoder.QRCodeGenerator.ECCLevel.M);
                var qrCode = new QRCoder.PngByteQRCode(qrData);
                var pngBytes = qrCode.GetGraphic(18, true);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(pngBytes))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                QrImage.Source = bmp;
            }
            catch
            {
                // 二维码渲染失败，显示提示
                hint = "二维码生成失败";
            }

            // The panel and the countdown start even when rendering failed, so expiry still leads
            // to the timeout panel.
            QrPanel.Visibility = Visibility.Visible;
            // A render failure shows the failure text in place of the normal hint.
            QrHint.Text = hint;

            // 启动5分钟倒计时
            _countdownSeconds = 300;
            StartQrCountdownTimer();
        }

        private string GetQrHint()
        {
            // Only when this router check holds does the hint follow the channel: 0 names both
            // apps, 2 only Alipay, and anything else only WeChat. Otherwise the text always names
            // both.
            if (PaymentRouter.IsLakala())
                return _qrChannel == 0 ? "请使用微信或支付宝扫码付款" : (_qrChannel == 2 ? "请使用支付宝扫码付款" : "请使用微信扫码付款");
            return "请使用微信或支付宝扫码付款";
        }

        /// <summary>二维码倒计时</summary>
        private void StartQrCountdownTimer()
        {
            // The previous timer is stopped first; left running, it would keep decrementing the
            // shared counter, two steps per second.
            _countdownTimer?.Stop();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += QrCountdownTimer_Tick;
            _countdownTimer.Start();
            UpdateQrCountdownText();
        }

        /// <summary>
        /// From 1 the counter reaches 0, shows the expired text and calls ShowQrTimeout. That hides
        /// the QR but does not cancel polling, so a payment made just before expiry can still
        /// report success.
        /// </summary>
        private void QrCountdownTimer_Tick(object sender, EventArgs e)
        {
            _countdownSeconds--;
            UpdateQrCountdownText();

            if (_countdownSeconds <= 0)
            {
                _countdownTimer.Stop();
                ShowQrTimeout();
            }
        }

        private void UpdateQrCountdownText()
        {
            if (_countdownSeconds > 0)
            {
                // For example, 125 seconds gives 2 min 5 s, and 45 seconds gives 45 s with no
                // minute part.
                var min = _countdownSeconds / 60;
                var sec = _countdownSeconds % 60;
                QrCountdownText.Text = min > 0 ? $"{min}分{sec}秒后过期" : $"{sec}秒后过期";
            }
            else
            {
                QrCountdownText.Text = "已过期";
            }
        }

        /// <summary>二维码轮询</summary>
        private void StartQrPolling(string orderId, CancellationToken ct)
        {
            Task.Run(() =>
            {
                // 60 rounds of 5 s cover 300 s, matching the QR countdown. Checking the token
                // after the sleep stops a cancelled worker from querying once it wakes.
                for (int i = 0; i < 60; i++)
                {
                    if (ct.IsCancellationRequested) return;
                    Thread.Sleep(5000);
                    if (ct.IsCancellationRequested) return;

                    try
                    {
                        var queryResult = PaymentRouter.QueryPayment(orderId);
                        if (queryResult.Success)
                        {
                            Dispatcher.Invoke(() => ShowSuccess(queryResult));
                            return;
                        }
                        if (!queryResult.Paying && !string.IsNullOrEmpty(queryResult.ErrorCode))
                        {
                            Dispatcher.Invoke(() => ShowQrError(queryResult.Message));
                            return;
                        }
                    }
                    catch { }
                }

                // A cancelled worker shows no timeout, so a newer QR or a success message is left
                // in place.
                if (!ct.IsCancellationRequested)
                {
                    Dispatcher.Invoke(() => ShowQrTimeout());
                }
            });
        }

        /// <summary>二维码已过期提示</summary>
        private void ShowQrTimeout()
        {
            _isProcessing = false;
            _countdownTimer?.Stop();
            QrPanel.Visibility = Visibility.Collapsed;
            QrCountdownText.Text = "已过期";
            // The button and its label are restored here because the wait-paid click disables it
            // and changes its label.
            BtnWaitPaid.IsEnabled = true;
            BtnWaitPaid.Content = "已付款，等待确认";
            BtnRefresh.IsEnabled = true;
            TimeoutPanel.Visibility = Visibility.Visible;
        }

        /// <summary>二维码获取失败提示</summary>
        private void ShowQrError(string message)
        {
            // The timeout panel is hidden too, so the error panel is the only message left in the
            // QR area.
            _isProcessing = false;
            _countdownTimer?.Stop();
            QrPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            QrErrorPanel.Visibility = Visibility.Visible;
            QrErrorText.Text = message;
        }

        private void HideQrPanels()
        {
            QrPanel.Visibility = Visibility.Collapsed;
            QrErrorPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Collapsed;
        }

        private void CancelQrPolling()
        {
            _pollCts?.Cancel();
        }

        private void BtnWaitPaid_Click(object sender, RoutedEventArgs e)
        {
            // OrderNo comes first, so once a scanned payment has started this queries the scanned
            // order, not the QR one.
            var orderId = OrderNo ?? _qrOrderId;
            if (string.IsNullOrEmpty(orderId))
            {
                MessageBox.Show("无订单信息，无法查询", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnWaitPaid.IsEnabled = false;
            BtnWaitPaid.Content = "正在查询...";
            BtnRefresh.IsEnabled = false;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            QrErrorPanel.Visibility = Visibility.Collapsed;
            ShowStatus("🔄", "正在查询支付状态...", Color.FromRgb(0x15, 0x65, 0xC0));

            // A new 60-round QR poll starts with a fresh token. It ends in ShowSuccess,
            // ShowQrError or ShowQrTimeout, and the timeout re-enables the buttons.
            CancelQrPolling();
            _pollCts = new CancellationTokenSource();
            StartQrPolling(orderId, _pollCts.Token);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // A refresh always creates a new order number through StartPrecreate and cancels the
            // polling of the old one.
            StatusPanel.Visibility = Visibility.Collapsed;
            StartPrecreate();
        }

        private void BtnAggregateQr_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the active channel does nothing, so the current QR code and its order stay
            // in place.
            if (_qrChannel == 0) return;
            _qrChannel = 0;
            StatusPanel.Visibility = Visibility.Collapsed;
            StartPrecreate();
        }

        private void BtnWechatQr_Click(object sender, RoutedEventArgs e)
        {
            if (_qrChannel == 1) return;
            _qrChannel = 1;
            StatusPanel.Visibility = Visibility.Collapsed;
            StartPrecreate();
        }

        private void BtnAlipayQr_Click(object sender, RoutedEventArgs e)
        {
            if (_qrChannel == 2) return;
            _qrChannel = 2;
            StatusPanel.Visibility = Visibility.Collapsed;
            StartPrecreate();
        }

        private void ShowStatus(string icon, string text, Color textColor, string step = null)
        {
            StatusPanel.Visibility = Visibility.Visible;
            // The background never changes here; only the icon, text and text colour vary.
            // Clearing CountdownText lasts only until a running scan timer ticks again.
            StatusPanel.Background = new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD));
            StatusIcon.Text = icon;
            StatusText.Text = text;
            StatusText.Foreground = new SolidColorBrush(textColor);
            if (step != null) StepText.Text = step;
            CountdownText.Text = "";
        }

        /// <summary>
        /// Can be reached from the scan, from scan polling and from QR polling.
        /// </summary>
        private void ShowSuccess(PayResult result)
        {
            _countdownTimer?.Stop();
            CancelQrPolling();
            // The tracked OrderNo is unregistered before it is overwritten by the result's order
            // number below.
            PendingPaymentMonitor.Unregister(OrderNo);
            StatusPanel.Visibility = Visibility.Visible;
            StatusPanel.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
            StatusIcon.Text = "✅";
            StatusText.Text = "支付成功！";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
            CountdownText.Text = "";
            StepText.Text = $"金额: ¥{_amount:F2}";

            PaymentSuccess = true;
            _isProcessing = false;
            if (!string.IsNullOrEmpty(result.OrderNo))
                OrderNo = result.OrderNo;
            if (!string.IsNullOrEmpty(result.YeepayOrderNo))
                YeepayOrderNo = result.YeepayOrderNo;

            // The 800 ms pause leaves the success message visible. The continuation runs on a pool
            // thread, so closing goes back through the Dispatcher.
            Task.Delay(800).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    DialogResult = true;
                    Close();
                });
            });
        }

        /// <summary>
        /// The QR panels are left untouched; the scan input is cleared, re-enabled and focused for
        /// a new scan.
        /// </summary>
        private void ShowPaymentFailure(string message)
        {
            _countdownTimer?.Stop();
            _isProcessing = false;
            StatusPanel.Visibility = Visibility.Visible;
            StatusPanel.Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xED, 0xED));
            StatusIcon.Text = "❌";
            StatusText.Text = "支付失败";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));
            StepText.Text = message;
            CountdownText.Text = "";
            ScanCodeInput.IsEnabled = true;
            ScanCodeInput.Clear();
            ScanCodeInput.Focus();
        }

        /// <summary>
        /// Only drives the scan countdown text. At zero it shows a waiting text and stops, while
        /// the polling loop decides separately when to give up.
        /// </summary>
        private void StartTimer()
        {
            _countdownTimer?.Stop();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (s, e) =>
            {
                _countdownSeconds--;
                // Starting from 90, the first tick shows 89 seconds left; at 0 the waiting text
                // replaces the count.
                CountdownText.Text = _countdownSeconds > 0 ? $"剩余 {_countdownSeconds} 秒" : "等待中...";
                if (_countdownSeconds <= 0)
                    _countdownTimer.Stop();
            };
            _countdownTimer.Start();
            CountdownText.Text = $"剩余 {_countdownSeconds} 秒";
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling is refused while a scanned payment is in flight, matching Window_Closing.
            if (_isProcessing)
            {
                MessageBox.Show("支付处理中，请稍候...",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CancelQrPolling();
            _countdownTimer?.Stop();
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            CancelQrPolling();
            _countdownTimer?.Stop();
            // An order is registered only if it is unpaid, has an order number, has a positive
            // room id and has a callback. The OrderNo set last, whether scan or QR, is the one
            // recorded.
            if (!PaymentSuccess && !string.IsNullOrEmpty(OrderNo) && _roomId > 0 && _onPaymentSuccess != null)
            {
                PendingPaymentMonitor.Register(new PendingPaymentInfo
                {
                    OrderId = OrderNo,
                    GoodsName = _goodsName,
                    Amount = _amount,
                    RoomId = _roomId,
                    RoomNumber = _roomNumber,
                    OnSuccess = _onPaymentSuccess,
                    CreatedAt = DateTime.Now
                });
            }
            base.OnClosed(e);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The close is cancelled silently while a scan is in flight. ShowSuccess clears
            // _isProcessing before its delayed Close, so that close is not blocked.
            if (_isProcessing)
            {
                e.Cancel = true;
            }
        }
    }
}
