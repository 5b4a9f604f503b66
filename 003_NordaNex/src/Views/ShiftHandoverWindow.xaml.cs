/*
 * Shows a shift-handover summary for the current user and archives it when confirmed. The
 * constructor builds a ShiftHandoverService from the given DatabaseService and calls LoadData at
 * once. LoadData asks the service for a ShiftHandover snapshot and fills the summary text blocks,
 * then LoadPaymentMethodDetails adds one grid row per payment method and sums the column totals.
 * The snapshot is kept in _handoverData, and BtnConfirm_Click saves and prints that same object,
 * so what is archived matches what was displayed rather than a fresh calculation. Setting
 * DialogResult reports true after a successful handover and false on cancel, which closes the
 * window when it was opened with ShowDialog.
 */
using System;
using System.Windows;
using NordaNex.Helpers;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class ShiftHandoverWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and used both to compute the snapshot and to save it.
        /// </summary>
        private ShiftHandoverService _shiftService;
        /// <summary>
        /// Computed once in LoadData and never refreshed, so Confirm saves and prints the figures
        /// as they stood when the window opened.
        /// </summary>
        private ShiftHandover _handoverData;

        public ShiftHandoverWindow(DatabaseService dbService)
        {
            // Must run before LoadData, because LoadData writes to the named controls that
            // InitializeComponent creates; in the other order those fields would still be null.
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            // The service has to exist before LoadData, which calls it immediately.
            _shiftService = new ShiftHandoverService(dbService);
            LoadData();
        }

        private void LoadData()
        {
            // With no logged-in user, both the id and the name fall back to empty strings rather
            // than null before being passed to the service.
            _handoverData = _shiftService.CalculateHandoverData(
                App.CurrentUser?.Id.ToString() ?? "",
                App.CurrentUser?.Username ?? "");

            TxtHandoverTime.Text = $"交班时间：{_handoverData.HandoverTime:yyyy-MM-dd HH:mm:ss}";

            // A missing LastHandoverTime marks a first handover; the window shows a fixed notice
            // here, while the printed slip simply leaves that line out.
            if (_handoverData.LastHandoverTime.HasValue)
            {
                TxtShiftPeriod.Text = $"上次交班：{_handoverData.LastHandoverTime.Value:yyyy-MM-dd HH:mm:ss}";
            }
            else
            {
                TxtShiftPeriod.Text = "首次交班（无上次交班记录）";
            }

            TxtOpenCount.Text = _handoverData.OpenCount.ToString();
            TxtCheckoutCount.Text = _handoverData.CheckoutCount.ToString();
            // Amounts use F2, so a value of 1234.5 is shown as ¥1234.50.
            TxtCheckoutAmount.Text = $"¥{_handoverData.CheckoutAmount:F2}";
            TxtInUseCount.Text = _handoverData.InUseCount.ToString();

            TxtPaymentAmount.Text = $"¥{_handoverData.PaymentAmount:F2}";
            TxtRefundAmount.Text = $"¥{_handoverData.RefundAmount:F2}";
            TxtRefundCount.Text = $"{_handoverData.RefundCount}笔";
            TxtDepositRefund.Text = $"¥{_handoverData.DepositRefundAmount:F2} ({_handoverData.DepositRefundCount}笔)";
            TxtDiscountAmount.Text = $"¥{_handoverData.DiscountAmount:F2} ({_handoverData.DiscountCount}笔)";
            TxtDepositCollected.Text = $"¥{_handoverData.DepositReceived:F2}";
            TxtProductRevenue.Text = $"¥{_handoverData.ProductReceived:F2}";
            TxtRoomRevenue.Text = $"¥{_handoverData.RoomFeeReceived:F2}";

            // The per-method breakdown is filled after all summary fields are set.
            LoadPaymentMethodDetails();
        }

        private void LoadPaymentMethodDetails()
        {
            // Clearing first means a repeated call rebuilds the rows instead of appending
            // duplicates.
            PaymentMethodList.Children.Clear();

            // A null or empty list returns before the totals are written, so the total text blocks
            // keep whatever text they already had.
            if (_handoverData.PaymentMethodDetails == null || _handoverData.PaymentMethodDetails.Count == 0)
            {
                return;
            }

            // The footer totals are summed from the rows built below, not taken from the
            // snapshot's summary fields, so they always agree with the visible rows.
            decimal totalDeposit = 0;
            decimal totalCheckout = 0;
            decimal totalRetail = 0;
            decimal totalDepositRefund = 0;
            decimal totalAll = 0;

            foreach (var method in _handoverData.PaymentMethodDetails)
            {
                var row = new System.Windows.Controls.Grid
                {
                    Margin = new Thickness(0, 3, 0, 3)
                };

                // Column 0 is a fixed 70 units wide for the method name, and the five star columns
                // split the remaining width equally; the Grid.SetColumn indexes 0 to 5 below must
                // match this order.
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(70) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lblMethod = new System.Windows.Controls.TextBlock
                {
                    Text = method.Method,
                    FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(lblMethod, 0);
                row.Children.Add(lblMethod);

                // Each amount cell shows "-" in grey when the amount is zero or less and otherwise
                // the formatted amount in that column's colour. A negative amount therefore
                // appears as "-" but is still added into the totals.
                var lblDeposit = new System.Windows.Controls.TextBlock
                {
                    Text = method.DepositAmount > 0 ? $"¥{method.DepositAmount:F2}" : "-",
                    FontSize = 12,
                    Foreground = method.DepositAmount > 0 
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x27, 0xAE, 0x60))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(lblDeposit, 1);
                row.Children.Add(lblDeposit);

                var lblCheckout = new System.Windows.Controls.TextBlock
                {
                    Text = method.CheckoutAmount > 0 ? $"¥{method.CheckoutAmount:F2}" : "-",
                    FontSize = 12,
                    Foreground = method.CheckoutAmount > 0 
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x29, 0x80, 0xB9))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(lblCheckout, 2);
                row.Children.Add(lblCheckout);

                var lblRetail = new System.Windows.Controls.TextBlock
                {
                    Text = method.RetailAmount > 0 ? $"¥{method.RetailAmount:F2}" : "-",
                    FontSize = 12,
                    Foreground = method.RetailAmount > 0 
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0x9C, 0x12))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(lblRetail, 3);
                row.Children.Add(lblRetail);

                var lblDepositRefund = new System.Windows.Controls.TextBlock
                {
                    Text = method.DepositRefundAmount > 0 ? $"¥{method.DepositRefundAmount:F2}" : "-",
                    FontSize = 12,
                    Foreground = method.DepositRefundAmount > 0 
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE7, 0x4C, 0x3C))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(lblDepositRefund, 4);
                row.Children.Add(lblDepositRefund);

                // Unlike the other cells, the row total is always printed, even when zero, and is
                // bold.
                var lblTotal = new System.Windows.Controls.TextBlock
                {
                    Text = $"¥{method.TotalAmount:F2}",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x52, 0x76)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(lblTotal, 5);
                row.Children.Add(lblTotal);

                PaymentMethodList.Children.Add(row);

                // Running sums for the footer; for example, two methods with deposits of 100 and
                // 50 give ¥150.00.
                totalDeposit += method.DepositAmount;
                totalCheckout += method.CheckoutAmount;
                totalRetail += method.RetailAmount;
                totalDepositRefund += method.DepositRefundAmount;
                totalAll += method.TotalAmount;
            }

            TxtTotalDeposit.Text = $"¥{totalDeposit:F2}";
            TxtTotalCheckout.Text = $"¥{totalCheckout:F2}";
            TxtTotalRetail.Text = $"¥{totalRetail:F2}";
            TxtTotalDepositRefund.Text = $"¥{totalDepositRefund:F2}";
            TxtTotalAll.Text = $"¥{totalAll:F2}";
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Choosing cancel does nothing, and the window stays open with its data unchanged.
                if (ConfirmDialog.Show("确认交班？交班后数据将记录存档。", "确认交班", "确认", "取消"))
                {
                    // Saving happens before printing. If it throws, the outer catch shows an
                    // error, nothing is printed, DialogResult is not set and the window stays
                    // open.
                    _shiftService.SaveHandover(_handoverData);

                    // 打印交班单
                    bool printShift = ChkPrintShift.IsChecked == true;
                    if (printShift)
                    {
                        // A print failure has its own catch, so a handover that is already saved
                        // still counts as successful: the user sees a warning and then the success
                        // message.
                        try
                        {
                            PrintShiftReport();
                        }
                        catch (Exception printEx)
                        {
                            MessageDialog.ShowWarning($"交班单打印失败：{printEx.Message}", "打印提示");
                        }
                    }

                    MessageDialog.ShowInfo("交班成功！数据已存档。", "交班完成");
                    // Reached only after the save has succeeded.
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"交班失败：{ex.Message}", "错误");
            }
        }

        /// <summary>
        /// 打印交班单（小票格式）
        /// </summary>
        private void PrintShiftReport()
        {
            // The printer configuration is loaded again on every print instead of being cached.
            var config = ReceiptPrinterService.LoadConfig();
            var receiptPrinter = new ReceiptPrinterService(config);

            // The brand name and, further down, the receipt footer come from the shared brand
            // configuration.
            var brandName = Lornetia.Shared.Services.BrandService.Config.BrandName;
            var lines = new System.Collections.Generic.List<string>();
            // Separator lines are 32 characters wide, and every section of the slip is laid out as
            // plain text lines.
            lines.Add("================================");
            lines.Add($"      {brandName} 交班单");
            lines.Add("================================");
            lines.Add($"交班时间：{_handoverData.HandoverTime:yyyy-MM-dd HH:mm:ss}");
            // On a first handover the previous-handover line is simply omitted.
            if (_handoverData.LastHandoverTime.HasValue)
            {
                lines.Add($"上次交班：{_handoverData.LastHandoverTime.Value:yyyy-MM-dd HH:mm:ss}");
            }
            lines.Add($"交班人员：{_handoverData.UserName}");
            lines.Add("--------------------------------");
            lines.Add($"开台数量：{_handoverData.OpenCount}");
            lines.Add($"结账数量：{_handoverData.CheckoutCount}");
            lines.Add($"使用中数量：{_handoverData.InUseCount}");
            lines.Add("--------------------------------");
            lines.Add($"收款金额：¥{_handoverData.PaymentAmount:F2}");
            // The deposit, product and room lines are indented two spaces under the payment total
            // they break down.
            lines.Add($"  押金收取：¥{_handoverData.DepositReceived:F2}");
            lines.Add($"  商品消费：¥{_handoverData.ProductReceived:F2}");
            lines.Add($"  房费消费：¥{_handoverData.RoomFeeReceived:F2}");
            lines.Add($"结账金额：¥{_handoverData.CheckoutAmount:F2}");
            lines.Add($"押金退款：¥{_handoverData.DepositRefundAmount:F2} ({_handoverData.DepositRefundCount}笔)");
            lines.Add($"退款金额：¥{_handoverData.RefundAmount:F2} ({_handoverData.RefundCount}笔)");
            lines.Add($"优惠金额：¥{_handoverData.DiscountAmount:F2} ({_handoverData.DiscountCount}笔)");
            lines.Add("================================");
            lines.Add(Lornetia.Shared.Services.BrandService.Config.ReceiptFooter);
            // Two blank lines are appended after the footer as the last lines sent to the printer.
            lines.Add("");
            lines.Add("");

            // Any exception thrown while printing propagates to the print-specific catch in
            // BtnConfirm_Click.
            receiptPrinter.PrintTextLines(lines);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling saves nothing and reports false to the caller.
            DialogResult = false;
        }
    }
}
