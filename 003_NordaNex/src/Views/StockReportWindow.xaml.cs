/*
 * Queries stock movement records for a date range and movement type, narrows them by a product
 * keyword in memory, and shows them in a grid with quantity and amount totals. ApplyTheme recolors
 * the named controls for dark or light mode and runs from the constructor with the app-wide theme
 * setting. Both date pickers start at today.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NordaNex.Services;

namespace NordaNex.Views
{
    public partial class StockReportWindow : System.Windows.Controls.UserControl
    {
        private readonly DatabaseService _db;

        public StockReportWindow(DatabaseService db)
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it sets brushes on named controls that
            // exist only once the XAML is loaded.
            ApplyTheme(App.IsDarkTheme);
            _db = db;
            StartDate.SelectedDate = DateTime.Today;
            EndDate.SelectedDate = DateTime.Today;
        }

        // ---------- 主题应用 ----------
        private System.Windows.Media.SolidColorBrush B(string hex) =>
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

        public void ApplyTheme(bool isDark)
        {
            // Each call builds new brushes from hex strings parsed by ColorConverter; short forms
            // such as #555 are accepted.
            this.Background = isDark ? B("#1E1E1E") : System.Windows.Media.Brushes.White;
            TitleText.Foreground = isDark ? B("#3498DB") : B("#3498DB");

            // 筛选栏
            FilterBar.Background = isDark ? B("#2D2D2D") : B("#F0F4F8");
            StartDate.BorderBrush = isDark ? B("#555") : B("#CCCCCC");
            EndDate.BorderBrush = isDark ? B("#555") : B("#CCCCCC");
            ProductKeyword.BorderBrush = isDark ? B("#555") : B("#CCCCCC");
            ProductKeyword.Background = isDark ? B("#3A3A3A") : System.Windows.Media.Brushes.White;
            ProductKeyword.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333333");

            // 数据表区域
            DataBorder.Background = isDark ? B("#2D2D2D") : System.Windows.Media.Brushes.White;
            DataBorder.BorderBrush = isDark ? B("#404040") : B("#E0E0E0");

            // DataGrid
            ReportGrid.Foreground = isDark ? System.Windows.Media.Brushes.White : B("#333333");
            ReportGrid.RowBackground = isDark ? B("#333") : System.Windows.Media.Brushes.White;
            ReportGrid.AlternatingRowBackground = isDark ? B("#2A2A2A") : B("#F8F9FA");
            ReportGrid.BorderBrush = isDark ? B("#404040") : B("#E0E0E0");
            ReportGrid.HorizontalGridLinesBrush = isDark ? B("#404040") : B("#E8E8E8");
        }
        private void BtnQuery_Click(object sender, RoutedEventArgs e)
        {
            // A cleared picker falls back to today.
            var start = StartDate.SelectedDate ?? DateTime.Today;
            var end = EndDate.SelectedDate ?? DateTime.Today;
            // Picked dates are at midnight, so adding a day and removing one second turns 00:00:00
            // of the end day into 23:59:59 of that same day, which includes records from the whole
            // end day.
            var endFull = end.AddDays(1).AddSeconds(-1); // 包含结束日当天

            // Maps the combo index to the type code for GetStockReport; index 0, no selection (-1)
            // or any other index means all types.
            string type = "all";
            if (TypeFilter.SelectedIndex == 1) type = "in";
            else if (TypeFilter.SelectedIndex == 2) type = "out";
            else if (TypeFilter.SelectedIndex == 3) type = "return";
            else if (TypeFilter.SelectedIndex == 4) type = "exchange";

            string keyword = ProductKeyword.Text.Trim();

            try
            {
                // The service filters by date range and type; the keyword is applied afterwards on
                // the returned rows.
                var report = _db.StockService.GetStockReport(start, endFull, type);
                // 按关键词本地过滤
                if (!string.IsNullOrEmpty(keyword))
                {
                    // IndexOf with OrdinalIgnoreCase matches regardless of case; a null field
                    // yields a null int?, whose comparison with 0 is false, so that field does not
                    // match.
                    report = report.Where(x =>
                        (x.ProductName?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (x.ShortCode?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (x.Barcode?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    ).ToList();
                }
                ReportGrid.ItemsSource = report;
                // Totals are summed from the filtered rows, so they agree with what the grid
                // shows.
                RunTotalQty.Text = report.Sum(x => x.Quantity).ToString();
                RunTotalAmount.Text = "¥" + report.Sum(x => x.TotalAmount).ToString("F2");
            }
            catch (Exception ex)
            {
                // On any failure in the query or the filter, the grid and totals keep their
                // previous contents.
                MessageDialog.ShowError("查询失败：" + ex.Message, "错误");
            }
        }
    }
}
