using System;

namespace Lornetia.Shared.Models
{
    /// <summary>
    /// A stock-in or stock-out order (StockInOrders / StockOutOrders share this shape).
    /// Status 0 draft, 1 audited (the stock has been applied).
    /// </summary>
    public abstract class StockOrder
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public int Status { get; set; }
        public string Remark { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>A line of a stock-in or stock-out order.</summary>
    public abstract class StockOrderItem
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
    }

    public class StockInOrder : StockOrder { }
    public class StockInOrderItem : StockOrderItem { }
    public class StockOutOrder : StockOrder { }
    public class StockOutOrderItem : StockOrderItem { }

    /// <summary>One product's current stock, for the stock query.</summary>
    public class StockQueryItem
    {
        public string ProductName { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
        public int CurrentStock { get; set; }
        public double Cost { get; set; }
    }
}
