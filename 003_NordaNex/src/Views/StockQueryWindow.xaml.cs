/*
 * Loads every stock item once through StockService into memory, then filters it by keyword and
 * splits it into pages entirely in the client. Each user action (search button, Enter key,
 * page-size change, page buttons, jump box) sets _currentPage or _pageSize and then calls
 * ApplySearchAndPaging. That method rebuilds the visible page, the pager labels, the button states
 * and the totals. _allData is filled only by LoadData, which runs from the constructor, so showing
 * newer stock data needs a new instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class StockQueryWindow : System.Windows.Controls.UserControl
    {
        private readonly DatabaseService _dbService;
        /// <summary>
        /// Unfiltered result of the last load; a null return from GetAllStock is replaced with an
        /// empty list, so it is not null after a successful load.
        /// </summary>
        private List<StockQueryItem> _allData = new List<StockQueryItem>();
        /// <summary>
        /// Single collection bound to the grid; ApplySearchAndPaging clears and refills it rather
        /// than replacing it.
        /// </summary>
        private ObservableCollection<StockQueryItem> _pagedData = new ObservableCollection<StockQueryItem>();
        /// <summary>
        /// One-based page index; ApplySearchAndPaging clamps it into 1..totalPages before using it.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 30;
        private bool _isDark;

        public StockQueryWindow(DatabaseService dbService)
        {
            InitializeComponent();
            _dbService = dbService;
            // Items are strings, so CmbPageSize_SelectionChanged parses the selected one back to
            // an int before storing it in _pageSize.
            CmbPageSize.Items.Clear();
            CmbPageSize.Items.Add("30");
            CmbPageSize.Items.Add("50");
            CmbPageSize.Items.Add("100");
            CmbPageSize.Items.Add("300");
            CmbPageSize.SelectedItem = "30";
            LoadData();
        }

        public void ApplyTheme(bool isDark)
        {
            _isDark = isDark;
        }

        private void LoadData()
        {
            try
            {
                var stockService = new StockService(_dbService);
                // If this throws, _allData keeps its previous contents, the error message is
                // shown, and the page is not rebuilt.
                _allData = stockService.GetAllStock() ?? new List<StockQueryItem>();
                _currentPage = 1;
                ApplySearchAndPaging();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("加载库存数据失败：" + ex.Message, "错误");
            }
        }

        private void ApplySearchAndPaging()
        {
            // The keyword is trimmed and lowercased once, and each field is lowercased the same
            // way, so the match ignores case.
            var keyword = SearchBox.Text?.Trim().ToLower() ?? "";
            IEnumerable<StockQueryItem> filtered = _allData;
            if (!string.IsNullOrEmpty(keyword))
            {
                // An item matches when its name, short code or barcode contains the keyword; a
                // null field counts as no match.
                filtered = _allData.Where(i =>
                    (i.ProductName?.ToLower().Contains(keyword) ?? false) ||
                    (i.ShortCode?.ToLower().Contains(keyword) ?? false) ||
                    (i.Barcode?.ToLower().Contains(keyword) ?? false));
            }

            // Materialized once so that the count, the page slice and the totals all read the same
            // filtered set.
            var filteredList = filtered.ToList();
            int totalCount = filteredList.Count;
            // With 65 matches and a page size of 30 this gives ceiling(2.17) = 3 pages; zero
            // matches give 0, which is raised to 1 so the pager reads page 1 of 1.
            int totalPages = (int)Math.Ceiling((double)totalCount / _pageSize);
            if (totalPages < 1) totalPages = 1;
            // Clamping here lets callers set any page number, for example after a narrower search
            // leaves fewer pages than before.
            if (_currentPage > totalPages) _currentPage = totalPages;
            if (_currentPage < 1) _currentPage = 1;

            _pagedData.Clear();
            // On page 3 with size 30 this skips 60 items and takes up to 30, so the last page of
            // 65 matches holds 5 items.
            var pagedItems = filteredList.Skip((_currentPage - 1) * _pageSize).Take(_pageSize);
            foreach (var item in pagedItems) _pagedData.Add(item);
            DgStock.ItemsSource = _pagedData;
            TxtTotalCount.Text = totalCount.ToString();
            RunCurrentPage.Text = _currentPage.ToString();
            RunTotalPages.Text = totalPages.ToString();
            BtnPrevPage.IsEnabled = _currentPage > 1;
            BtnFirstPage.IsEnabled = _currentPage > 1;
            BtnNextPage.IsEnabled = _currentPage < totalPages;
            BtnLastPage.IsEnabled = _currentPage < totalPages;

            // Totals cover every filtered item, not only the rows on the visible page.
            UpdateTotals(filteredList);
        }

        private void UpdateTotals(List<StockQueryItem> items)
        {
            long totalStock = 0;
            decimal totalCost = 0;
            foreach (var item in items)
            {
                totalStock += item.CurrentStock;
                // Cost is cast to decimal so the amount is summed in decimal: a cost of 2.5 with
                // stock 4 adds 10.00.
                totalCost += (decimal)item.Cost * item.CurrentStock;
            }
            TxtTotalStock.Text = totalStock.ToString();
            TxtTotalCostAmount.Text = $"¥{totalCost:F2}";
            // Counts matched rows, not units in stock.
            TxtTotalKinds.Text = items.Count.ToString();
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // A new search always restarts at page 1.
                _currentPage = 1;
                ApplySearchAndPaging();
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _currentPage = 1;
            ApplySearchAndPaging();
        }

        private void CmbPageSize_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Returns early if the combo is not yet available or nothing is selected.
            if (CmbPageSize == null || CmbPageSize.SelectedItem == null) return;
            if (int.TryParse(CmbPageSize.SelectedItem.ToString(), out int newSize))
            {
                _pageSize = newSize;
                _currentPage = 1;
                ApplySearchAndPaging();
            }
        }

        private void BtnFirstPage_Click(object sender, RoutedEventArgs e)
        {
            _currentPage = 1;
            ApplySearchAndPaging();
        }

        private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                ApplySearchAndPaging();
            }
        }

        private void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            // The page count here comes from the unfiltered _allData; ApplySearchAndPaging then
            // clamps _currentPage to the filtered page count, so the grid still lands on an
            // existing page.
            int totalPages = (int)Math.Ceiling((double)_allData.Count / _pageSize);
            if (_currentPage < totalPages)
            {
                _currentPage++;
                ApplySearchAndPaging();
            }
        }

        private void BtnLastPage_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = (int)Math.Ceiling((double)_allData.Count / _pageSize);
            // With no data this yields 0; ApplySearchAndPaging raises it to 1.
            _currentPage = totalPages;
            ApplySearchAndPaging();
        }

        private void BtnJumpPage_Click(object sender, RoutedEventArgs e)
        {
            // Non-numeric input does nothing; a number outside 1..totalPages shows a warning with
            // the allowed range instead.
            if (int.TryParse(TxtJumpPage.Text, out int pageNo))
            {
                int totalPages = (int)Math.Ceiling((double)_allData.Count / _pageSize);
                if (pageNo >= 1 && pageNo <= totalPages)
                {
                    _currentPage = pageNo;
                    ApplySearchAndPaging();
                    return;
                }
                MessageDialog.ShowWarning($"请输入1到{totalPages}之间的页码", "提示");
            }
        }
    }
}
