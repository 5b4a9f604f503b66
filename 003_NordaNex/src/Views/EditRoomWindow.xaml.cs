/*
 * Modal dialog for adding or editing a room. The first constructor binds the category list and
 * preselects its first entry. The second constructor runs the first, then fills the fields from an
 * existing room. The OK handler checks name, number and category before closing with DialogResult
 * true. Afterwards the caller reads the trimmed text and the parsed values from the public
 * properties.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Lornetia.Shared.Models;
using NordaNex.Helpers;
using NordaNex;

namespace NordaNex.Views
{
    public partial class EditRoomWindow : Window
    {
        public string RoomName => TxtName.Text.Trim();
        public string RoomNumber => TxtRoomNumber.Text.Trim();
        /// <summary>
        /// A missing selection becomes 0, which the OK check rejects as no category chosen.
        /// </summary>
        public int CategoryId => (int)(CmbCategory.SelectedValue ?? 0);
        /// <summary>
        /// Empty or unparseable text gives 0 instead of an error, so "abc" is read as 0.00.
        /// </summary>
        public decimal PricePerHalfHour => decimal.TryParse(TxtPricePerHalfHour.Text, out var v) ? v : 0;
        public decimal Deposit => decimal.TryParse(TxtDeposit.Text, out var v) ? v : 0;

        public EditRoomWindow(List<RoomCategory> categories)
        {
            InitializeComponent();
            ThemeHelper.ApplyWindowTheme(this);
            CmbCategory.ItemsSource = categories;
            // With an empty list nothing is selected, so CategoryId stays 0 and OK is refused.
            if (categories.Count > 0) CmbCategory.SelectedIndex = 0;
            TxtName.Focus();
        }

        /// <summary>
        /// Chains to the first constructor so the categories are bound before a SelectedValue is
        /// set to match one of them.
        /// </summary>
        public EditRoomWindow(List<RoomCategory> categories, Room room) : this(categories)
        {
            TxtName.Text = room.Name;
            TxtRoomNumber.Text = room.RoomNumber;
            CmbCategory.SelectedValue = room.CategoryId;
            // "F2" shows two decimals, so 12.5 appears as 12.50.
            TxtPricePerHalfHour.Text = room.PricePerHalfHour.ToString("F2");
            TxtDeposit.Text = room.Deposit.ToString("F2");
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageDialog.ShowWarning("请输入包间名称！", "提示");
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtRoomNumber.Text))
            {
                MessageDialog.ShowWarning("请输入包间编号！", "提示");
                return;
            }

            if (CategoryId <= 0)
            {
                MessageDialog.ShowWarning("请选择包间类别！", "提示");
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
