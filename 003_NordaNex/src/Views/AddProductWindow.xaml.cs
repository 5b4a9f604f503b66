/*
 * Picks a product for an order and either adds it as a new line or, when built with an existing
 * OrderItem, swaps that line for the chosen product. Available products load once into
 * _allProducts, and search results from ProductService temporarily replace the grid source. A row
 * click or Enter opens StockQuantityDialog to ask for quantity and gift status. The window sets
 * DialogResult true and closes only after OrderService accepts the change; on a failure it shows
 * an error and stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lornetia.Shared.Models;
using NordaNex.Helpers;
using NordaNex.Services;
namespace NordaNex.Views
{
    public partial class AddProductWindow:Window
    {
        private int _orderId;
        private OrderItem?_exchangeItem;
        /// <summary>
        /// True exactly when _exchangeItem is non-null; in exchange mode _orderId is never passed
        /// to the service.
        /// </summary>
        private bool _isExchangeMode;
        private ProductService?_productService;
        private OrderService?_orderService;
        /// <summary>
        /// The unfiltered list, used to restore the grid whenever the search is cleared or fails.
        /// </summary>
        private List<Product>?_allProducts;

        public AddProductWindow(int orderId):this(orderId,null){}

        public AddProductWindow(int orderId,OrderItem? exchangeItem)
        {
            InitializeComponent();
            ThemeHelper.ApplyWindowTheme(this);
            _orderId=orderId;
            _exchangeItem=exchangeItem;
            _isExchangeMode=exchangeItem!=null;
            _productService=App.ProductService;
            _orderService=App.OrderService;

            if(_isExchangeMode)
            {
                WindowTitle.Text="换货 - 原商品: "+exchangeItem!.ProductName+"（点击选择新商品）";
                this.Title="换货";
            }

            LoadProducts();

            SearchTextBox.TextChanged+=(s,e)=>
            {
                // The hint shows only while the box is empty; it is set visible below because the
                // box starts empty.
                SearchHint.Visibility=string.IsNullOrEmpty(SearchTextBox.Text)?Visibility.Visible:Visibility.Collapsed;
            };
            SearchHint.Visibility=Visibility.Visible;
        }

        private void LoadProducts()
        {
            try
            {
                // A null result becomes an empty list, so later restores never bind null.
                _allProducts=_productService!.GetAvailableProducts()??new List<Product>();
                ProductDataGrid.ItemsSource=_allProducts;
            }
            catch(Exception ex){MessageDialog.ShowError("加载商品失败: "+ex.Message,"错误");}
        }

        private void SearchTextBox_TextChanged(object sender,TextChangedEventArgs e)
        {
            var keyword=SearchTextBox.Text.Trim();
            // Blank or whitespace-only text restores the cached list without querying.
            if(string.IsNullOrWhiteSpace(keyword))
            {
                ProductDataGrid.ItemsSource=_allProducts;
                return;
            }
            try
            {
                // Any search exception silently falls back to the full list.
                var results=_productService!.SearchByCodeOrName(keyword);
                ProductDataGrid.ItemsSource=results;
            }
            catch{ProductDataGrid.ItemsSource=_allProducts;}
        }

        private void SearchTextBox_KeyDown(object sender,KeyEventArgs e)
        {
            if(e.Key!=Key.Return)return;
            var keyword=SearchTextBox.Text.Trim();
            if(string.IsNullOrWhiteSpace(keyword))return;

            try
            {
                var results=_productService!.SearchByCodeOrName(keyword);
                if(results==null||results.Count==0)
                {
                    MessageDialog.ShowInfo("未找到匹配的商品","提示");
                    return;
                }
                // An exact barcode or short-code match wins; typing 1001 picks the product whose
                // Barcode is 1001 even if it is not listed first, and without such a match the
                // first result is used.
                var matched=results.FirstOrDefault(p=>p.Barcode==keyword||p.ShortCode==keyword)??results[0];
                ProductDataGrid.SelectedItem=matched;
                ShowQuantityPopup(matched);
            }
            catch(Exception ex){MessageDialog.ShowError("搜索失败: "+ex.Message,"错误");}
        }

        private void ClearSearch_Click(object sender,RoutedEventArgs e)
        {
            SearchTextBox.Text="";
            ProductDataGrid.ItemsSource=_allProducts;
        }

        private void ProductDataGrid_Click(object sender,MouseButtonEventArgs e)
        {
            var row=GetDataGridRow(e);
            if(row==null)return;
            var product=row.Item as Product;
            if(product==null)return;
            ShowQuantityPopup(product);
        }

        private DataGridRow? GetDataGridRow(MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element; a click on a header or blank area
            // finds no row and returns null.
            var dep=e.OriginalSource as System.Windows.DependencyObject;
            while(dep!=null)
            {
                if(dep is DataGridRow row)return row;
                dep=System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }
            return null;
        }

        private void ShowQuantityPopup(Product product)
        {
            // The gift option appears only when the product allows gifts and a logged-in user has
            // CanGift; with no user it stays hidden.
            bool showGift=product.AllowGift&&App.CurrentUser!=null&&App.CurrentUser.CanGift;
            var dialog=new StockQuantityDialog(product.Name,(double)product.Price,"售价",showGift,true,true,false)
            {
                Owner=this
            };
            // ★ 换货模式：如果原商品是赠送，自动勾选赠送
            if(_isExchangeMode&&_exchangeItem!=null&&dialog.ChkGift.Visibility==Visibility.Visible)
            {
                // Carries the original line's gift flag, stored as 1 or 0, over to the replacement
                // when the checkbox is shown.
                dialog.ChkGift.IsChecked=_exchangeItem.IsGift==1;
            }
            dialog.ShowDialog();

            if(!dialog.Confirmed)return;

            // The cast truncates the dialog's quantity toward zero, so 2.7 becomes 2.
            int qty=(int)dialog.Quantity;
            int isGift=dialog.IsGift?1:0;

            try
            {
                if(_isExchangeMode&&_exchangeItem!=null)
                {
                    _orderService!.ExchangeOrderItem(_exchangeItem.Id,product.Id,product.Name,product.Price,qty,isGift);
                }
                else
                {
                    _orderService!.AddOrderItem(_orderId,product.Id,product.Name,product.Price,qty,isGift);
                }
                // Reached only when the service call returned without throwing.
                DialogResult=true;
                Close();
            }
            catch(Exception ex){MessageDialog.ShowError("操作失败: "+ex.Message,"错误");}
        }
    }
}
