/*
 * Collects a password in a modal dialog, either typed into the password box or tapped on on-screen
 * keys. Two key pads can be shown, a numeric one and an alphanumeric one, and switching between
 * them resizes the window. Both on-screen key handlers edit the same password box, so typed and
 * tapped input build one value. Confirming with the button or Return copies that value into
 * PasswordText and sets DialogResult to true, while Escape sets it to false. Setup problems are
 * shown in message boxes, and only a failure of InitializeComponent is rethrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordaNex.Views
{
    public partial class PasswordInputDialog : Window
    {
        /// <summary>
        /// Window sizes for the two pads; the radio handlers switch between the pairs, and the
        /// constructor starts at the numeric size.
        /// </summary>
        private const double NumericWidth = 400;
        private const double NumericHeight = 500;
        private const double AlphaWidth = 620;
        private const double AlphaHeight = 560;

        /// <summary>
        /// Set only on confirm, so after Escape or any other close it stays an empty string.
        /// </summary>
        public string PasswordText { get; private set; } = "";

        public PasswordInputDialog(string message)
        {
            Width = NumericWidth;
            Height = NumericHeight;

            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                string inner = ex.InnerException != null ? ex.InnerException.Message : "(无)";
                string innerType = ex.InnerException != null ? ex.InnerException.GetType().Name : "(无)";
                MessageBox.Show(
                    "InitializeComponent 失败:\n" + ex.Message +
                    "\n\nInnerException:\n" + inner +
                    "\n类型: " + innerType,
                    "调试信息", MessageBoxButton.OK, MessageBoxImage.Error);
                // After the debug message the exception is rethrown, so the caller's constructor
                // call fails instead of returning a half-built window.
                throw;
            }

            try
            {
                // An empty or null message leaves whatever text the markup gave the block.
                if (TxtMessage != null && !string.IsNullOrEmpty(message))
                {
                    TxtMessage.Text = message;
                }
            }
            catch (Exception setEx)
            {
                MessageBox.Show("设置消息失败: " + setEx.Message, "调试", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            try
            {
                if (TxtPassword != null)
                {
                    // Focus goes to the password box so keyboard typing lands there without a
                    // click.
                    TxtPassword.Focus();
                }
                else
                {
                    MessageBox.Show("TxtPassword 为 null!", "调试", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception focusEx)
            {
                MessageBox.Show("Focus 失败: " + focusEx.Message, "调试", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetCurrentPassword()
        {
            return TxtPassword != null ? TxtPassword.Password : "";
        }

        private void AppendChar(string ch)
        {
            if (TxtPassword != null)
            {
                // Appends at the end only; for example "12" plus a tap on "3" gives "123",
                // whatever the caret position.
                TxtPassword.Password = TxtPassword.Password + ch;
            }
        }

        private void Backspace()
        {
            if (TxtPassword == null) return;
            string current = TxtPassword.Password;
            // On an empty password this does nothing; otherwise "123" becomes "12".
            if (current.Length > 0)
            {
                TxtPassword.Password = current.Substring(0, current.Length - 1);
            }
        }

        private void ClearPassword()
        {
            if (TxtPassword != null) TxtPassword.Password = "";
        }

        private void BtnNum_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                // Only string content is appended, and a button whose content is not a string is
                // ignored.
                string ch = btn.Content as string;
                if (ch != null) AppendChar(ch);
            }
        }

        private void BtnChar_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                string ch = btn.Content as string;
                if (ch != null) AppendChar(ch);
            }
        }

        private void BtnBackspace_Click(object sender, RoutedEventArgs e)
        {
            Backspace();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            ClearPassword();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            PasswordText = TxtPassword != null ? TxtPassword.Password : "";
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }

        private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Return acts exactly like the confirm button, and marking the key handled keeps it
            // from reaching other handlers.
            if (e.Key == Key.Return)
            {
                PasswordText = TxtPassword != null ? TxtPassword.Password : "";
                DialogResult = true;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes with false and leaves PasswordText untouched.
                DialogResult = false;
                e.Handled = true;
            }
        }

        private void RbNumeric_Checked(object sender, RoutedEventArgs e)
        {
            if (NumericPad != null) NumericPad.Visibility = Visibility.Visible;
            if (AlphaPad != null) AlphaPad.Visibility = Visibility.Collapsed;
            // Each pad switch resizes the window and then recenters it over its owner.
            Width = NumericWidth;
            Height = NumericHeight;
            CenterWindow();
        }

        private void RbAlpha_Checked(object sender, RoutedEventArgs e)
        {
            if (NumericPad != null) NumericPad.Visibility = Visibility.Collapsed;
            if (AlphaPad != null) AlphaPad.Visibility = Visibility.Visible;
            Width = AlphaWidth;
            Height = AlphaHeight;
            CenterWindow();
        }

        private void CenterWindow()
        {
            if (Owner != null)
            {
                // Centers on the owner, for example owner Left 100 and Width 1000 with Width 620
                // gives Left 100 + (1000 - 620) / 2 = 290.
                Left = Owner.Left + (Owner.Width - Width) / 2;
                Top = Owner.Top + (Owner.Height - Height) / 2;
            }
        }
    }
}
