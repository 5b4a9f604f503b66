/*
 * Shows every product loaded from the database in a grid, filters that in-memory list by keyword,
 * and returns the product the user picks. Search runs from the Enter key or the search button, and
 * both go through DoSearch. Pressing on a data row or clicking confirm both go through
 * ConfirmSelection, which sets SelectedProduct and then DialogResult to true so the caller can
 * read the choice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    /// <summary>商品选择对话框</summary>
    public partial class ProductSelectDialog : Window
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Loaded once in the constructor, so searches never query the database again.
        /// </summary>
        private List<Product> _allProducts;
        public Product SelectedProduct { get; private set; }

        public ProductSelectDialog(DatabaseService db)
        {
            InitializeComponent();
            _db = db;
            LoadAllProducts();
        }

        private void LoadAllProducts()
        {
            _allProducts = _db.ProductService.GetAllProducts();
            ProductGrid.ItemsSource = _allProducts;
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled keeps the Enter press from travelling further up the
                // event route.
                e.Handled = true;
                DoSearch();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            DoSearch();
        }

        private void DoSearch()
        {
            string keyword = SearchBox.Text.Trim();
            // A box holding only spaces trims to empty and restores the full list.
            if (string.IsNullOrEmpty(keyword))
            {
                ProductGrid.ItemsSource = _allProducts;
                return;
            }

            // string.Contains is ordinal and case-sensitive, so "ab" does not match "AB". Null
            // fields are skipped instead of throwing.
            var filtered = _allProducts.Where(p =>
                (p.Name != null && p.Name.Contains(keyword)) ||
                (p.ShortCode != null && p.ShortCode.Contains(keyword)) ||
                (p.Barcode != null && p.Barcode.Contains(keyword))
            ).ToList();
            ProductGrid.ItemsSource = filtered;
        }

        private void ProductGrid_Click(object sender, MouseButtonEventArgs e)
        {
            // 判断是否点击了数据行
            var dependencyObj = e.OriginalSource as System.Windows.DependencyObject;
            // Walks up the visual tree from the pressed element, so presses on a header or on
            // empty space reach null and do nothing.
            while (dependencyObj != null)
            {
                if (dependencyObj is DataGridRow row)
                {
                    // The grid has not moved its selection yet on the preview press, so the
                    // pressed row is selected here first.
                    ProductGrid.SelectedItem = row.Item;
                    ConfirmSelection();
                    break;
                }
                dependencyObj = System.Windows.Media.VisualTreeHelper.GetParent(dependencyObj);
            }
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void ConfirmSelection()
        {
            var product = ProductGrid.SelectedItem as Product;
            // SelectedItem is null when no row is selected, so the user gets a warning instead.
            if (product != null)
            {
                SelectedProduct = product;
                DialogResult = true;
            }
            else
            {
                MessageDialog.ShowWarning("请先选择一个商品", "提示");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedProduct is left unset, and the caller sees false.
            DialogResult = false;
        }
    }
}
