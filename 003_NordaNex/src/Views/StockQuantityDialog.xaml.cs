/*
 * Modal prompt that collects a quantity and optionally a price, with an on-screen numeric keyboard
 * bound to whichever text box has focus. Focusing a box calls SwitchToPrice or SwitchToQuantity,
 * which rebind the keyboard and record the target in _focusOnQuantity. The confirm button, the
 * Enter key and the keyboard's confirm key all end in BtnConfirm_Click. That method sets Price and
 * Quantity through ValidateInput before setting DialogResult, so callers read them only after
 * ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace NordaNex.Views
{
    /// <summary>
    /// 数量输入弹窗
    /// </summary>
    public partial class StockQuantityDialog : Window
    {
        /// <summary>
        /// Quantity and Price are set only by a successful ValidateInput; they stay at default
        /// values if the dialog is cancelled.
        /// </summary>
        public double Quantity { get; private set; }
        public double Price { get; private set; }
        public bool Confirmed { get; private set; }
        public bool IsGift { get; private set; }

        /// <summary>
        /// Used as the Price result when the price box is hidden.
        /// </summary>
        private readonly double _defaultPrice;
        /// <summary>
        /// Tells the keyboard's confirm key whether to submit or move back to the quantity box.
        /// </summary>
        private bool _focusOnQuantity = true;
        private readonly bool _integerOnly;

        public StockQuantityDialog(string productName, double defaultPrice,
            string priceLabel = "单价", bool showGiftOption = false, bool integerOnly = false,
            bool allowEditPrice = true, bool hidePrice = false)
        {
            InitializeComponent();

            // 弹窗不显示商品名称，只显示标题
            Title = "输入数量";
            _defaultPrice = defaultPrice;
            _integerOnly = integerOnly;

            TxtPrice.Text = defaultPrice.ToString("F2");
            LblPrice.Text = priceLabel + ":";
            // hidePrice takes precedence over allowEditPrice; a hidden price is never validated.
            if (hidePrice)
            {
                LblPrice.Visibility = System.Windows.Visibility.Collapsed;
                TxtPrice.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (!allowEditPrice)
            {
                TxtPrice.IsReadOnly = true;
                TxtPrice.BorderThickness = new System.Windows.Thickness(0);
                TxtPrice.Background = null;
                TxtPrice.Foreground = System.Windows.Media.Brushes.Red;
            }
            if (showGiftOption)
                ChkGift.Visibility = System.Windows.Visibility.Visible;

            if (integerOnly)
                NumKeyboard.AllowDecimal = false;

            // 默认数量输入框获得焦点（窗口加载后设置）
            this.Loaded += (s, e) => TxtQuantity.Focus();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput()) return;
            Confirmed = true;
            // A hidden checkbox never yields a gift, whatever its checked state.
            IsGift = ChkGift.Visibility == Visibility.Visible && ChkGift.IsChecked == true;
            // Setting DialogResult on a window opened with ShowDialog closes it; if validation
            // fails the dialog stays open with the error shown.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }

        private void NumKeyboard_Confirm(object sender, RoutedEventArgs e)
        {
            // 确认键：如果当前在数量输入框，则执行确认操作
            // 如果当前在单价输入框，则切换回数量输入框
            if (_focusOnQuantity)
            {
                // 当前在数量输入框，执行确认
                BtnConfirm_Click(sender, e);
            }
            else
            {
                // 当前在单价输入框，切换回数量
                SwitchToQuantity();
            }
        }

        private void TxtPrice_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all lets the next keystroke replace the old value instead of appending to
            // it.
            TxtPrice.SelectAll();
            SwitchToPrice();
        }

        private void TxtQuantity_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtQuantity.SelectAll();
            SwitchToQuantity();
        }

        private void TxtQuantity_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var text = e.Text;
            foreach (char c in text)
            {
                // Only digits and points pass, and the number of points is not limited here;
                // ValidateInput rejects malformed values such as "1.2.3".
                if (!char.IsDigit(c) && c != '.')
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void TxtPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var text = e.Text;
            foreach (char c in text)
            {
                if (!char.IsDigit(c) && c != '.')
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// 切换到单价输入模式（允许小数点）
        /// </summary>
        private void SwitchToPrice()
        {
            _focusOnQuantity = false;
            // 重新绑定 NumericKeyboard 到 TxtPrice
            var binding = new Binding("Text")
            {
                Source = TxtPrice,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            // The two-way binding with PropertyChanged makes each keyboard press show in the box
            // at once.
            NumKeyboard.SetBinding(Controls.NumericKeyboard.ValueProperty, binding);
            NumKeyboard.AllowDecimal = true;
            NumKeyboard.ResetInput();
        }

        /// <summary>
        /// 切换到数量输入模式（允许小数点，如果 IntegerOnly 则禁止）
        /// </summary>
        private void SwitchToQuantity()
        {
            _focusOnQuantity = true;
            var binding = new Binding("Text")
            {
                Source = TxtQuantity,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            NumKeyboard.SetBinding(Controls.NumericKeyboard.ValueProperty, binding);
            // Decimal keys are disabled for quantity only in integer-only mode; price always
            // allows them.
            NumKeyboard.AllowDecimal = !_integerOnly;
            NumKeyboard.ResetInput();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // 按回车键确认
            if (e.Key == Key.Return)
            {
                BtnConfirm_Click(sender, e);
                // Marking the key handled stops Enter from also reaching the focused control.
                e.Handled = true;
            }
        }

        private bool ValidateInput()
        {
            // Hides any error left from an earlier attempt before checking again.
            TxtError.Visibility = System.Windows.Visibility.Collapsed;
            // 单价
            if (TxtPrice.Visibility == System.Windows.Visibility.Visible)
            {
                // A price of zero is accepted; only unparseable or negative values fail.
                if (!double.TryParse(TxtPrice.Text, out double p) || p < 0)
                {
                    ShowError("请输入有效的单价");
                    return false;
                }
                Price = p;
            }
            else
            {
                Price = _defaultPrice;
            }

            // 数量
            if (!double.TryParse(TxtQuantity.Text, out double q) || q <= 0)
            {
                ShowError("请输入有效的数量（大于0）");
                return false;
            }
            // For example "3" passes, "2.5" fails here in integer-only mode, and "0" already
            // failed the check above.
            if (_integerOnly && q != Math.Floor(q))
            {
                ShowError("数量必须为整数");
                return false;
            }
            Quantity = q;
            return true;
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
