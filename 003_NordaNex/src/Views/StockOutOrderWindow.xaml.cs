/*
 * Edits a stock-out order: a new one when no order is passed, otherwise the given order with its
 * line items loaded from the database. Products are searched and added through
 * StockQuantityDialog, and totals are recomputed whenever the detail list changes. Saving writes
 * status 0 (draft), and auditing writes status 1, after which the view is read-only and the window
 * closes. _order stays null until the first successful save, and auditing is refused until then.
 * OrderSaved is raised after each successful save.
 */
using System;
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
    /// <summary>
    /// 出库单详情窗口（新增/编辑/查看）
    /// </summary>
    public partial class StockOutOrderWindow : UserControl
    {
        /// <summary>
        /// Database facade; its StockService handles orders and its ProductService handles product
        /// search.
        /// </summary>
        private readonly DatabaseService _db;
        /// <summary>
        /// Null means the order has not been saved yet; SaveOrder uses this to choose between
        /// create and update.
        /// </summary>
        private StockOutOrder? _order;
        /// <summary>
        /// Bound to DetailGrid in the constructor, so adding or removing items here updates the
        /// grid directly.
        /// </summary>
        private ObservableCollection<StockOutOrderItem>? _details;
        private bool _isEdit = false;
        /// <summary>
        /// Every editing handler checks this flag first, so an audited order cannot be changed even
        /// if a control were still enabled.
        /// </summary>
        private bool _isAudited = false;

        public event EventHandler? OrderSaved;

        public StockOutOrderWindow(DatabaseService db, StockOutOrder? order = null)
        {
            // The named controls only exist after InitializeComponent, so every control access
            // must come after it.
            InitializeComponent();
            _db = db;
            _isEdit = order != null;
            _order = order;
            _details = new ObservableCollection<StockOutOrderItem>();
            DetailGrid.ItemsSource = _details;

            // A new order shows the current time; LoadOrder replaces it with the stored creation
            // time.
            CreateTimeText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (_isEdit)
            {
                LoadOrder();
            }
            else
            {
                StatusBadgeText.Text = "草稿";
                StatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F39C12"));
            }

            // This is subscribed after LoadOrder, so LoadOrder refreshes the totals itself.
            _details.CollectionChanged += (s, e) => UpdateTotalQty();

            // 加载时显示所有商品
            DoSearch();
        }

        /// <summary>
        /// Requires _order to be non-null; only the constructor calls this, in edit mode.
        /// </summary>
        private void LoadOrder()
        {
            var items = _db.StockService.GetStockOutOrderItems(_order!.Id);
            _details!.Clear();
            foreach (var item in items)
                _details.Add(item);

            RemarkBox.Text = _order.Remark ?? "";
            CreateTimeText.Text = _order.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
            OrderNoText.Text = _order.OrderNo ?? "";

            // Only status 1 counts as audited; any other stored value is shown as a draft.
            _isAudited = _order.Status == 1;
            if (_isAudited)
            {
                SetAuditedState();
            }
            else
            {
                StatusBadgeText.Text = "草稿";
            }
            UpdateTotalQty();
        }

        /// <summary>
        /// Locks editing of the details, the search and the remark, while the Close button stays
        /// usable.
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
        /// The constructor calls this without autoSelect, so opening the window lists every product
        /// without adding any. An empty or whitespace keyword also lists all products.
        /// </summary>
        private void DoSearch(bool autoSelect = false)
        {
            if (_isAudited) return;
            var keyword = SearchBox.Text.Trim();
            var products = string.IsNullOrEmpty(keyword)
                ? _db.ProductService.GetAllProducts()
                : _db.ProductService.SearchByCodeOrName(keyword);
            SearchGrid.ItemsSource = products;

            // 搜索结果只有一个商品时自动加入明细
            if (autoSelect && products != null && products.Count == 1)
            {
                // Adding a single match on Enter or the search button lets one scan or code entry
                // add a product; clearing and refocusing the box readies it for the next one.
                AddProductToDetail(products[0]);
                SearchBox.Text = "";
                SearchBox.Focus();
            }
        }

        /// <summary>
        /// 单击搜索结果 → 直接加入明细
        /// </summary>
        private void SearchGrid_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isAudited) return;
            // A click lands on an inner visual such as a text block, so the code walks up the
            // parents to the enclosing row. Clicks outside any row reach the root and do nothing.
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null)
            {
                if (dep is DataGridRow row)
                {
                    if (row.Item is Product product)
                    {
                        AddProductToDetail(product);
                    }
                    // Stops at the first row found, even when its item is not a Product.
                    break;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
        }

        /// <summary>
        /// 添加商品到明细（弹窗输入数量，不允许重复添加）
        /// </summary>
        private void AddProductToDetail(Product product)
        {
            if (_isAudited) return;

            // 检查是否已存在
            if (_details!.Any(d => d.ProductId == product.Id))
            {
                MessageDialog.ShowInfo($"商品「{product.Name}」已在明细中", "提示");
                return;
            }

            var dialog = new StockQuantityDialog(
                productName: product.Name,
                defaultPrice: (double)product.Price,
                priceLabel: "售价",
                showGiftOption: false,
                integerOnly: true,
                allowEditPrice: true,
                hidePrice: false);
            // The item is added only when the dialog is confirmed; cancelling or closing it adds
            // nothing.
            if (dialog.ShowDialog() == true && dialog.Confirmed)
            {
                var item = new StockOutOrderItem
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
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (_isAudited) return;
            if (sender is Button btn && btn.DataContext is StockOutOrderItem item)
            {
                _details!.Remove(item);
                UpdateTotalQty();
            }
        }

        /// <summary>
        /// DataGrid单元格编辑完成时刷新合计金额
        /// </summary>
        private void DetailGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is committed to the item, so the totals
            // are recomputed later on the dispatcher, after the commit.
            Dispatcher.BeginInvoke(new Action(() => UpdateTotalQty()));
        }

        private void UpdateTotalQty()
        {
            TotalQtyText.Text = _details!.Sum(d => d.Quantity).ToString();
            // Amount is the sum of price times quantity, e.g. 3 × 2.50 plus 1 × 4 gives quantity 4
            // and amount 11.50.
            TotalAmountText.Text = _details.Sum(d => d.Price * d.Quantity).ToString("F2");
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_isAudited) return;
            if (_details!.Count == 0)
            {
                MessageDialog.ShowWarning("请添加至少一个商品", "提示");
                return;
            }

            // Both save paths require at least one detail line; the success message is shown only
            // if SaveOrder returns without throwing.
            SaveOrder(0); // 0=草稿
            MessageDialog.ShowInfo("保存成功", "提示");
        }

        private void BtnAudit_Click(object sender, RoutedEventArgs e)
        {
            if (_isAudited) return;
            if (_details!.Count == 0)
            {
                MessageDialog.ShowWarning("请添加至少一个商品", "提示");
                return;
            }

            // A new order has to be saved as a draft before it can be audited.
            if (_order == null)
            {
                MessageDialog.ShowWarning("请先保存单据后再审核", "提示");
                return;
            }

            if (!ConfirmDialog.Show("审核后将不可修改，确定审核吗？", "确认", "确认", "取消"))
                return;

            // The flag and read-only state are set only after the save returns, so a throwing save
            // leaves the order editable.
            SaveOrder(1); // 1=已审核
            _isAudited = true;
            SetAuditedState();
            MessageDialog.ShowInfo("审核成功", "提示");
            Window.GetWindow(this)?.Close();
        }

        private void SaveOrder(int status)
        {
            // In both branches the whole detail list is passed as a snapshot copy, not the live
            // collection.
            if (_order == null)
            {
                // 新增
                var order = new StockOutOrder
                {
                    OrderNo = "",
                    Status = status,
                    Remark = RemarkBox.Text.Trim(),
                    OperatorName = App.CurrentUserName
                };
                var items = _details!.ToList();
                _db.StockService.CreateStockOutOrder(order, items);
                // Kept only once it is created, so a failed first save stays a new order.
                _order = order;
                // Shows whatever OrderNo the order holds once CreateStockOutOrder returns.
                OrderNoText.Text = _order.OrderNo;
            }
            else
            {
                // 编辑
                _order.Status = status;
                _order.Remark = RemarkBox.Text.Trim();
                var items = _details!.ToList();
                _db.StockService.UpdateStockOutOrder(_order, items);
            }

            // Reached only when the create or update call did not throw, so listeners can refresh
            // their list.
            OrderSaved?.Invoke(this, EventArgs.Empty);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// 价格输入校验：允许数字和最多一个小数点
        /// </summary>
        private void PriceCell_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            // The new text is built by appending the input to the current text, e.g. "12." plus
            // "5" gives "12.5", which parses and is let through.
            var newText = (textBox?.Text ?? "") + e.Text;

            // 如果输入的是小数点
            if (e.Text == ".")
            {
                // 当前文本已包含小数点，则阻止
                if (textBox != null && !textBox.Text.Contains("."))
                {
                    // 允许输入，当前文本不包含小数点
                    e.Handled = false;
                }
                else
                {
                    // A second decimal point is blocked, e.g. typing "." into "1.5".
                    e.Handled = true; // 阻止多余的小数点
                }
                return;
            }

            // 其他字符：只允许数字（含中文等非法字符阻止）
            if (!double.TryParse(newText, out _))
            {
                // 特殊处理以小数点结尾的情况
                if (newText.EndsWith(".") && !newText.Substring(0, newText.Length - 1).Contains("."))
                {
                    e.Handled = false;
                    return;
                }
                e.Handled = true;
            }
        }
    }
}
