/*
 * A modal cash-payment dialog that is created with the amount due and prefills the input with that
 * amount. Each edit of the input recalculates the change, colours the result, and enables the
 * confirm button only when the cash covers the amount and the change is at most 100. On confirm it
 * parses the input again and rejects bad or short amounts with a message box. Only then does it
 * store ReceivedAmount and ChangeAmount and set DialogResult to true, so callers should read these
 * after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NordaNex.Views
{
    /// <summary>
    /// 现金收款输入弹窗
    /// </summary>
    public partial class CashInputDialog : Window
    {
        /// <summary>
        /// Set only by a successful confirm, so it stays 0 if the dialog is cancelled.
        /// </summary>
        public decimal ReceivedAmount { get; private set; }
        /// <summary>
        /// Also updated live while typing, so after a cancel it may hold the last typed difference,
        /// which can be negative.
        /// </summary>
        public decimal ChangeAmount { get; private set; }

        /// <summary>
        /// Amount due, fixed at construction, which every change calculation subtracts.
        /// </summary>
        private readonly decimal _amount;

        public CashInputDialog(decimal amount)
        {
            InitializeComponent();
            _amount = amount;
            AmountText.Text = $"¥{amount:F2}";

            // 默认填入应收金额
            ReceivedInput.Text = amount.ToString("F2");

            // 页面加载后聚焦输入框
            Loaded += (s, e) => ReceivedInput.Focus();
        }

        private void ReceivedInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty, non-numeric, zero or negative input hides the change area and disables
            // confirm.
            if (decimal.TryParse(ReceivedInput.Text, out decimal received) && received > 0)
            {
                ChangeAmount = received - _amount;

                // For example, 80 received against 85.50 due gives -5.50, shown in red as a
                // shortfall of 5.50.
                if (ChangeAmount < 0)
                {
                    ChangeBorder.Visibility = Visibility.Visible;
                    ChangeBorder.Background = new SolidColorBrush(Color.FromRgb(253, 237, 237)); // light red
                    ChangeText.Text = $"还差 ¥{Math.Abs(ChangeAmount):F2}";
                    ChangeText.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                    HintText.Visibility = Visibility.Collapsed;
                    BtnConfirm.IsEnabled = false;
                }
                else if (ChangeAmount > 100) // 找零超过100时提醒核对
                {
                    ChangeBorder.Visibility = Visibility.Visible;
                    ChangeBorder.Background = new SolidColorBrush(Color.FromRgb(253, 237, 237)); // light red
                    ChangeText.Text = $"¥{ChangeAmount:F2}";
                    ChangeText.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                    HintText.Visibility = Visibility.Visible;
                    BtnConfirm.IsEnabled = false;
                }
                else
                {
                    ChangeBorder.Visibility = Visibility.Visible;
                    ChangeBorder.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233)); // light green
                    ChangeText.Text = $"¥{ChangeAmount:F2}";
                    ChangeText.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                    HintText.Visibility = Visibility.Collapsed;
                    BtnConfirm.IsEnabled = true;
                }
            }
            else
            {
                ChangeBorder.Visibility = Visibility.Collapsed;
                HintText.Visibility = Visibility.Collapsed;
                BtnConfirm.IsEnabled = false;
            }
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // This click path checks the input again and, unlike the live check, sets no upper
            // limit on change.
            if (!decimal.TryParse(ReceivedInput.Text, out decimal received) || received <= 0)
            {
                MessageBox.Show("请输入正确的收款金额", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (received < _amount)
            {
                MessageBox.Show("收款金额不能小于应收金额", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ReceivedAmount = received;
            ChangeAmount = received - _amount;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
