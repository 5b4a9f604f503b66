using System;

namespace Lornetia.Shared.Models
{
    /// <summary>Status 0 draft, 1 audited (the stock has been applied).</summary>
    public class StockInOrder
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public int Status { get; set; }
        public string Remark { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class StockInOrderItem
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>Status 0 draft, 1 audited (the stock has been applied).</summary>
    public class StockOutOrder
    {
        public int Id { get; set; }
        public string OrderNo { get; set; }
        public int Status { get; set; }
        public string Remark { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class StockOutOrderItem
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string ShortCode { get; set; }
        public string Barcode { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
    }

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
