/*
 * Collects a product category's name, sort order and sale flag in a modal form; the caller reads
 * the values through the properties after the dialog returns true. The three-argument constructor
 * chains to the parameterless one and then prefills the fields for editing. OK closes the form
 * only when the name is not blank.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NordaNex.Views
{
    public partial class EditProductCategoryWindow : Window
    {
        public string CategoryName => TxtName.Text.Trim();
        /// <summary>
        /// Text that is not an integer, such as "" or "abc", gives a sort order of 0.
        /// </summary>
        public int SortOrder => int.TryParse(TxtSortOrder.Text, out int so) ? so : 0;
        public bool AllowSale => ChkAllowSale.IsChecked ?? false;

        public EditProductCategoryWindow()
        {
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            TxtName.Focus();
        }

        public EditProductCategoryWindow(string name, int sortOrder, bool allowSale) : this()
        {
            TxtName.Text = name;
            TxtSortOrder.Text = sortOrder.ToString();
            ChkAllowSale.IsChecked = allowSale;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // IsNullOrWhiteSpace treats whitespace-only input as blank, which matches the trimmed
            // CategoryName.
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
