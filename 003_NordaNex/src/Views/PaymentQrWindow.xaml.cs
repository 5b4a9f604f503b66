/*
 * Shows a payment QR code for a fixed amount and follows the order until it is paid, fails or
 * expires. On load a background task asks PaymentService for a new order and a code URL. The UI
 * thread then draws the code, starts a 300-second countdown and polls QueryPayment every five
 * seconds. Background work reaches the UI only through Dispatcher.Invoke. _pollCts is the shared
 * stop switch: each new precreate or wait-paid query cancels the old source before creating a new
 * one, and success, failure, cancel and close all cancel it. PaymentSuccess, OrderNo and
 * YeepayOrderNo hold the outcome once the window closes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NordaNex.Services;
using QRCoder;

namespace NordaNex.Views
{
    public partial class PaymentQrWindow : Window
    {
        /// <summary>
        /// Set to true only by ShowSuccess.
        /// </summary>
        public bool PaymentSuccess { get; private set; }
        public string OrderNo { get; private set; }
        public string YeepayOrderNo { get; private set; }

        private readonly decimal _amount;
        private readonly string _goodsName;
        /// <summary>
        /// Locally generated order number, written on the background thread in StartPrecreate; it
        /// is the fallback when the service returns no OrderNo.
        /// </summary>
        private string _orderId;
        private DispatcherTimer _countdownTimer;
        private int _countdownSeconds;
        /// <summary>
        /// True while a user-started wait-paid query runs; it blocks Cancel and is cleared by
        /// ShowFailure and ShowTimeout.
        /// </summary>
        private bool _isPaidWaiting;
        private CancellationTokenSource _pollCts;

        /// <summary>
        /// 60 polls at 5000 ms cover about 300 s, the same span as the countdown; the wait-paid run
        /// of 30 polls covers about 150 s.
        /// </summary>
        private const int MaxPollCount = 60;
        private const int MaxWaitPaidPollCount = 30;
        private const int PollIntervalMs = 5000;

        public PaymentQrWindow(decimal amount, string goodsName = "")
        {
            InitializeComponent();
            _amount = amount;
            _goodsName = goodsName;
            // Two decimals, so 12.5 shows as "¥12.50".
            AmountText.Text = string.Format("¥{0:F2}", amount);
            // Precreate starts from Loaded, so the loading state is visible while the order is
            // created.
            Loaded += PaymentQrWindow_Loaded;
        }

        private void PaymentQrWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartPrecreate();
        }

        private void StartPrecreate()
        {
            ShowLoading();
            // Cancelling the previous source first keeps a refresh from leaving the old order's
            // poll loop running next to the new one.
            _pollCts?.Cancel();
            _pollCts = new CancellationTokenSource();

            // The service calls run off the UI thread; only the result handling is marshalled
            // back.
            Task.Run(() =>
            {
                try
                {
                    _orderId = PaymentService.GenerateOrderNo("DEP");
                    var result = PaymentService.Precreate(_amount, _orderId, _goodsName);

                    Dispatcher.Invoke(() =>
                    {
                        if (result.Success && !string.IsNullOrEmpty(result.CodeUrl))
                        {
                            OrderNo = result.OrderNo;
                            YeepayOrderNo = result.YeepayOrderNo;
                            ShowQrCode(result.CodeUrl);
                            StartPolling(result.OrderNo, MaxPollCount, _pollCts.Token);
                        }
                        else if (!string.IsNullOrEmpty(result.CodeUrl))
                        {
                            // 接口返回非成功但有 codeUrl，仍然展示
                            OrderNo = result.OrderNo ?? _orderId;
                            YeepayOrderNo = result.YeepayOrderNo;
                            ShowQrCode(result.CodeUrl);
                            StartPolling(OrderNo, MaxPollCount, _pollCts.Token);
                        }
                        else
                        {
                            // Without a code URL there is nothing to scan, so the error panel
                            // shows the service message.
                            ShowError(result.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ShowError("初始化失败: " + ex.Message);
                    });
                }
            });
        }

        private void ShowLoading()
        {
            QrPanel.Visibility = Visibility.Collapsed;
            CountdownText.Text = "正在生成收款码...";
            StatusPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowQrCode(string codeUrl)
        {
            // 生成并显示二维码
            try
            {
                byte[] pngBytes;
                using (var qrGenerator = new QRCodeGenerator())
                using (var qrCodeData = qrGenerator.CreateQrCode(codeUrl, QRCodeGenerator.ECCLevel.M))
                using (var pngQrCode = new PngByteQRCode(qrCodeData))
                {
                    // 20 is the pixel size of each QR module in the PNG.
                    pngBytes = pngQrCode.GetGraphic(20);
                }

                var bitmap = new BitmapImage();
                using (var stream = new MemoryStream(pngBytes))
                {
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so disposing the stream
                    // afterwards is fine; Freeze makes the bitmap read-only.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }
                QrImage.Source = bitmap;
            }
            catch
            {
                // The error panel shows instead of a blank code; it cancels the polling source, so
                // the caller's polling stops at once, and no countdown starts.
                ShowError("二维码生成失败，请重试");
                return;
            }

            QrPanel.Visibility = Visibility.Visible;
            QrHint.Text = "请使用微信/支付宝扫码付款";
            StatusPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;

            // The code is shown as valid for 300 seconds, which displays as "5分0秒后过期".
            _countdownSeconds = 300;
            StartCountdownTimer();
        }

        private void StartCountdownTimer()
        {
            // Stopping the old timer before replacing it keeps a refresh from leaving two timers
            // counting down the same field.
            _countdownTimer?.Stop();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTimer_Tick;
            _countdownTimer.Start();
            // Text is updated at once, not only after the first one-second tick.
            UpdateCountdownText();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            _countdownSeconds--;
            UpdateCountdownText();
            // When the count reaches zero, the timer stops and the timeout panel replaces the
            // code.
            if (_countdownSeconds <= 0)
            {
                _countdownTimer.Stop();
                ShowTimeout();
            }
        }

        private void UpdateCountdownText()
        {
            if (_countdownSeconds > 0)
            {
                // For example 125 seconds gives 2 minutes and 5 seconds, shown as "2分5秒后过期"; below
                // 60 only seconds are shown.
                int min = _countdownSeconds / 60;
                int sec = _countdownSeconds % 60;
                CountdownText.Text = min > 0
                    ? string.Format("{0}分{1}秒后过期", min, sec)
                    : string.Format("{0}秒后过期", sec);
            }
            else
            {
                CountdownText.Text = "已过期";
            }
        }

        private void StartPolling(string orderId, int maxCount, CancellationToken ct)
        {
            Task.Run(() =>
            {
                // Each round sleeps first, so the first query comes 5 s after start. The token is
                // checked before and after the sleep so a cancel during the sleep skips the query.
                for (int i = 0; i < maxCount; i++)
                {
                    if (ct.IsCancellationRequested) return;
                    Thread.Sleep(PollIntervalMs);
                    if (ct.IsCancellationRequested) return;

                    try
                    {
                        var queryResult = PaymentService.QueryPayment(orderId);
                        if (queryResult.Success)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                ShowSuccess(queryResult);
                            });
                            return;
                        }
                        // Failure needs both a non-paying state and an error code; any other
                        // unpaid result counts as pending and polling continues.
                        if (!queryResult.Paying && !string.IsNullOrEmpty(queryResult.ErrorCode))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                ShowFailure(queryResult.Message);
                            });
                            return;
                        }
                    }
                    catch
                    {
                        // 查询异常不中断轮询
                    }
                }

                // The loop ran out without a cancel, so the timeout panel is shown; in wait-paid
                // mode this happens after about 150 s.
                if (!ct.IsCancellationRequested)
                {
                    Dispatcher.Invoke(() => ShowTimeout());
                }
            });
        }

        private void ShowSuccess(PayResult result)
        {
            // Stopping the timer and cancelling polling first keeps a later tick or poll from
            // replacing the success panel.
            _countdownTimer?.Stop();
            _pollCts?.Cancel();
            QrPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Visible;
            StatusPanel.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
            StatusIcon.Text = "✅";
            StatusText.Text = "支付成功！";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(39, 174, 96));
            CountdownText.Text = "正在开台...";
            PaymentSuccess = true;
            // Numbers from the query win, and the earlier ones are kept when the query returns
            // null.
            OrderNo = result.OrderNo ?? OrderNo;
            YeepayOrderNo = result.YeepayOrderNo ?? YeepayOrderNo;

            // 短暂展示成功后自动关闭
            Task.Delay(800).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    // DialogResult true reports success to the ShowDialog caller before the window
                    // closes.
                    DialogResult = true;
                    Close();
                });
            });
        }

        private void ShowFailure(string message)
        {
            _countdownTimer?.Stop();
            _pollCts?.Cancel();
            QrPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = message;
            CountdownText.Text = "";
            // Clearing the wait flag lets Cancel close the window again.
            _isPaidWaiting = false;
        }

        private void ShowError(string message)
        {
            ShowFailure(message);
        }

        private void ShowTimeout()
        {
            // Only the countdown stops here. A poll loop that is still running keeps going and can
            // later replace the timeout panel with success or failure.
            _countdownTimer?.Stop();
            QrPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            TimeoutPanel.Visibility = Visibility.Visible;
            CountdownText.Text = "已过期";
            _isPaidWaiting = false;
            // Re-enables the buttons that a wait-paid click disabled, so the user can query again
            // or refresh.
            BtnWaitPaid.IsEnabled = true;
            BtnWaitPaid.Content = "已付款，等待确认";
            BtnRefresh.IsEnabled = true;
        }

        private void BtnWaitPaid_Click(object sender, RoutedEventArgs e)
        {
            // At least one order number is needed, from the service or the local one.
            if (string.IsNullOrEmpty(OrderNo) && string.IsNullOrEmpty(_orderId))
            {
                MessageBox.Show("无订单信息，无法查询", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isPaidWaiting = true;
            BtnWaitPaid.IsEnabled = false;
            BtnWaitPaid.Content = "正在查询...";
            BtnRefresh.IsEnabled = false;
            TimeoutPanel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Visible;
            StatusPanel.Background = new SolidColorBrush(Color.FromRgb(227, 242, 253));
            StatusIcon.Text = "🔄";
            StatusText.Text = "正在查询支付状态...";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(21, 101, 192));
            CountdownText.Text = "";

            // Any running poll, including the original one, is cancelled so only this shorter
            // query run is active.
            _pollCts?.Cancel();
            _pollCts = new CancellationTokenSource();
            // The service-returned number is preferred, and the local number is used when it is
            // null.
            string queryId = OrderNo ?? _orderId;
            StartPolling(queryId, MaxWaitPaidPollCount, _pollCts.Token);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            StartPrecreate();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // While a wait-paid query runs, Cancel only shows a notice and the window stays open.
            if (_isPaidWaiting)
            {
                MessageBox.Show("正在查询支付结果，请稍候...", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _pollCts?.Cancel();
            _countdownTimer?.Stop();
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling here makes any poll loop exit at its next check, and stopping the timer
            // ends the ticks after the window closes.
            _pollCts?.Cancel();
            _countdownTimer?.Stop();
            base.OnClosed(e);
        }
    }
}
