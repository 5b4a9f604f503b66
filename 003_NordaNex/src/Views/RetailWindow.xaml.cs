/*
 * Runs a point-of-sale checkout. Active products are loaded once into _allProducts, filtered by
 * the search box, and picked with Enter or a row click; each pick asks for a quantity and is
 * merged into the in-memory cart. Cart lines can be removed or marked as gifts, and the total is
 * recomputed from CartItem.Subtotal after each change. Checkout charges scan payments through
 * PaymentRouter in a modal window built in code, saves the order header and its lines through
 * OrderService, prints a receipt when a printer is enabled, and closes with CheckoutSuccess set.
 * The _paid and _saved fields carry progress between checkout attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class RetailWindow : Window
    {
        private readonly ProductService _productService;
        private readonly OrderService _orderService;
        /// <summary>
        /// Cart lines in the order they were added. Checkout saves them in this order, and
        /// _savedItems counts how many lines from the front are already stored.
        /// </summary>
        private List<CartItem> _cart = new List<CartItem>();
        // A scan payment taken for this amount, and the order and lines saved for it, are kept
        // until the whole order is saved, so a retry after a save error neither charges again nor
        // saves the order twice.
        private string _paidOrderNo, _paidYpOrderNo;
        /// <summary>
        /// -1 means no payment or save has started yet, so the first cash checkout always takes the
        /// reset branch before saving.
        /// </summary>
        private decimal _savedAmount = -1;
        /// <summary>
        /// _savedOrderId is the id returned by CreateRetailOrder, and 0 means no header exists yet.
        /// _savedItems is the number of cart lines already stored under that id.
        /// </summary>
        private int _savedOrderId, _savedItems;
        /// <summary>
        /// Holds the products with Status 1, taken when the window opens. Search and the stock
        /// check read these loaded values and do not query the service again.
        /// </summary>
        private List<Product> _allProducts = new List<Product>();

        /// <summary>
        /// Set just before the window closes after a saved order, so the caller can tell a
        /// completed sale from a cancel.
        /// </summary>
        public bool CheckoutSuccess { get; private set; }

        public RetailWindow()
        {
            InitializeComponent();
            ApplyTheme(App.IsDarkTheme);
            _productService = App.ProductService;
            _orderService = App.OrderService;

            // Removing by index relies on the cash entry being the second item of
            // PaymentMethodCombo.
            if (!SystemSettingService.ShowCashOption())
            {
                PaymentMethodCombo.Items.RemoveAt(1); // 移除「现金」
            }

            LoadProducts();
        }

        private void LoadProducts()
        {
            try
            {
                // A null result is treated as an empty list. If the call throws, the error is
                // shown and _allProducts stays as it was, which is empty at startup.
                _allProducts = (_productService.GetAllProducts() ?? new List<Product>())
                    .Where(p => p.Status == 1).ToList();
                ProductDataGrid.ItemsSource = _allProducts;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载商品失败: " + ex.Message, "错误");
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var keyword = SearchTextBox.Text?.Trim() ?? "";
            // The placeholder shows only while the trimmed text is empty, so a box holding only
            // spaces also shows it and lists every product.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(keyword) ? Visibility.Visible : Visibility.Collapsed;
            if (string.IsNullOrEmpty(keyword))
            {
                ProductDataGrid.ItemsSource = _allProducts;
                return;
            }
            // 按短编号、条码、名称匹配（不区分大小写）
            var filtered = _allProducts.Where(p =>
                (p.ShortCode != null && p.ShortCode.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.Barcode != null && p.Barcode.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.Name != null && p.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();
            // The filtered list keeps _allProducts order, so its first row is the same product
            // that Enter would pick.
            ProductDataGrid.ItemsSource = filtered;
            // 唯一匹配时自动选中
            if (filtered.Count == 1) ProductDataGrid.SelectedItem = filtered[0];
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            var keyword = SearchTextBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(keyword)) return;

            // Enter uses the same matching rules as the live filter, so it needs no click.
            var matches = _allProducts.Where(p =>
                (p.ShortCode != null && p.ShortCode.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.Barcode != null && p.Barcode.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.Name != null && p.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();

            // With several matches, the first one in _allProducts order is added. For example, if
            // "ab" matches three products, the first of the three is added.
            if (matches.Count >= 1)
            {
                ProductDataGrid.SelectedItem = matches[0];
                PromptQuantityAndAdd(matches[0]);
            }
            else if (matches.Count == 0)
            {
                MessageDialog.ShowWarning("未找到匹配商品", "提示");
            }
        }

        private void SearchTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged, which restores the full product list and shows
            // the placeholder again.
            SearchTextBox.Text = "";
        }

        private void ProductDataGrid_Click(object sender, MouseButtonEventArgs e)
        {
            // A click can land on a cell, text or border inside a row, so the loop climbs the
            // visual tree to the enclosing DataGridRow. Clicks on headers or empty space find no
            // row and do nothing.
            for (var d = e.OriginalSource as DependencyObject; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
            {
                if (d is DataGridRow row)
                {
                    if (row.Item is Product p) PromptQuantityAndAdd(p);
                    break;
                }
            }
        }

        /// <summary>弹出数量输入框，确认后加入购物车</summary>
        private void PromptQuantityAndAdd(Product product)
        {
            if (product == null) return;
            // Only products that manage stock are blocked here, and only when the loaded stock is
            // zero or below.
            if (product.ManageStock && product.Stock <= 0)
            {
                MessageDialog.ShowWarning($"商品「{product.Name}」库存不足", "提示");
                return;
            }
            var dlg = new StockQuantityDialog(product.Name, (double)product.Price, "售价", false,
                true, true, true);
            dlg.Owner = this;
            dlg.ShowDialog();
            if (!dlg.Confirmed) return;
            // The cast drops any fraction the dialog returns, so 2.7 becomes 2.
            var qty = (int)dlg.Quantity;
            AddProductToCart(product, qty);
        }

        private void AddProductToCart(Product product, int quantity)
        {
            // A product already in the cart has its quantity increased instead of getting a second
            // line, so each ProductId appears at most once. A new line copies the name and price
            // from the loaded product.
            var existing = _cart.FirstOrDefault(c => c.ProductId == product.Id);
            if (existing != null) existing.Quantity += quantity;
            else _cart.Add(new CartItem { ProductId = product.Id, ProductName = product.Name, UnitPrice = product.Price, Quantity = quantity });
            // List<CartItem> raises no change notifications, so the grid is detached and
            // reattached to make it re-read the list and the computed properties of each item.
            CartDataGrid.ItemsSource = null; CartDataGrid.ItemsSource = _cart;
            UpdateTotal();
            // Clearing and refocusing the search box readies it for the next scan or keyword.
            SearchTextBox.Text = "";
            SearchTextBox.Focus();
        }

        private void RemoveFromCart_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's CartItem. That item is removed by reference,
            // then the grid and total are refreshed.
            if (sender is Button btn && btn.DataContext is CartItem item) { _cart.Remove(item); CartDataGrid.ItemsSource = null; CartDataGrid.ItemsSource = _cart; UpdateTotal(); }
        }

        /// <summary>赠送</summary>
        private void GiftCartItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is CartItem item)
            {
                // A line already marked as a gift is left as it is, without asking again.
                if (item.IsGift)
                    return;
                var msg = $"确定赠送「{item.ProductName}」？\n赠送后该商品金额为0";
                if (!ConfirmDialog.Show(msg, "赠送确认", "确认", "取消"))
                    return;

                // Marking a line as a gift makes its Subtotal 0 and hides its gift button through
                // CanGiftVisible once the grid rebinds.
                item.IsGift = true;
                CartDataGrid.ItemsSource = null; CartDataGrid.ItemsSource = _cart;
                UpdateTotal();
            }
        }

        private void UpdateTotal()
        {
            // Gift lines add nothing because their Subtotal is 0. For example, 2 × 12.50 plus one
            // gift line shows ¥25.00.
            var total = _cart.Sum(c => c.Subtotal);
            TotalText.Text = $"合计：¥{total:F2}";
        }

        private void Checkout_Click(object sender, RoutedEventArgs e)
        {
            if (_cart.Count == 0)
            {
                MessageDialog.ShowWarning("购物车为空", "提示");
                return;
            }

            // The text of the selected combo item decides the payment path. With no selection,
            // checkout falls back to cash.
            var payMethod = "现金";
            if (PaymentMethodCombo != null)
            {
                var sel = PaymentMethodCombo.SelectedItem as ComboBoxItem;
                payMethod = sel?.Content?.ToString() ?? "现金";
            }

            // Computed once and used for the charge, the retry check, the saved order and the
            // receipt.
            var totalAmount = _cart.Sum(c => c.Subtotal);
            var paymentOrderNo = "";
            var ypOrderNo = "";

            // 扫码支付流程
            if (payMethod == "扫码" && _paidOrderNo != null && _savedAmount == totalAmount)
            {
                // A scan payment already taken for this same total is reused, so nothing is
                // charged again. For example, if ¥58.00 is paid and the save fails, the next click
                // with ¥58.00 still in the cart goes straight to saving.
                paymentOrderNo = _paidOrderNo;
                ypOrderNo = _paidYpOrderNo;
            }
            else if (payMethod == "扫码")
            {
                // Without a configured payment route, nothing is charged and checkout stops here.
                if (!PaymentRouter.IsConfigured())
                {
                    MessageDialog.ShowWarning("支付未配置，请先到系统设置中填写商户号！", "提示");
                    return;
                }

                // 弹出扫码输入窗口
                var inputWin = new Window
                {
                    Title = "扫码收款",
                    Width = 480,
                    Height = 380,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize,
                    Background = System.Windows.Media.Brushes.White
                };

                // Holds the payment prompt, stacked from top to bottom: the amount, the
                // instruction text, the auth-code box and the pay button.
                var sp = new StackPanel { Margin = new Thickness(28) };

                sp.Children.Add(new TextBlock
                {
                    Text = $"收款金额：¥{totalAmount:F2}",
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E74C3C")),
                    Margin = new Thickness(0, 0, 0, 20),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                sp.Children.Add(new TextBlock
                {
                    Text = "请扫描客户付款码：",
                    FontSize = 15,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666")),
                    Margin = new Thickness(0, 0, 0, 8)
                });

                var authCodeBox = new TextBox
                {
                    FontSize = 18,
                    Padding = new Thickness(12, 10, 12, 10),
                    Height = 48,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                var btnPay = new Button
                {
                    Content = "确认收款",
                    Height = 52,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 20, 0, 0)
                };
                btnPay.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
                // The brand's primary color is applied as the background through a style. The
                // style's trigger lowers opacity to 0.9 while the pointer is over the button.
                var style = new Style(typeof(Button));
                style.Setters.Add(new Setter(BackgroundProperty, new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Lornetia.Shared.Services.BrandService.Config.PrimaryColor))));
                style.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
                style.Setters.Add(new Setter(FontSizeProperty, 16.0));
                style.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
                style.Setters.Add(new Setter(HeightProperty, 52.0));
                style.Setters.Add(new Setter(CursorProperty, System.Windows.Input.Cursors.Hand));
                var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
                trigger.Setters.Add(new Setter(OpacityProperty, 0.9));
                style.Triggers.Add(trigger);
                btnPay.Style = style;

                // 回车也触发支付
                authCodeBox.KeyDown += (s3, e3) =>
                {
                    // Enter in the code box raises the button's Click event, so a scanner that
                    // types the code followed by Enter pays without a click.
                    if (e3.Key == Key.Return)
                        btnPay.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                };

                sp.Children.Add(authCodeBox);
                sp.Children.Add(btnPay);

                // Set only when Micropay succeeds. The handlers below also write the captured
                // locals paymentOrderNo and ypOrderNo, which are read after the dialog closes.
                var paySuccess = false;

                btnPay.Click += (s2, e2) =>
                {
                    var authCode = authCodeBox.Text.Trim();
                    if (string.IsNullOrEmpty(authCode))
                    {
                        MessageDialog.ShowInfo("请输入付款码", "提示");
                        return;
                    }

                    // The button stays disabled while Micropay runs. It is re-enabled on a failure
                    // or an exception, so the cashier can try another code in the same dialog.
                    btnPay.IsEnabled = false;
                    btnPay.Content = "支付中...";

                    try
                    {
                        // Each attempt gets a new order number with the XS prefix, so a failed
                        // attempt's number is not sent again.
                        paymentOrderNo = PaymentRouter.GenerateOrderNo("XS");
                        // A single-line cart is described by its product name, otherwise by the
                        // line count, so three lines give 零售商品x3.
                        var productDesc = _cart.Count == 1 ? _cart[0].ProductName : $"零售商品x{_cart.Count}";
                        var result = PaymentRouter.Micropay(authCode, totalAmount, paymentOrderNo, productDesc);

                        if (result.Success)
                        {
                            ypOrderNo = result.YeepayOrderNo ?? "";
                            paySuccess = true;
                            // Closing the dialog returns control to the ShowDialog call below with
                            // paySuccess set to true.
                            inputWin.Close();
                        }
                        else
                        {
                            btnPay.IsEnabled = true;
                            btnPay.Content = "确认收款";
                            MessageDialog.ShowError("扫码支付失败：" + result.Message, "支付失败");
                        }
                    }
                    catch (Exception ex)
                    {
                        btnPay.IsEnabled = true;
                        btnPay.Content = "确认收款";
                        MessageDialog.ShowError("支付异常：" + ex.Message, "错误");
                    }
                };

                inputWin.Content = sp;
                inputWin.Loaded += (s4, e4) => { authCodeBox.Focus(); };
                inputWin.ShowDialog();

                // If the dialog was closed without a successful payment, checkout ends and nothing
                // is saved.
                if (!paySuccess)
                    return;
                // A new payment starts a new order. The saved id and line count are reset so the
                // save below creates a fresh header that carries these payment numbers.
                _paidOrderNo = paymentOrderNo;
                _paidYpOrderNo = ypOrderNo;
                _savedAmount = totalAmount;
                _savedOrderId = _savedItems = 0;
            }

            // 保存零售订单
            try
            {
                var opName = App.CurrentUserName;
                // The order is saved only after scan payment has succeeded, or straight away for
                // cash. If saving throws, the error is shown and the window stays open with the
                // cart unchanged; the next try for the same amount goes on where this one stopped.
                if (_savedAmount != totalAmount) { _paidOrderNo = null; _savedOrderId = _savedItems = 0; _savedAmount = totalAmount; }
                // When _savedOrderId is above 0, an earlier attempt already created the header, so
                // only the remaining lines are written under that id.
                var orderId = _savedOrderId > 0 ? _savedOrderId : _orderService.CreateRetailOrder(totalAmount, payMethod,
                    opName, paymentOrderNo, ypOrderNo);
                _savedOrderId = orderId;
                // _savedItems is raised after each stored line. If the third of four lines throws,
                // the count stays at 2, and the retry skips two lines and writes lines three and
                // four. Gift lines are stored at unit price 0.
                foreach (var item in _cart.Skip(_savedItems))
                {
                    _orderService.AddRetailOrderItem(orderId, item.ProductId, item.ProductName,
                        item.IsGift ? 0 : item.UnitPrice, item.Quantity, item.IsGift);
                    _savedItems++;
                }
                // Success is reported once every line is stored and before printing, so a print
                // problem cannot undo or repeat the sale.
                MessageDialog.ShowInfo("零售结账成功！", "成功");

                // 打印小票
                try
                {
                    if (NordaNex.Services.ReceiptPrinterService.IsPrinterEnabled())
                    {
                        var cfg = NordaNex.Services.ReceiptPrinterService.LoadConfig();
                        var printer = new NordaNex.Services.ReceiptPrinterService(cfg);
                        // Receipt lines copy the cart, and TotalPrice comes from Subtotal, so gift
                        // lines print as 0.
                        var receiptItems = _cart.Select(c => new NordaNex.Services.ReceiptItem
                        {
                            Name = c.ProductName ?? "",
                            Quantity = c.Quantity,
                            UnitPrice = c.UnitPrice,
                            TotalPrice = c.Subtotal,
                            IsGift = c.IsGift
                        }).ToList();
                        var receipt = printer.BuildRetailReceipt(
                            Lornetia.Shared.Services.BrandService.Config.BrandName,
                            receiptItems, totalAmount, totalAmount, payMethod, NordaNex.App.CurrentUserName);
                        printer.Print(receipt);
                    }
                }
                catch (Exception printEx)
                {
                    // A print error only raises a warning. The order is already saved and checkout
                    // still completes.
                    MessageDialog.ShowWarning("小票打印失败: " + printEx.Message, "提示");
                }

                // Closing here follows a fully saved order. The caller sees CheckoutSuccess as
                // true.
                CheckoutSuccess = true;
                Close();
            }
            catch (Exception ex)
            {
                // The window stays open with the cart unchanged, and _savedOrderId and _savedItems
                // keep whatever was stored before the error.
                MessageDialog.ShowError("结账失败: " + ex.Message, "错误");
            }
        }
        /// <summary>
        /// Only the window background follows the theme: dark gray in dark mode, white otherwise.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            this.Background = new System.Windows.Media.SolidColorBrush(
                isDark ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E1E1E") : System.Windows.Media.Colors.White);
        }

        /// <summary>
        /// Closing without checkout leaves CheckoutSuccess false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }
    }

    /// <summary>
    /// One cart line. Its computed properties are read by the cart grid and change on screen only
    /// when the grid rebinds, because the class raises no property-change notifications.
    /// </summary>
    public class CartItem
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal UnitPrice { get; set; }
        public int Quantity { get; set; }
        public bool IsGift { get; set; }
        /// <summary>
        /// A gift line contributes 0 whatever its price and quantity. For example, 3 × 4.00 gives
        /// 12.00, or 0 once marked as a gift.
        /// </summary>
        public decimal Subtotal => IsGift ? 0 : UnitPrice * Quantity;
        public string GiftDisplay => IsGift ? "（赠）" : "";
        /// <summary>
        /// Appends the gift marker to the name, so a gift line shows its name followed by （赠）.
        /// </summary>
        public string ProductDisplay => ProductName + GiftDisplay;
        /// <summary>
        /// The gift button shows only for a line that is not yet a gift, and only when no user is
        /// logged in or the current user has CanGift.
        /// </summary>
        public Visibility CanGiftVisible =>
            !IsGift && (App.CurrentUser == null || App.CurrentUser.CanGift)
                ? Visibility.Visible : Visibility.Collapsed;
    }
}
