/*
 * An on-screen keyboard that types into a bound PasswordBox or TextBox and shows either a numeric
 * panel or a QWERTY panel by toggling their visibility. Every key click goes through InsertText,
 * which writes to the password box when both targets are set. Shift and symbol mode are private
 * flags; each toggle walks the QWERTY panel's visual tree and rewrites button labels, so the label
 * on a key at click time is the text it inserts. Enter and the panel-switch keys raise bubbling
 * routed events that the hosting view handles.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NordaNex.Controls
{
    public partial class VirtualKeyboard : UserControl
    {
        /// <summary>
        /// 目标输入框（普通 TextBox）
        /// </summary>
        public TextBox TargetTextBox
        {
            // Read only when TargetPasswordBox is null; the password box takes precedence in both
            // insertion and backspace.
            get => (TextBox)GetValue(TargetTextBoxProperty);
            set => SetValue(TargetTextBoxProperty, value);
        }

        /// <summary>
        /// 目标输入框（密码 PasswordBox）
        /// </summary>
        public PasswordBox TargetPasswordBox
        {
            get => (PasswordBox)GetValue(TargetPasswordBoxProperty);
            set => SetValue(TargetPasswordBoxProperty, value);
        }

        public static readonly DependencyProperty TargetTextBoxProperty =
            DependencyProperty.Register("TargetTextBox", typeof(TextBox), typeof(VirtualKeyboard));

        public static readonly DependencyProperty TargetPasswordBoxProperty =
            DependencyProperty.Register("TargetPasswordBox", typeof(PasswordBox), typeof(VirtualKeyboard));

        /// <summary>
        /// 直接设置为 QWERTY 模式（跳过数字键盘）
        /// </summary>
        public bool ShowQwertyOnly
        {
            get => (bool)GetValue(ShowQwertyOnlyProperty);
            set => SetValue(ShowQwertyOnlyProperty, value);
        }

        public static readonly DependencyProperty ShowQwertyOnlyProperty =
            DependencyProperty.Register("ShowQwertyOnly", typeof(bool), typeof(VirtualKeyboard),
                new PropertyMetadata(false, OnShowQwertyOnlyChanged));

        /// <summary>
        /// Reacts only to a change to true, which forces the QWERTY panel and a fixed width; a
        /// change back to false leaves panels and width as they are, and no ModeChanged event is
        /// raised.
        /// </summary>
        private static void OnShowQwertyOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var kb = (VirtualKeyboard)d;
            if ((bool)e.NewValue)
            {
                kb.NumericPanel.Visibility = Visibility.Collapsed;
                kb.QwertyPanel.Visibility = Visibility.Visible;
                // QWERTY 宽度
                kb.Width = 720;
            }
        }

        /// <summary>
        /// 回车键事件
        /// </summary>
        public static readonly RoutedEvent EnterPressedEvent =
            EventManager.RegisterRoutedEvent("EnterPressed", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(VirtualKeyboard));

        public event RoutedEventHandler EnterPressed
        {
            add => AddHandler(EnterPressedEvent, value);
            remove => RemoveHandler(EnterPressedEvent, value);
        }

        /// <summary>
        /// 键盘模式切换事件
        /// </summary>
        public static readonly RoutedEvent ModeChangedEvent =
            EventManager.RegisterRoutedEvent("ModeChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(VirtualKeyboard));

        public event RoutedEventHandler ModeChanged
        {
            add => AddHandler(ModeChangedEvent, value);
            remove => RemoveHandler(ModeChangedEvent, value);
        }

        /// <summary>
        /// 获取或设置当前模式
        /// </summary>
        public bool IsQwertyMode
        {
            // The mode is derived from panel visibility rather than stored, so it also reflects
            // switches made with the on-screen mode keys. The setter raises no ModeChanged event
            // and does not reset symbol mode, unlike SwitchToNumeric_Click.
            get => QwertyPanel.Visibility == Visibility.Visible;
            set
            {
                if (value)
                {
                    NumericPanel.Visibility = Visibility.Collapsed;
                    QwertyPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    QwertyPanel.Visibility = Visibility.Collapsed;
                    NumericPanel.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// One-shot: cleared after the next character key that inserts text.
        /// </summary>
        private bool _isShifted = false;
        /// <summary>
        /// Persists across key presses until the symbol key is pressed again or the keyboard
        /// returns to the numeric panel.
        /// </summary>
        private bool _isSymbolMode = false;

        public VirtualKeyboard()
        {
            InitializeComponent();
        }

        private void SwitchToQwerty_Click(object sender, RoutedEventArgs e)
        {
            NumericPanel.Visibility = Visibility.Collapsed;
            QwertyPanel.Visibility = Visibility.Visible;
            RaiseEvent(new RoutedEventArgs(ModeChangedEvent));
        }

        private void SwitchToNumeric_Click(object sender, RoutedEventArgs e)
        {
            QwertyPanel.Visibility = Visibility.Collapsed;
            NumericPanel.Visibility = Visibility.Visible;
            // 重置符号模式
            if (_isSymbolMode)
            {
                _isSymbolMode = false;
                UpdateSymbolState();
            }
            RaiseEvent(new RoutedEventArgs(ModeChangedEvent));
        }

        private void KeyBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The button's current label is what gets typed, so shift and symbol relabelling
                // decide the output; keys whose Content is not a string are ignored.
                string content = btn.Content as string;
                if (content != null)
                {
                    InsertText(content);
                    // 输入后取消 Shift 状态
                    if (_isShifted)
                    {
                        _isShifted = false;
                        UpdateShiftState();
                    }
                }
            }
        }

        private void ShiftBtn_Click(object sender, RoutedEventArgs e)
        {
            _isShifted = !_isShifted;
            UpdateShiftState();
        }

        private void SymbolBtn_Click(object sender, RoutedEventArgs e)
        {
            _isSymbolMode = !_isSymbolMode;
            UpdateSymbolState();
        }

        private void SpaceBtn_Click(object sender, RoutedEventArgs e)
        {
            InsertText(" ");
        }

        private void BackspaceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (TargetPasswordBox != null)
            {
                // The password box exposes no caret position here, so the last character is always
                // the one removed, matching the append-only insertion.
                string text = TargetPasswordBox.Password;
                if (text.Length > 0)
                    TargetPasswordBox.Password = text.Substring(0, text.Length - 1);
            }
            else if (TargetTextBox != null)
            {
                var tb = TargetTextBox;
                int pos = tb.CaretIndex;
                // With the caret at 0 there is nothing before it to delete. For text "abc" with
                // the caret at 2, Remove(1,1) gives "ac" and the caret is put back at 1, because
                // assigning Text moves the caret.
                if (pos > 0)
                {
                    tb.Text = tb.Text.Remove(pos - 1, 1);
                    tb.CaretIndex = pos - 1;
                }
            }
        }

        private void EnterBtn_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(EnterPressedEvent));
        }

        private void InsertText(string text)
        {
            if (TargetPasswordBox != null)
            {
                TargetPasswordBox.Password += text;
            }
            else if (TargetTextBox != null)
            {
                var tb = TargetTextBox;
                // For text "ab" with the caret at 1, inserting "x" gives "axb" and the caret is
                // set to 2, just past the new text.
                int pos = tb.CaretIndex;
                tb.Text = tb.Text.Insert(pos, text);
                tb.CaretIndex = pos + text.Length;
            }
        }

        private void UpdateShiftState()
        {
            // Bold weight on the shift key is the only visible sign that shift is active.
            ShiftButton.FontWeight = _isShifted ? FontWeights.ExtraBold : FontWeights.Normal;
            // 更新字母大小写
            var buttons = FindVisualChildren<Button>(QwertyPanel);
            foreach (var btn in buttons)
            {
                string content = btn.Content as string;
                // Only single-letter labels change case, so multi-character labels such as mode
                // keys are left alone.
                if (content != null && content.Length == 1 && char.IsLetter(content[0]))
                {
                    btn.Content = _isShifted ? content.ToUpper() : content.ToLower();
                }
            }
        }

        private void UpdateSymbolState()
        {
            // 符号模式：将数字键显示为符号
            SymbolButton.FontWeight = _isSymbolMode ? FontWeights.ExtraBold : FontWeights.Normal;
            // The walk covers every Button under QwertyPanel, so only labels that are a single
            // digit, or a symbol that stands for one, are rewritten; keys such as "123" never match.
            var buttons = FindVisualChildren<Button>(QwertyPanel);
            // Counts matched keys in visual-tree order. The first digit key shown becomes "!" and
            // the tenth becomes "0"; any match past the tenth keeps its digit.
            int digitIndex = 0;
            foreach (var btn in buttons)
            {
                string content = btn.Content as string;
                // A key already relabelled to a symbol still matches because its Tag holds the
                // digit. Any other single-character key with a string Tag matches too and is
                // counted.
                if (content != null && content.Length == 1 && (char.IsDigit(content[0]) || btn.Tag is string))
                {
                    // Symbol mode maps the nth digit key, counted in visual-tree order, to
                    // SymbolKeys[n] and keeps the digit in Tag; leaving it puts that digit back.
                    if (_isSymbolMode && digitIndex < SymbolKeys.Length)
                    {
                        // The ?? keeps the first stored digit, so toggling symbol mode several
                        // times never stores a symbol as the original.
                        btn.Tag = btn.Tag ?? content;
                        btn.Content = SymbolKeys[digitIndex];
                    }
                    else
                    {
                        // Tag is not cleared, so later toggles keep restoring from the same stored
                        // digit.
                        btn.Content = btn.Tag as string ?? content;
                    }
                    digitIndex++;
                }
            }
        }

        /// <summary>
        /// Indexed by the position of a digit key in the traversal, not by the digit's value.
        /// </summary>
        private static readonly string[] SymbolKeys = { "!", "@", "#", "$", "%", "&", "*", "(", ")", "0" };

        /// <summary>
        /// A lazy, depth-first, pre-order walk: each child is yielded before its own descendants,
        /// and a null parent yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
            where T : DependencyObject
        {
            if (parent == null) yield break;

            // Recursion nests one iterator per tree level, so the cost grows with the depth of the
            // panel's visual tree.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    yield return t;

                foreach (var grandchild in FindVisualChildren<T>(child))
                    yield return grandchild;
            }
        }
    }
}
