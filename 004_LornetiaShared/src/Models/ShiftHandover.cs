/*
 * One handover record: counts and money totals for a shift, plus a per-payment-method breakdown
 * whose rows each compute their own net total.
 */
using System;
using System.Collections.Generic;

namespace Lornetia.Shared.Models
{
    public class ShiftHandover
    {
        public int Id { get; set; }
        public DateTime HandoverTime { get; set; }
        /// <summary>Null for the first handover.</summary>
        public DateTime? LastHandoverTime { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Amounts are decimal and counts are int, kept in pairs such as RefundAmount and
        /// RefundCount, so each sum carries the number of entries behind it.
        /// </summary>
        public int OpenCount { get; set; }
        public int CheckoutCount { get; set; }
        public decimal CheckoutAmount { get; set; }
        public int InUseCount { get; set; }
        public decimal TotalReceived { get; set; }
        public decimal PaymentAmount { get; set; }
        public int PaymentCount { get; set; }
        public decimal RefundAmount { get; set; }
        public int RefundCount { get; set; }
        public decimal DepositRefundAmount { get; set; }
        public int DepositRefundCount { get; set; }
        public decimal DepositReceived { get; set; }
        public decimal ProductReceived { get; set; }
        public decimal RoomFeeReceived { get; set; }
        public decimal DepositExtraReceived { get; set; }
        public int DepositExtraReceivedCount { get; set; }
        public decimal DiscountAmount { get; set; }
        public int DiscountCount { get; set; }

        // Not columns: filled by ShiftHandoverService from the shift's orders.
        public List<PaymentMethodDetail> PaymentMethodDetails { get; set; } = new List<PaymentMethodDetail>();
        /// <summary>
        /// These four fields split the money received and the deposits refunded between cash and
        /// scan payments.
        /// </summary>
        public decimal CashAmount { get; set; }
        public decimal ScanAmount { get; set; }
        public decimal CashDepositRefund { get; set; }
        public decimal ScanDepositRefund { get; set; }
    }

    /// <summary>One payment method's row in the handover breakdown.</summary>
    public class PaymentMethodDetail
    {
        public string Method { get; set; }
        public decimal DepositAmount { get; set; }
        public int DepositCount { get; set; }
        public decimal CheckoutAmount { get; set; }
        public int CheckoutCount { get; set; }
        public decimal RetailAmount { get; set; }
        public int RetailCount { get; set; }
        public decimal DepositRefundAmount { get; set; }
        public int DepositRefundCount { get; set; }

        /// <summary>The row's total: money taken in, less the deposits handed back.</summary>
        public decimal TotalAmount
        {
            // Deposits 500, checkouts 300 and retail 50 with 200 of deposits refunded give 500 +
            // 300 + 50 − 200 = 650. The counts play no part.
            get { return DepositAmount + CheckoutAmount + RetailAmount - DepositRefundAmount; }
        }
    }
}
