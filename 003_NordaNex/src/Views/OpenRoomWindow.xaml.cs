using System;
using System.Windows;
using Lornetia.Shared.Services;
using NordaNex.Services;

namespace NordaNex.Views
{
    /// <summary>
    /// Takes a room's deposit before it is opened: in cash, by scan, or none. DialogResult true
    /// means it was taken; the caller then creates the order.
    /// </summary>
    public partial class OpenRoomWindow : Window
    {
        private readonly string _roomNumber;
        private readonly decimal _deposit;
        private readonly int _roomId;
        private readonly Action<PendingPaymentInfo> _scanCallback;

        /// <summary>1 cash, 2 scan.</summary>
        public int PaymentType { get; private set; }
        public string PaymentOrderNo { get; private set; }
        public string YeepayOrderNo { get; private set; }
        /// <summary>The deposit actually taken; 0 for a zero-deposit opening.</summary>
        public decimal Deposit { get; private set; }

        public OpenRoomWindow(string roomNumber, decimal deposit, decimal pricePerHalfHour, int roomId, Action<PendingPaymentInfo> scanCallback)
        {
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            _roomNumber = roomNumber;
            _deposit = deposit;
            _roomId = roomId;
            _scanCallback = scanCallback;

            TxtRoom.Text = roomNumber + "号 开台";
            TxtPrice.Text = $"¥{pricePerHalfHour:F2}/半小时";
            TxtDeposit.Text = $"押金：¥{deposit:F2}";
            if (!SystemSettingService.ShowCashOption()) BtnCash.Visibility = Visibility.Collapsed;
        }

        private void BtnCash_Click(object sender, RoutedEventArgs e)
        {
            var cash = new CashInputDialog(_deposit) { Owner = this };
            if (cash.ShowDialog() == true) Done(1, _deposit, null, null);
        }

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            if (!PaymentRouter.IsConfigured())
            {
                MessageDialog.ShowWarning("支付未配置，请先到系统设置中填写商户号！", "提示");
                return;
            }
            // An unpaid scan window hands the order to PendingPaymentMonitor with the callback,
            // which opens the room once the payment arrives.
            var scan = new ScanPayWindow(_deposit, BrandService.Config.PaymentDescription + "押金-" + _roomNumber + "号", _roomId, _roomNumber, _scanCallback) { Owner = this };
            if (scan.ShowDialog() == true && scan.PaymentSuccess) Done(2, _deposit, scan.OrderNo, scan.YeepayOrderNo);
        }

        private void BtnZero_Click(object sender, RoutedEventArgs e)
        {
            Done(1, 0, null, null);
        }

        private void Done(int paymentType, decimal deposit, string paymentOrderNo, string yeepayOrderNo)
        {
            PaymentType = paymentType;
            Deposit = deposit;
            PaymentOrderNo = paymentOrderNo;
            YeepayOrderNo = yeepayOrderNo;
            DialogResult = true;
        }
    }
}
