/*
 * Code-behind for a two-group master-data screen (products and rooms). Each group has category and
 * item pages that list, add, edit and delete records through four services built on the shared
 * App.Database. Left-nav radio items show one page at a time and reload its grid from its service.
 * Every write is gated by CheckPerm and then followed by a full reload of the affected grid.
 * ApplyTheme restyles the navigation, pages and grids in code for dark or light mode and can be
 * called at any time after construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class ProductManagementControl : UserControl
    {
        /// <summary>
        /// Taken from App.Database and passed to all four services, so every page reads and writes
        /// through one shared database service.
        /// </summary>
        private readonly DatabaseService _db;
        private readonly ProductCategoryService _productCategoryService;
        private readonly ProductService _productService;
        private readonly RoomCategoryService _roomCategoryService;
        private readonly RoomService _roomService;
        /// <summary>
        /// Stays false if anything in the constructor throws. The four Checked handlers test it, so
        /// they do nothing while the services are missing. This also covers a Checked event raised
        /// by XAML during InitializeComponent, before the services are assigned.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Mirrors whether NavProductSubPanel is shown. It starts false, so the group begins
        /// collapsed and the first click expands it.
        /// </summary>
        private bool _productGroupExpanded = false;
        private bool _roomGroupExpanded = false;

        /// <summary>
        /// Loads the XAML first, then creates the services. If any step fails, the error and stack
        /// trace are shown in a dialog instead of being thrown, and the control is left
        /// uninitialized.
        /// </summary>
        public ProductManagementControl()
        {
            try
            {
                InitializeComponent();
                _db = App.Database;
                _productCategoryService = new ProductCategoryService(_db);
                _productService = new ProductService(_db);
                _roomCategoryService = new RoomCategoryService(_db);
                _roomService = new RoomService(_db);
                // Set only after every service exists, so the nav handlers never reach a null
                // service.
                _initialized = true;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("初始化基础档案页面失败：" + ex.Message + "\n\n" + ex.StackTrace, "错误");
            }
        }

        /// <summary>
        /// Toggles the product group open or closed. Collapsing only hides the sub-items; the page
        /// that is currently visible stays on screen.
        /// </summary>
        private void NavProductGroup_Click(object sender, MouseButtonEventArgs e)
        {
            _productGroupExpanded = !_productGroupExpanded;
            if (NavProductSubPanel != null)
                NavProductSubPanel.Visibility = _productGroupExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (NavProductGroupArrow != null)
                NavProductGroupArrow.Text = _productGroupExpanded ? "▼" : "▶";
            // Checking the first sub-item on expand raises NavProductCategory_Checked, which shows
            // and loads the category page. If it is already checked, WPF raises no new Checked
            // event, so the current page stays as it is.
            if (_productGroupExpanded && NavProductCategory != null)
                NavProductCategory.IsChecked = true;
        }

        /// <summary>
        /// Same toggle as the product group, applied to the room group's panel, arrow and first
        /// sub-item.
        /// </summary>
        private void NavRoomGroup_Click(object sender, MouseButtonEventArgs e)
        {
            _roomGroupExpanded = !_roomGroupExpanded;
            if (NavRoomSubPanel != null)
                NavRoomSubPanel.Visibility = _roomGroupExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (NavRoomGroupArrow != null)
                NavRoomGroupArrow.Text = _roomGroupExpanded ? "▼" : "▶";
            if (_roomGroupExpanded && NavRoomCategory != null)
                NavRoomCategory.IsChecked = true;
        }

        /// <summary>
        /// Forces the group open without toggling. A sub-item checked by other means then leaves
        /// the flag, panel and arrow consistent, so the next group click collapses the group
        /// instead of reopening it.
        /// </summary>
        private void ExpandProductGroup()
        {
            _productGroupExpanded = true;
            if (NavProductSubPanel != null)
                NavProductSubPanel.Visibility = Visibility.Visible;
            if (NavProductGroupArrow != null)
                NavProductGroupArrow.Text = "▼";
        }

        private void ExpandRoomGroup()
        {
            _roomGroupExpanded = true;
            if (NavRoomSubPanel != null)
                NavRoomSubPanel.Visibility = Visibility.Visible;
            if (NavRoomGroupArrow != null)
                NavRoomGroupArrow.Text = "▼";
        }

        /// <summary>
        /// Collapses all five content areas, including the placeholder, so the caller can make
        /// exactly one page visible.
        /// </summary>
        private void HideAllPages()
        {
            PagePlaceholder.Visibility = Visibility.Collapsed;
            PageProductCategory.Visibility = Visibility.Collapsed;
            PageProduct.Visibility = Visibility.Collapsed;
            PageRoomCategory.Visibility = Visibility.Collapsed;
            PageRoom.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs when this nav item becomes checked. The order is: make sure the parent group is
        /// open, hide every page, show this page, then fetch its data fresh from the service.
        /// </summary>
        private void NavProductCategory_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            ExpandProductGroup();
            HideAllPages();
            PageProductCategory.Visibility = Visibility.Visible;
            LoadProductCategories();
        }

        /// <summary>
        /// Same sequence as the category page, for the product list.
        /// </summary>
        private void NavProduct_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            ExpandProductGroup();
            HideAllPages();
            PageProduct.Visibility = Visibility.Visible;
            LoadProducts();
        }

        private void NavRoomCategory_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            ExpandRoomGroup();
            HideAllPages();
            PageRoomCategory.Visibility = Visibility.Visible;
            LoadRoomCategories();
        }

        private void NavRoom_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            ExpandRoomGroup();
            HideAllPages();
            PageRoom.Visibility = Visibility.Visible;
            LoadRooms();
        }

        /// <summary>
        /// Edits the selected category in place. The dialog is prefilled from the row object, and
        /// on OK the service updates by the row's Id and the grid is rebuilt. A double-click with
        /// no selection does nothing.
        /// </summary>
        private void ProductCategoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedCategory = ProductCategoryGrid.SelectedItem as ProductCategory;
            if (selectedCategory != null)
            {
                // The permission is checked only after a row is confirmed, so a double-click with
                // no selection shows no permission warning.
                if (!CheckPerm("product_edit")) return;

                var editWindow = new EditProductCategoryWindow(selectedCategory.Name, selectedCategory.SortOrder, selectedCategory.AllowSale);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _productCategoryService.Update(selectedCategory.Id, editWindow.CategoryName, editWindow.SortOrder, editWindow.AllowSale);
                    LoadProductCategories();
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element until it finds a DataGridRow. A
        /// double-click on a header, scrollbar or blank area reaches null and returns, so it never
        /// opens the editor for a row that merely stayed selected.
        /// </summary>
        private void ProductGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as System.Windows.DependencyObject;
            while (originalSource != null && !(originalSource is DataGridRow))
                originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
            if (originalSource == null) return;

            var selectedProduct = ProductGrid.SelectedItem as Product;
            if (selectedProduct != null)
            {
                if (!CheckPerm("product_edit")) return;

                // The category list is fetched fresh each time, so the editor offers categories
                // added since the grid was loaded.
                var categories = _productCategoryService.GetAll();
                var editWindow = new EditProductWindow(categories, selectedProduct);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _productService.Update(selectedProduct.Id, editWindow.ProductName, editWindow.Barcode,
                                         editWindow.ShortCode, editWindow.CategoryId, editWindow.Price, editWindow.Cost,
                                         editWindow.ManageStock, editWindow.Stock, editWindow.AllowGift, editWindow.Status);
                    LoadProducts();
                }
            }
        }

        /// <summary>
        /// Room category counterpart of the product category double-click. Only a single
        /// room_manage permission covers every room action.
        /// </summary>
        private void RoomCategoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedCategory = RoomCategoryGrid.SelectedItem as RoomCategory;
            if (selectedCategory != null)
            {
                if (!CheckPerm("room_manage")) return;

                var editWindow = new EditRoomCategoryWindow(selectedCategory.Name, selectedCategory.Code, selectedCategory.SortOrder);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _roomCategoryService.Update(selectedCategory.Id, editWindow.CategoryName, editWindow.Code, editWindow.SortOrder);
                    LoadRoomCategories();
                }
            }
        }

        /// <summary>
        /// Like the product double-click, this passes the full room object and a fresh category
        /// list to the editor. It has no walk up to a DataGridRow, so any double-click on the grid
        /// while a row is selected opens that row.
        /// </summary>
        private void RoomGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedRoom = RoomGrid.SelectedItem as Room;
            if (selectedRoom != null)
            {
                if (!CheckPerm("room_manage")) return;

                var roomCategories = _roomCategoryService.GetAll();
                var editWindow = new EditRoomWindow(roomCategories, selectedRoom);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _roomService.Update(selectedRoom.Id, editWindow.RoomName, editWindow.RoomNumber, 
                                       editWindow.CategoryId, editWindow.PricePerHalfHour, editWindow.Deposit);
                    LoadRooms();
                }
            }
        }

        /// <summary>
        /// Replaces the grid's ItemsSource with a new list on every call. On failure the error is
        /// shown and the previous rows stay visible.
        /// </summary>
        private void LoadProductCategories()
        {
            try
            {
                var categories = _productCategoryService.GetAll();
                ProductCategoryGrid.ItemsSource = categories;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载商品类别失败：" + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Opens an empty category editor. Nothing is written unless the dialog returns true.
        /// </summary>
        private void AddProductCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("product_add")) return;

            var editWindow = new EditProductCategoryWindow();
            editWindow.Owner = Window.GetWindow(this);
            if (editWindow.ShowDialog() == true)
            {
                _productCategoryService.Add(editWindow.CategoryName, editWindow.SortOrder, editWindow.AllowSale);
                LoadProductCategories();
            }
        }

        /// <summary>
        /// Row-button edit path. The button's Tag must hold a boxed int record id, or the cast
        /// throws. The record is re-read by id, and nothing happens if the service returns null,
        /// for example when the record no longer exists.
        /// </summary>
        private void EditProductCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("product_edit")) return;

            var button = sender as Button;
            var id = (int)button.Tag;
            var category = _productCategoryService.GetById(id);

            if (category != null)
            {
                var editWindow = new EditProductCategoryWindow(category.Name, category.SortOrder, category.AllowSale);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _productCategoryService.Update(id, editWindow.CategoryName, editWindow.SortOrder, editWindow.AllowSale);
                    LoadProductCategories();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before deleting by the button's id. The grid is reloaded only when
        /// the delete succeeds.
        /// </summary>
        private void DeleteProductCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("product_delete")) return;

            var button = sender as Button;
            var id = (int)button.Tag;

            var result = ConfirmDialog.Show("确定要删除该类别吗？", "确认删除", "确认", "取消");

            if (result)
            {
                try
                {
                    _productCategoryService.Delete(id);
                    LoadProductCategories();
                }
                catch (InvalidOperationException ex)
                {
                    MessageDialog.ShowWarning(ex.Message, "无法删除");
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowError("删除失败：" + ex.Message, "错误");
                }
            }
        }

        private void LoadProducts()
        {
            try
            {
                var products = _productService.GetAll();
                ProductGrid.ItemsSource = products;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载商品列表失败：" + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Requires at least one product category, because the product editor needs a category to
        /// choose from. With none, it warns and stops before opening the dialog.
        /// </summary>
        private void AddProduct_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("product_add")) return;

            var categories = _productCategoryService.GetAll();
            if (categories.Count == 0)
            {
                MessageDialog.ShowWarning("请先添加商品类别！", "提示");
                return;
            }

            var editWindow = new EditProductWindow(categories);
            editWindow.Owner = Window.GetWindow(this);
            if (editWindow.ShowDialog() == true)
            {
                _productService.Add(editWindow.ProductName, editWindow.Barcode, editWindow.ShortCode, editWindow.CategoryId,
                                    editWindow.Price, editWindow.Cost, editWindow.ManageStock, editWindow.Stock, editWindow.AllowGift, editWindow.Status);
                LoadProducts();
            }
        }

        /// <summary>
        /// Same id-from-Tag pattern as the category edit. The product is re-read by id and the
        /// editor gets the current category list.
        /// </summary>
        private void EditProduct_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("product_edit")) return;

            var button = sender as Button;
            var id = (int)button.Tag;
            var product = _productService.GetById(id);

            if (product != null)
            {
                var categories = _productCategoryService.GetAll();
                var editWindow = new EditProductWindow(categories, product);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _productService.Update(id, editWindow.ProductName, editWindow.Barcode, editWindow.ShortCode,
                                          editWindow.CategoryId, editWindow.Price, editWindow.Cost, editWindow.ManageStock,
                                          editWindow.Stock, editWindow.AllowGift, editWindow.Status);
                    LoadProducts();
                }
            }
        }

        /// <summary>
        /// Deletes a product after confirmation. The service's InvalidOperationException is shown
        /// as a "cannot delete" warning, and other failures as an error.
        /// </summary>
        private void DeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("product_delete")) return;

            var button = sender as Button;
            var id = (int)button.Tag;

            var result = ConfirmDialog.Show("确定要删除该商品吗？", "确认删除", "确认", "取消");

            if (result)
            {
                try
                {
                    _productService.Delete(id);
                    LoadProducts();
                }
                catch (InvalidOperationException ex)
                {
                    MessageDialog.ShowWarning(ex.Message, "无法删除");
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowError("删除失败：" + ex.Message, "错误");
                }
            }
        }

        /// <summary>
        /// Loads room categories into their grid, keeping the old rows if the service throws.
        /// </summary>
        private void LoadRoomCategories()
        {
            try
            {
                var categories = _roomCategoryService.GetAll();
                RoomCategoryGrid.ItemsSource = categories;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载包间类别失败：" + ex.Message, "错误");
            }
        }

        /// <summary>
        /// The same room_manage code gates adding, editing and deleting room categories and rooms.
        /// </summary>
        private void AddRoomCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("room_manage")) return;

            var editWindow = new EditRoomCategoryWindow();
            editWindow.Owner = Window.GetWindow(this);
            if (editWindow.ShowDialog() == true)
            {
                _roomCategoryService.Add(editWindow.CategoryName, editWindow.Code, editWindow.SortOrder);
                LoadRoomCategories();
            }
        }

        private void EditRoomCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("room_manage")) return;

            var button = sender as Button;
            var id = (int)button.Tag;
            var category = _roomCategoryService.GetById(id);

            if (category != null)
            {
                var editWindow = new EditRoomCategoryWindow(category.Name, category.Code, category.SortOrder);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    _roomCategoryService.Update(id, editWindow.CategoryName, editWindow.Code, editWindow.SortOrder);
                    LoadRoomCategories();
                }
            }
        }

        /// <summary>
        /// Deletes a room category after confirmation, with the same split between a service
        /// refusal (warning) and other failures (error).
        /// </summary>
        private void DeleteRoomCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("room_manage")) return;

            var button = sender as Button;
            var id = (int)button.Tag;

            var result = ConfirmDialog.Show("确定要删除该类别吗？", "确认删除", "确认", "取消");

            if (result)
            {
                try
                {
                    _roomCategoryService.Delete(id);
                    LoadRoomCategories();
                }
                catch (InvalidOperationException ex)
                {
                    MessageDialog.ShowWarning(ex.Message, "无法删除");
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowError("删除失败：" + ex.Message, "错误");
                }
            }
        }

        private void LoadRooms()
        {
            try
            {
                var rooms = _roomService.GetAll();
                RoomGrid.ItemsSource = rooms;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载包间列表失败：" + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Requires at least one room category before the room editor opens, mirroring the product
        /// add path.
        /// </summary>
        private void AddRoom_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("room_manage")) return;

            var roomCategories = _roomCategoryService.GetAll();
            if (roomCategories.Count == 0)
            {
                MessageDialog.ShowWarning("请先添加包间类别！", "提示");
                return;
            }

            var editWindow = new EditRoomWindow(roomCategories);
            editWindow.Owner = Window.GetWindow(this);
            if (editWindow.ShowDialog() == true)
            {
                // An InvalidOperationException from Add is shown as an "add failed" warning, and
                // the grid is not reloaded. Other exceptions are not caught here.
                try
                {
                    _roomService.Add(editWindow.RoomName, editWindow.RoomNumber, editWindow.CategoryId, 
                                    editWindow.PricePerHalfHour, editWindow.Deposit);
                    LoadRooms();
                }
                catch (InvalidOperationException ex)
                {
                    MessageDialog.ShowWarning(ex.Message, "添加失败");
                }
            }
        }

        /// <summary>
        /// Re-reads the room by the Tag id and passes it with a fresh category list to the editor.
        /// A service refusal on Update is shown as a "modify failed" warning.
        /// </summary>
        private void EditRoom_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("room_manage")) return;

            var button = sender as Button;
            var id = (int)button.Tag;
            var room = _roomService.GetById(id);

            if (room != null)
            {
                var roomCategories = _roomCategoryService.GetAll();
                var editWindow = new EditRoomWindow(roomCategories, room);
                editWindow.Owner = Window.GetWindow(this);
                if (editWindow.ShowDialog() == true)
                {
                    try
                    {
                        _roomService.Update(id, editWindow.RoomName, editWindow.RoomNumber, editWindow.CategoryId, 
                                           editWindow.PricePerHalfHour, editWindow.Deposit);
                        LoadRooms();
                    }
                    catch (InvalidOperationException ex)
                    {
                        MessageDialog.ShowWarning(ex.Message, "修改失败");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a room after confirmation, following the same exception split as the other
        /// delete handlers.
        /// </summary>
        private void DeleteRoom_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("room_manage")) return;

            var button = sender as Button;
            var id = (int)button.Tag;

            var result = ConfirmDialog.Show("确定要删除该包间吗？", "确认删除", "确认", "取消");

            if (result)
            {
                try
                {
                    _roomService.Delete(id);
                    LoadRooms();
                }
                catch (InvalidOperationException ex)
                {
                    MessageDialog.ShowWarning(ex.Message, "无法删除");
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowError("删除失败：" + ex.Message, "错误");
                }
            }
        }

        /// <summary>
        /// Records the mode last passed to ApplyTheme.
        /// </summary>
        private bool _isDarkTheme = true;

        /// <summary>
        /// Builds a fresh set of brushes for the chosen mode and assigns them directly to named
        /// elements. This overrides the colours set in XAML, and calling it again switches the mode
        /// back.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            _isDarkTheme = isDark;

            // Any exception aborts the rest silently. Elements already restyled keep their new
            // brushes, so a failure can leave the screen partly in each theme.
            try
            {
                // UserControl 本身的背景
                this.Background = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30))
                    : System.Windows.Media.Brushes.White;

                // 左侧导航栏
                var navFg = isDark
                    ? System.Windows.Media.Brushes.White
                    : System.Windows.Media.Brushes.White;
                // Used for the expand arrows, which are the only nav text that differs between the
                // two modes.
                var navSubFg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBD, 0xC3, 0xC7))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDB, 0xE1));

                // 导航栏背景 <Border x:Name="NavBorder" Background="#2C3E50">
                var navBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 62, 80))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 93, 140));

                // 一级菜单栏背景 <Border x:Name="NavProductGroup / NavRoomGroup" Background="#34495E">
                var groupBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 73, 94))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 114, 160));

                // Every named element is null-checked, so restyling skips any element that is not
                // present instead of throwing.
                if (NavBorder != null)
                    NavBorder.Background = navBg;
                if (NavProductGroup != null)
                    NavProductGroup.Background = groupBg;
                if (NavRoomGroup != null)
                    NavRoomGroup.Background = groupBg;
                if (NavProductGroupText != null)
                    NavProductGroupText.Foreground = navFg;
                if (NavRoomGroupText != null)
                    NavRoomGroupText.Foreground = navFg;
                if (NavProductGroupArrow != null)
                    NavProductGroupArrow.Foreground = navSubFg;
                if (NavRoomGroupArrow != null)
                    NavRoomGroupArrow.Foreground = navSubFg;

                // 右侧内容区背景（ContentArea 本身是 Transparent 继承窗口背景，
                // 但 PageProductCategory/PageProduct/PageRoomCategory/PageRoom
                // 四个 Grid 内部有独立 #F5F5F5 背景，需单独处理）
                if (ContentArea != null)
                    ContentArea.Background = isDark
                        ? System.Windows.Media.Brushes.Transparent
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));

                // 四个子页 Grid 背景（XAML 中有独立 Background="#F5F5F5"，需手动替换）
                var pageBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                // The same brush instance is shared by all four page grids.
                if (PageProductCategory != null) PageProductCategory.Background = pageBg;
                if (PageProduct != null) PageProduct.Background = pageBg;
                if (PageRoomCategory != null) PageRoomCategory.Background = pageBg;
                if (PageRoom != null) PageRoom.Background = pageBg;

                // DataGrid 表格
                var tableBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                // In light mode the text is 51,51,51 on a white table, while dark mode uses white
                // text on 45,45,45.
                var tableFg = isDark ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
                var tableHeaderBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 244, 248));
                var tableBorder = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 64))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221));
                var tableLine = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 64))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224));
                var tableSelectBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 82, 118))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 62, 80));
                // The selected-row text is white in both modes.
                var tableSelectFg = System.Windows.Media.Brushes.White;
                var tableHoverBg = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 240, 254));
                // Uses the same blue in both modes.
                var tableAlternBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(41, 128, 185));

                // The same ten brushes go to each of the four grids. A grid that is null is
                // skipped inside the helper.
                ApplyDataGridStyle(ProductCategoryGrid, tableBg, tableFg, tableHeaderBg, tableBorder, tableLine, tableSelectBg, tableSelectFg, tableHoverBg, tableAlternBg);
                ApplyDataGridStyle(ProductGrid, tableBg, tableFg, tableHeaderBg, tableBorder, tableLine, tableSelectBg, tableSelectFg, tableHoverBg, tableAlternBg);
                ApplyDataGridStyle(RoomCategoryGrid, tableBg, tableFg, tableHeaderBg, tableBorder, tableLine, tableSelectBg, tableSelectFg, tableHoverBg, tableAlternBg);
                ApplyDataGridStyle(RoomGrid, tableBg, tableFg, tableHeaderBg, tableBorder, tableLine, tableSelectBg, tableSelectFg, tableHoverBg, tableAlternBg);
            }
            catch
            {
                // 忽略样式应用错误
            }
        }

        /// <summary>
        /// Applies the given brushes to one grid's own properties, then builds new header and row
        /// styles from them. Assigning these new Style objects replaces any ColumnHeaderStyle or
        /// RowStyle the grid already had, rather than extending it.
        /// </summary>
        private void ApplyDataGridStyle(
            System.Windows.Controls.DataGrid grid,
            System.Windows.Media.Brush bg,
            System.Windows.Media.Brush fg,
            System.Windows.Media.Brush altBg,
            System.Windows.Media.Brush border,
            System.Windows.Media.Brush line,
            System.Windows.Media.Brush headerBg,
            System.Windows.Media.Brush headerFg,
            System.Windows.Media.Brush hoverRow,
            System.Windows.Media.Brush selectRow)
        {
            if (grid == null) return;

            // RowBackground uses the same brush as the grid background, so rows blend into the
            // grid except where altBg or the selection trigger applies.
            grid.Background = bg;
            grid.Foreground = fg;
            grid.BorderBrush = border;
            grid.RowBackground = bg;
            grid.AlternatingRowBackground = altBg;
            grid.HorizontalGridLinesBrush = line;

            // Header cells get 8,6 padding, bold text, and a 1-pixel right and bottom border that
            // forms the column separators.
            var colHeaderStyle = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            colHeaderStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, headerBg));
            colHeaderStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, headerFg));
            colHeaderStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(8, 6, 8, 6)));
            colHeaderStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.FontWeightProperty, System.Windows.FontWeights.Bold));
            colHeaderStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, border));
            colHeaderStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(0, 0, 1, 1)));
            grid.ColumnHeaderStyle = colHeaderStyle;

            // Each row gets a 1-pixel bottom border in the line brush, which makes the horizontal
            // separators.
            var rowStyle = new System.Windows.Style(typeof(System.Windows.Controls.DataGridRow));
            rowStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, bg));
            rowStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, fg));
            rowStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, line));
            rowStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(0, 0, 0, 1)));
            // While a row is selected, its background switches to the selectRow brush. When it is
            // deselected, the row returns to the style's base background.
            rowStyle.Triggers.Add(new System.Windows.Trigger
            {
                Property = System.Windows.Controls.DataGridRow.IsSelectedProperty,
                Value = true,
                Setters = { new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, selectRow) }
            });
            grid.RowStyle = rowStyle;
        }

        /// <summary>
        /// Decides in this order: no logged-in user is refused without a message, an Admin is
        /// always allowed, otherwise the stored permission for this user and code decides. A
        /// refusal from the permission lookup shows a warning, so callers simply return when this
        /// is false.
        /// </summary>
        private bool CheckPerm(string permissionCode)
        {
            if (App.CurrentUser == null) return false;
            if (App.CurrentUser.Role == UserRole.Admin) return true;
            if (SystemSettingService.HasPermission(App.CurrentUser.Id, permissionCode)) return true;
            MessageDialog.ShowWarning("您没有执行此操作的权限，请联系管理员", "权限不足");
            return false;
        }
    }
}
