/*
 * Row shapes for room orders, their items and deposits, and for retail sales, plus the texts the
 * lists show for them. Each type holds data and computes only from its own fields.
 */
using System;

namespace Lornetia.Shared.Models
{
    public class Order
    {
        public int Id { get; set; }
        /// <summary>0 open (older data), 1 in progress, 2 settled.</summary>
        public int Status { get; set; }
        public int TableId { get; set; }
        public string TableNumber { get; set; }
        public int RoomId { get; set; }
        public string RoomNumber { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public decimal Deposit { get; set; }
        public decimal InitialDeposit { get; set; }
        public string DepositPaymentMethod { get; set; }
        public string PaymentMethod { get; set; }
        public string PaymentOrderNo { get; set; }
        public string YeepayOrderNo { get; set; }
        public decimal RoomFee { get; set; }
        public decimal ProductFee { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal ExtraAmount { get; set; }
        public decimal RefundAmount { get; set; }
        public string RefundMethod { get; set; }
        public string RefundPaymentOrderNo { get; set; }
        /// <summary>
        /// Room.DisplayDuration reads IsPaused, PausedSeconds and PauseStartTime together. It
        /// leaves out of the elapsed time the seconds already paused and, while the order is
        /// paused, the seconds since PauseStartTime.
        /// </summary>
        public bool IsPaused { get; set; }
        public int PausedSeconds { get; set; }
        public DateTime? PauseStartTime { get; set; }
        public decimal Discount { get; set; }
        public string OperatorName { get; set; }
        public int OriginalRoomId { get; set; }
        public decimal OriginalPricePerHalfHour { get; set; }
        /// <summary>Text, since the column defaults to '' when the order was never moved.</summary>
        public string TransferTime { get; set; }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case 0: return "未结账";
                    case 1: return "进行中";
                    case 2: return "已结账";
                    // Any status outside 0 to 2 shows as 未知 rather than throwing.
                    default: return "未知";
                }
            }
        }

        /// <summary>What the customer pays after the discount.</summary>
        public decimal ActualAmount
        {
            // Nothing clamps the result. TotalAmount 120 with Discount 20 gives 100, and a
            // Discount above TotalAmount gives a negative amount.
            get { return TotalAmount - Discount; }
        }
    }

    public class OrderItem
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// IsGift and IsReturned are integers, and ToString treats only the value 1 as set.
        /// </summary>
        public int IsGift { get; set; }
        public int IsReturned { get; set; }
        /// <summary>Whether the gift button shows on this line; set by the front desk.</summary>
        public bool CanGiftVisible { get; set; }

        /// <summary>The order query lists items with no template, so this is the row's text.</summary>
        public override string ToString()
        {
            // A returned line shows 已退 even if it was also a gift, because IsReturned is checked
            // first.
            var mark = IsReturned == 1 ? "（已退）" : IsGift == 1 ? "（赠送）" : "";
            // The amount is Price times Quantity to two places, with two spaces before the sign.
            // Price 3.5 and Quantity 2 on 可乐 give "可乐 x2  ¥7.00".
            return $"{ProductName} x{Quantity}  ¥{Price * Quantity:F2}{mark}";
        }
    }

    public class OrderDeposit
    {
        public string PaymentMethod { get; set; }
    }

    public class RetailOrder
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal TotalAmount { get; set; }
        public string PaymentMethod { get; set; }
        public string OperatorName { get; set; }
    }

    public class RetailOrderItem
    {
        public string ProductName { get; set; }
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        public int IsGift { get; set; }
        public int IsReturned { get; set; }

        /// <summary>The order query lists items with no template, so this is the row's text.</summary>
        public override string ToString()
        {
            var mark = IsReturned == 1 ? "（已退）" : IsGift == 1 ? "（赠送）" : "";
            // Same text as OrderItem: a returned mark wins over a gift mark, and the amount is the
            // line total, not the unit price.
            return $"{ProductName} x{Quantity}  ¥{Price * Quantity:F2}{mark}";
        }
    }
}
