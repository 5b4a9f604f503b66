/*
 * Implements a WPF editor for one stock-in order. The user finds products in a search grid, gives
 * each a price and quantity in a dialog, and adds it to a detail grid, and the order is then saved
 * or audited through DatabaseService. Passing an existing order loads its items and status.
 * Passing none starts a draft that is created on its first save and updated on later saves. The
 * _isAudited flag makes every editing handler return early, and SetAuditedState disables the
 * controls once the order is audited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class StockInOrderWindow : UserControl
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Stays null for a new order until its first successful save. SaveOrder uses null to
        /// choose between create and update, and auditing refuses while it is null.
        /// </summary>
        private StockInOrder _order;
        private ObservableCollection<StockInOrderItem> _details;
        private bool _isEdit;
        /// <summary>
        /// True when a loaded order has Status 1 or after a successful audit. Editing handlers
        /// check it first so a read-only order cannot change.
        /// </summary>
        private bool _isAudited;

        /// <summary>
        /// 保存成功事件，通知调用方刷新
        /// </summary>
        public event EventHandler OrderSaved;

        public StockInOrderWindow(DatabaseService db, StockInOrder order = null)
        {
            InitializeComponent();
            _db = db;
            _isEdit = order != null;
            _order = order;
            _details = new ObservableCollection<StockInOrderItem>();
            // The grid is bound to the same collection that LoadOrder and AddProductToDetail fill,
            // so every add or remove shows up without rebinding.
            DetailGrid.ItemsSource = _details;

            // 初始化日期
            CreateTimeText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (_isEdit)
            {
                LoadOrder();
            }
            else
            {
                // 新建时显示草稿状态
                StatusBadgeText.Text = "草稿";
                StatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F39C12"));
            }

            // This fires on add and remove only, not when a cell value changes, so edits refresh
            // the totals through DetailGrid_CellEditEnding instead. It is attached after
            // LoadOrder, which computes the totals itself.
            _details.CollectionChanged += (s, e) => UpdateTotalQty();

            // 立即加载全量商品列表
            DoSearch(false);
        }

        private void LoadOrder()
        {
            var items = _db.StockService.GetStockInOrderItems(_order.Id);
            _details.Clear();
            foreach (var item in items)
                _details.Add(item);

            RemarkBox.Text = _order.Remark ?? "";
            CreateTimeText.Text = _order.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
            OrderNoText.Text = _order.OrderNo ?? "";
            // Only Status 1 counts as audited; any other value loads as an editable draft.
            _isAudited = _order.Status == 1;

            if (_isAudited)
            {
                SetAuditedState();
            }
            else
            {
                // 草稿状态显示"草稿"
                StatusBadgeText.Text = "草稿";
            }

            UpdateTotalQty();
        }

        /// <summary>
        /// 审核通过后，将界面设为只读
        /// </summary>
        private void SetAuditedState()
        {
            StatusBadgeText.Text = "已审核";
            StatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#27AE60"));

            BtnSave.IsEnabled = false;
            BtnAudit.IsEnabled = false;

            DetailGrid.IsReadOnly = true;
            SearchBox.IsEnabled = false;
            BtnSearch.IsEnabled = false;
            SearchGrid.IsEnabled = false;

            RemarkBox.IsReadOnly = true;
        }

        // ==================== 商品搜索 ====================

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                DoSearch(true);
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            DoSearch(true);
        }

        /// <summary>
        /// A blank or whitespace keyword lists all products. Only the Enter key and the search
        /// button pass autoSelect, so the initial load never adds a product by itself. When a
        /// search returns exactly one product, it goes straight to the quantity dialog and the box
        /// is cleared for the next scan.
        /// </summary>
        private void DoSearch(bool autoSelect = false)
        {
            if (_isAudited) return;
            string keyword = SearchBox.Text.Trim();
            List<Product> list;
            if (string.IsNullOrEmpty(keyword))
            {
                list = _db.ProductService.GetAllProducts();
            }
            else
            {
                list = _db.ProductService.SearchByCodeOrName(keyword);
            }
            SearchGrid.ItemsSource = list;

            // 搜索场景：如果搜索结果只有1条，自动添加到明细，焦点回到搜索框
            if (autoSelect && list != null && list.Count == 1)
            {
                AddProductToDetail(list[0]);
                SearchBox.Text = "";
                SearchBox.Focus();
            }
        }

        private void SearchGrid_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isAudited) return;
            // The click can land on a cell's inner text or border, so FindParentRow climbs the
            // visual tree to the row. Clicks outside any row give null and are ignored.
            var row = FindParentRow(e.OriginalSource as DependencyObject);
            if (row != null)
            {
                var product = row.Item as Product;
                if (product != null)
                {
                    AddProductToDetail(product);
                }
                return;
            }
        }

        private DataGridRow FindParentRow(DependencyObject child)
        {
            while (child != null)
            {
                if (child is DataGridRow row) return row;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// A product can appear only once per order, matched on ProductId. The dialog starts with
        /// the product's cost as the purchase price, and cancelling or closing it adds nothing. The
        /// dialog's quantity is stored as an int.
        /// </summary>
        private void AddProductToDetail(Product product)
        {
            if (_isAudited) return;

            // 检查是否已在明细中
            if (_details.Any(d => d.ProductId == product.Id))
            {
                MessageDialog.ShowInfo($"商品「{product.Name}」已在明细中", "提示");
                return;
            }

            // 弹出数量输入对话框
            var dialog = new StockQuantityDialog(product.Name, (double)product.Cost, "进价", false, true, true, false);
            if (dialog.ShowDialog() != true || !dialog.Confirmed)
                return;  // 用户点击取消（X或取消按钮）

            // 添加到明细
            var item = new StockInOrderItem
            {
                ProductId = product.Id,
                ProductName = product.Name,
                ShortCode = product.ShortCode ?? "",
                Barcode = product.Barcode ?? "",
                Price = dialog.Price,
                Quantity = (int)dialog.Quantity
            };
            _details.Add(item);
            UpdateTotalQty();
        }

        // ==================== 表格计算 ====================

        private void DetailGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // At CellEditEnding the new value has not yet reached the bound item, so summing now
            // would use the old numbers. Queuing the call lets the commit finish first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateTotalQty();
            }));
        }

        private void UpdateTotalQty()
        {
            // For example, items (price 2.5, qty 4) and (10, 1) give a quantity of 5 and an amount
            // of 2.5×4 + 10×1 = 20.00, always shown with two decimals.
            TotalQtyText.Text = _details.Sum(d => d.Quantity).ToString();
            TotalAmountText.Text = _details.Sum(d => d.Price * d.Quantity).ToString("F2");
        }

        // ==================== 操作 ====================

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_isAudited) return;
            if (_details.Count == 0)
            {
                MessageDialog.ShowWarning("请添加至少一个商品", "提示");
                return;
            }
            // Status 0 keeps the order a draft; saving again updates the same order instead of
            // creating another.
            SaveOrder(0);
            MessageDialog.ShowInfo("保存成功", "提示");
        }

        private void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (_isAudited) return;
            if (_details.Count == 0)
            {
                MessageDialog.ShowWarning("请添加至少一个商品", "提示");
                return;
            }

            // 审核前必须先保存单据
            if (_order == null)
            {
                MessageDialog.ShowWarning("请先保存单据后再审核", "提示");
                return;
            }

            if (!ConfirmDialog.Show("审核后将不可修改，确定审核吗？", "确认", "确认", "取消"))
                return;

            // The save runs before _isAudited is set. If SaveOrder throws, the window stays
            // editable and no success message appears.
            SaveOrder(1);
            _isAudited = true;
            SetAuditedState();
            MessageDialog.ShowInfo("审核成功", "提示");
            // 关闭窗口
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null) parentWindow.Close();
        }

        private void SaveOrder(int status)
        {
            if (_order == null)
            {
                // 新建
                var order = new StockInOrder
                {
                    OrderNo = "",
                    Status = status,
                    Remark = RemarkBox.Text.Trim(),
                    OperatorName = App.CurrentUserName
                };
                _db.StockService.CreateStockInOrder(order, _details.ToList());
                // Kept only once it is created, so a failed first save stays a new order.
                _order = order;
                OrderNoText.Text = _order.OrderNo;
            }
            else
            {
                // 更新
                _order.Status = status;
                _order.Remark = RemarkBox.Text.Trim();
                _db.StockService.UpdateStockInOrder(_order, _details.ToList());
            }
            // Raised after both create and update, including the save done by an audit, so callers
            // can refresh their lists.
            OrderSaved?.Invoke(this, EventArgs.Empty);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
                parentWindow.Close();
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (_isAudited) return;
            // Each row's remove button inherits the row's item as its DataContext, which
            // identifies what to delete.
            if (sender is Button btn && btn.DataContext is StockInOrderItem item)
            {
                _details.Remove(item);
                UpdateTotalQty();
            }
        }

        /// <summary>
        /// Judges a keystroke by appending it to the current text and checking that the result
        /// still parses as a number. For example, "12" + "a" is blocked, while "12" + "5" is
        /// allowed.
        /// </summary>
        private void PriceCell_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var tb = sender as TextBox;
            var pendingText = tb?.Text + e.Text;

            // 允许输入小数点（但只允许出现一次）
            if (e.Text == ".")
            {
                // Allows a decimal point only when the box has none yet, so "3.5" can be typed but
                // "3.5." cannot.
                if (tb != null && !tb.Text.Contains("."))
                {
                    e.Handled = false; // 允许输入第一个小数点
                    return;
                }
                e.Handled = true; // 阻止输入第二个小数点
                return;
            }

            // 尝试解析为浮点数
            if (!double.TryParse(pendingText, out var value))
            {
                // "0." 应该允许
                if (pendingText.EndsWith(".") && !pendingText.Substring(0, pendingText.Length - 1).Contains("."))
                {
                    e.Handled = false;
                    return;
                }
                e.Handled = true;
            }
        }
    }
}
