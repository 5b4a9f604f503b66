/*
 * A touch number pad that builds a numeric string in Value from button presses. Value is a
 * two-way-bindable dependency property that defaults to "0". The digit, dot, backspace and clear
 * handlers edit Value and share the _isNewInput flag, which makes the next digit or dot replace
 * the current text instead of appending to it. ResetInput sets that flag, so an entry shown
 * earlier is overwritten by the next key. The Confirm button raises a bubbling Confirm routed
 * event so a parent can read the finished Value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NordaNex.Controls
{
    public partial class NumericKeyboard : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a binding receives the typed text without declaring
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(NumericKeyboard),
                new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty AllowDecimalProperty =
            DependencyProperty.Register("AllowDecimal", typeof(bool), typeof(NumericKeyboard),
                new PropertyMetadata(true, OnAllowDecimalChanged));

        public static readonly RoutedEvent ConfirmEvent =
            EventManager.RegisterRoutedEvent("Confirm", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumericKeyboard));

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public bool AllowDecimal
        {
            get => (bool)GetValue(AllowDecimalProperty);
            set => SetValue(AllowDecimalProperty, value);
        }

        public event RoutedEventHandler Confirm
        {
            add { AddHandler(ConfirmEvent, value); }
            remove { RemoveHandler(ConfirmEvent, value); }
        }

        private static void OnAllowDecimalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericKeyboard keyboard)
            {
                bool allow = (bool)e.NewValue;
                // With decimals off, the dot is collapsed and BtnBackspaceAlt is shown in place of
                // BtnBackspace; with decimals on, it is the reverse.
                keyboard.BtnDot.Visibility = allow ? Visibility.Visible : Visibility.Collapsed;
                keyboard.BtnBackspaceAlt.Visibility = allow ? Visibility.Collapsed : Visibility.Visible;
                keyboard.BtnBackspace.Visibility = allow ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True until the first key of an entry is pressed. While it is true, a digit or dot
        /// replaces Value rather than appending to it.
        /// </summary>
        private bool _isNewInput = true;

        public NumericKeyboard()
        {
            InitializeComponent();
        }

        public void ResetInput()
        {
            _isNewInput = true;
        }

        private void BtnNum_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Content is string content)
            {
                // Example: with "42" left from an earlier entry, pressing 7 gives "7", not "427".
                if (_isNewInput && content != ".")
                {
                    Value = content;
                    _isNewInput = false;
                    return;
                }

                // Drops a lone leading zero: "0" then 5 gives "5", while "0" then "." falls
                // through and gives "0.".
                if (Value == "0" && content != ".")
                {
                    Value = content;
                }
                else
                {
                    Value += content;
                }
            }
        }

        private void BtnDot_Click(object sender, RoutedEventArgs e)
        {
            if (!AllowDecimal) return;

            // At most one decimal point is allowed per value; a new entry starts afresh.
            if (_isNewInput || !Value.Contains("."))
            {
                if (_isNewInput)
                {
                    // On a new entry the dot replaces the old value, like the first digit does.
                    Value = "0.";
                    _isNewInput = false;
                }
                else
                {
                    // After Clear, Value is empty, so a dot becomes "0." rather than a bare ".".
                    if (string.IsNullOrEmpty(Value)) Value = "0.";
                    else Value += ".";
                }
            }
        }

        private void BtnBackspace_Click(object sender, RoutedEventArgs e)
        {
            // "12" becomes "1". Removing the last character empties Value and starts a new entry,
            // so the next digit replaces it.
            if (Value.Length > 1)
            {
                Value = Value.Substring(0, Value.Length - 1);
            }
            else
            {
                Value = "";
                _isNewInput = true;
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Clear leaves an empty string rather than the "0" default.
            Value = "";
            _isNewInput = true;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The event bubbles, so any ancestor can handle Confirm without holding a reference to
            // this control.
            RaiseEvent(new RoutedEventArgs(ConfirmEvent));
        }
    }
}
