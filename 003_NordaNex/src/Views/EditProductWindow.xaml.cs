/*
 * Collects a product's fields in a modal form for adding or editing, and exposes the parsed values
 * as properties that the caller reads after a true dialog result. The category-list constructor
 * sets up add mode, selects the first category and hooks name edits so that each change
 * regenerates the short code through ProductService. The product constructor chains to it,
 * switches to edit mode and prefills the fields. Because the handler is already attached, setting
 * the name regenerates the short code, and the stored short code written next then replaces it. In
 * edit mode the stock box stays locked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class EditProductWindow : Window
    {
        // 编辑模式下是否禁止改库存
        private bool _isEditMode;

        public string ProductName => TxtName.Text.Trim();
        public string ShortCode => TxtShortCode.Text.Trim();
        public string Barcode => TxtBarcode.Text.Trim();
        /// <summary>
        /// The cast unboxes SelectedValue, so the combo's selected value must be an int; no
        /// selection gives 0, which OK rejects.
        /// </summary>
        public int CategoryId => CmbCategory.SelectedValue != null ? (int)CmbCategory.SelectedValue : 0;
        /// <summary>
        /// Unparsable price text becomes 0 and is rejected by the Price &lt;= 0 check, while
        /// unparsable cost silently becomes 0.
        /// </summary>
        public decimal Price => decimal.TryParse(TxtPrice.Text, out var p) ? p : 0;
        public decimal Cost => decimal.TryParse(TxtCost.Text, out var c) ? c : 0;
        public bool ManageStock => ChkManageStock.IsChecked ?? false;
        public int Stock => int.TryParse(TxtStock.Text, out var st) ? st : 0;
        public bool AllowGift => ChkAllowGift.IsChecked ?? false;
        /// <summary>
        /// Index 0 maps to status 0, and any other index, including -1 for no selection, maps to 1.
        /// </summary>
        public int Status => CmbStatus.SelectedIndex == 0 ? 0 : 1;

        private ProductService _productService;

        public EditProductWindow(List<ProductCategory> categories)
        {
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            _isEditMode = false;
            _productService = App.ProductService;

            CmbCategory.ItemsSource = categories;
            if (categories.Count > 0)
                CmbCategory.SelectedIndex = 0;

            TxtName.Focus();

            // 商品名称输入时自动生成简码
            TxtName.TextChanged += TxtName_TextChanged;
        }

        public EditProductWindow(List<ProductCategory> categories, Product product) : this(categories)
        {
            _isEditMode = true;

            TxtName.Text = product.Name;
            TxtShortCode.Text = product.ShortCode ?? "";
            TxtBarcode.Text = product.Barcode ?? "";
            CmbCategory.SelectedValue = product.CategoryId;
            // "F2" always shows two decimals, so 12.5 appears as "12.50".
            TxtPrice.Text = product.Price.ToString("F2");
            TxtCost.Text = product.Cost.ToString("F2");
            ChkManageStock.IsChecked = product.ManageStock;
            TxtStock.Text = product.Stock.ToString();
            // 编辑模式禁止修改库存
            TxtStock.IsEnabled = false;
            TxtStock.IsReadOnly = true;
            ChkAllowGift.IsChecked = product.AllowGift;
            CmbStatus.SelectedIndex = product.Status == 0 ? 0 : 1;
        }

        /// <summary>
        /// 商品名称变化时自动生成简码
        /// </summary>
        private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            AutoGenerateShortCode();
        }

        private void AutoGenerateShortCode()
        {
            var name = TxtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            // Runs on every name change, so typing in the name replaces any short code entered by
            // hand.
            var code = _productService.GenerateShortCode(name);
            TxtShortCode.Text = code;
        }

        /// <summary>
        /// 管理库存 CheckBox 变化时控制库存输入状态
        /// </summary>
        private void ChkManageStock_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against the handler running before TxtStock has been assigned.
            if (TxtStock == null) return;

            if (_isEditMode)
            {
                // 编辑模式永远禁止改库存
                TxtStock.IsEnabled = false;
                TxtStock.IsReadOnly = true;
            }
            else
            {
                // 新增模式：不管理时禁止输入
                TxtStock.IsEnabled = ChkManageStock.IsChecked ?? false;
                if (!TxtStock.IsEnabled)
                    TxtStock.Text = "0";
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageDialog.ShowWarning("请输入商品名称！", "提示");
                TxtName.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(TxtBarcode.Text))
            {
                MessageDialog.ShowWarning("请输入条码！", "提示");
                TxtBarcode.Focus();
                return;
            }
            if (CategoryId <= 0)
            {
                MessageDialog.ShowWarning("请选择商品类别！", "提示");
                CmbCategory.Focus();
                return;
            }
            if (Price <= 0)
            {
                MessageDialog.ShowWarning("请输入有效的售价（大于0）！", "提示");
                TxtPrice.Focus();
                return;
            }

            // 如果简码为空，再自动生成一次
            if (string.IsNullOrWhiteSpace(TxtShortCode.Text))
            {
                AutoGenerateShortCode();
            }

            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
