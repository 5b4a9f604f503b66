/*
 * Holds the row shapes for the revenue, checkout and inventory reports and for the product picker.
 * They are plain settable properties, with counts as long and money or quantities as double. Only
 * two members are computed: ProductInventoryReport works out its opening stock from the period's
 * movements, and StockDetailReport turns its numeric status into a display label. Every other
 * member returns what was set.
 */
using System;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    // ==================== 营业额统计 ====================

    public class RevenueStat
    {
        public long OpenCount { get; set; }          // 开台数
        public double TotalDeposit { get; set; }     // 押金总额
        public double TotalDepositExtra { get; set; } // 追加押金总额
        public long DepositExtraCount { get; set; }  // 追加押金次数
        public double TotalRoomFee { get; set; }     // 包间消费总额
        public double TotalProductFee { get; set; }  // 商品销售额
        public double TotalRetailAmount { get; set; } // 零售商品额
        public double TotalDiscount { get; set; }    // 折让金额
        public double TotalConsumption { get; set; } // 消费总额
        public long CheckoutCount { get; set; }      // 结账订单数
        public double CheckoutAmount { get; set; }   // 结账实收合计
    }

    /// <summary>
    /// One row per day pairing the open count with checkout takings; StatDate is a string, not a
    /// DateTime, so ordering or comparing days is done on the text.
    /// </summary>
    public class DailyOpenStat
    {
        public string StatDate { get; set; }
        public long OpenCount { get; set; }
        public double CheckoutAmount { get; set; }
    }

    // ==================== 结账统计 ====================

    public class DailyCheckoutStat
    {
        public string StatDate { get; set; }
        public long CheckoutCount { get; set; }
        public double TotalConsumption { get; set; }
        public double TotalDiscount { get; set; }
        public double CheckoutAmount { get; set; }
    }

    // ==================== 单品商品库存明细表 ====================

    public class ProductInventoryReport
    {
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
        public string CategoryName { get; set; }
        public double Price { get; set; }
        public double Cost { get; set; }
        public long CurrentStock { get; set; }       // 当前库存（期末）
        public double StockInQty { get; set; }       // 入库数量
        public double StockInAmount { get; set; }    // 入库金额
        public double StockOutQty { get; set; }      // 出库数量
        public double StockOutAmount { get; set; }   // 出库金额
        public double SaleQty { get; set; }          // 销售数量
        public double SaleAmount { get; set; }       // 销售金额
        /// <summary>
        /// Works backwards from the closing stock: stock received is taken off, and stock issued
        /// and sold is added back. Example: CurrentStock 20, StockInQty 30, StockOutQty 5 and
        /// SaleQty 10 give 20 - 30 + 5 + 10 = 5. Each double is cast to long separately, truncating
        /// toward zero, so 2.7 counts as 2.
        /// </summary>
        public long BeginStock
        {
            get { return CurrentStock - (long)StockInQty + (long)StockOutQty + (long)SaleQty; }
        }
        /// <summary>
        /// The closing figure is CurrentStock itself, so changing CurrentStock moves both
        /// BeginStock and EndStock.
        /// </summary>
        public long EndStock
        {
            get { return CurrentStock; }
        }
    }

    // ==================== 单品商品库存明细 ====================

    public class StockDetailReport
    {
        public string Type { get; set; }          // 入库/出库
        public string SourceType { get; set; }
        public string OrderNo { get; set; }
        public DateTime CreateTime { get; set; }
        public long Status { get; set; }          // 0=草稿 1=已审核
        public string OperatorName { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
        public double UnitPrice { get; set; }
        public double Quantity { get; set; }
        public double TotalAmount { get; set; }
        /// <summary>
        /// Only a Status of exactly 1 reads as approved; 0 and any other value, such as 2, show as
        /// draft.
        /// </summary>
        public string StatusDisplay
        {
            get { return Status == 1 ? "已审核" : "草稿"; }
        }
    }

    // ==================== 商品搜索下拉项 ====================

    public class ProductSelectItem
    {
        /// <summary>
        /// Id is an int here, unlike the long ProductId used by the report rows.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
    }

    /// <summary>
    /// Internal two-column shape for a checkout count and its total, not visible outside this
    /// assembly.
    /// </summary>
    internal class CheckoutStatRow
    {
        public long CheckoutCount { get; set; }
        public double CheckoutAmount { get; set; }
    }
}
