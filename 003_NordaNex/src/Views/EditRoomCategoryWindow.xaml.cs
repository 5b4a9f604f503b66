/*
 * Collects a room category's name, code and sort order in a modal form; the caller reads them
 * through the properties after a true dialog result. The three-argument constructor chains to the
 * parameterless one and prefills the fields, showing a null code as an empty box. OK requires a
 * non-blank name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NordaNex.Views
{
    public partial class EditRoomCategoryWindow : Window
    {
        public string CategoryName => TxtName.Text.Trim();
        public string Code => TxtCode.Text.Trim();
        /// <summary>
        /// Text that is not an integer, such as "" or "x", gives a sort order of 0.
        /// </summary>
        public int SortOrder => int.TryParse(TxtSortOrder.Text, out int so) ? so : 0;

        public EditRoomCategoryWindow()
        {
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            TxtName.Focus();
        }

        public EditRoomCategoryWindow(string name, string code, int sortOrder) : this()
        {
            TxtName.Text = name;
            // A null code becomes an empty box, so Code then returns "".
            TxtCode.Text = code ?? "";
            TxtSortOrder.Text = sortOrder.ToString();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageDialog.ShowWarning("请输入类别名称！", "提示");
                return;
            }
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
