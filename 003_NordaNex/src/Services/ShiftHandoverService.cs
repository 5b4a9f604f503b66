/*
 * Builds shift handover reports from a SQLite database. It finds the last saved handover, totals
 * orders, deposits, retail sales, returns, refunds and discounts between that time and now, and
 * saves the result as a new ShiftHandovers row. CalculateHandoverData drives the work: it calls
 * GetLastHandoverTime for the window start and GetPaymentMethodDetails for a per-method breakdown
 * over the same window. Windows include their start and exclude their end, and are compared as
 * yyyy-MM-dd HH:mm:ss text. GetHandoverByDateRange reads saved handovers back and recomputes cash
 * and scan splits for each one from its stored window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    /// <summary>
    /// Holds no state apart from the database service, so each public method queries the tables
    /// afresh and gets and disposes its own connection.
    /// </summary>
    public class ShiftHandoverService
    {
        private readonly DatabaseService _db;

        public ShiftHandoverService(DatabaseService db)
        {
            _db = db;
        }

        /// <summary>
        /// Takes the row with the highest Id rather than the latest HandoverTime, so the result is
        /// the latest time only if rows were inserted in time order. Returns null when the table is
        /// empty or the stored text fails DateTime.TryParse, and CalculateHandoverData then falls
        /// back to its fixed early start.
        /// </summary>
        public DateTime? GetLastHandoverTime()
        {
            using (var conn = _db.GetConnection())
            {
                var last = conn.QueryFirstOrDefault<string>(
                    "SELECT HandoverTime FROM ShiftHandovers ORDER BY Id DESC LIMIT 1");
                DateTime dt;
                if (last != null && DateTime.TryParse(last, out dt))
                {
                    return dt;
                }
                return null;
            }
        }

        /// <summary>
        /// Merges four grouped queries into one entry per payment method label: deposits on orders
        /// started in the window, checkout balances and deposit refunds on Status = 2 orders ended
        /// in it, and retail sales created in it. Both strings must be in yyyy-MM-dd HH:mm:ss form,
        /// since the SQL compares them as text against stored times.
        /// </summary>
        public List<PaymentMethodDetail> GetPaymentMethodDetails(string lastTimeStr, string nowStr)
        {
            // Keyed by method label; every query adds into the same entry, so a label seen by
            // several queries gets several amount and count pairs filled.
            var dict = new Dictionary<string, PaymentMethodDetail>();
            using (var conn = _db.GetConnection())
            {
                // InitialDeposit is preferred over Deposit when present, but the Deposit > 0
                // filter still tests Deposit. CAST AS REAL makes the sum map to the double Amount
                // even when every value is an integer.
                foreach (var row in conn.Query<PaymentMethodRow>(@"SELECT COALESCE(DepositPaymentMethod, '现金') as Method,
                        CAST(SUM(COALESCE(InitialDeposit, Deposit)) AS REAL) as Amount, COUNT(*) as Count
                        FROM Orders WHERE StartTime >= @LastTime AND StartTime < @Now AND Deposit > 0
                        GROUP BY DepositPaymentMethod",
                    new { LastTime = lastTimeStr, Now = nowStr }))
                {
                    string method = row.Method;
                    // The SQL COALESCE catches null methods, but an empty string still reaches
                    // here; all fold into the cash bucket, and the groups are added together, so
                    // cash is never split across two keys.
                    if (string.IsNullOrEmpty(method)) method = "现金";
                    if (!dict.ContainsKey(method)) dict[method] = new PaymentMethodDetail { Method = method };
                    dict[method].DepositAmount += (decimal)row.Amount;
                    dict[method].DepositCount += (int)row.Count;
                }

                // Only the part of the bill not covered by the deposit counts. Example:
                // TotalAmount 300, Discount 20, Deposit 200 gives 80. With Deposit 350 the
                // difference is negative and the CASE clamps it to 0, but the order still adds 1
                // to the count.
                foreach (var row in conn.Query<PaymentMethodRow>(@"SELECT COALESCE(PaymentMethod, '现金') as Method,
                        CAST(SUM(CASE WHEN TotalAmount - IFNULL(Discount, 0) - Deposit > 0 THEN TotalAmount - IFNULL(Discount, 0) - Deposit ELSE 0 END) AS REAL) as Amount,
                        COUNT(*) as Count FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now
                        GROUP BY PaymentMethod",
                    new { LastTime = lastTimeStr, Now = nowStr }))
                {
                    string method = row.Method;
                    if (string.IsNullOrEmpty(method)) method = "现金";
                    if (!dict.ContainsKey(method)) dict[method] = new PaymentMethodDetail { Method = method };
                    dict[method].CheckoutAmount += (decimal)row.Amount;
                    dict[method].CheckoutCount += (int)row.Count;
                }

                // Retail rows carry no method text; the '' column only fills Method so the row
                // maps, and the label comes from PaymentType: 1 goes to '现金', any other value to
                // '扫码'.
                foreach (var row in conn.Query<PaymentMethodRow>(@"SELECT PaymentType, '' as Method,
                        CAST(SUM(TotalAmount) AS REAL) as Amount, COUNT(*) as Count
                        FROM RetailOrders WHERE CreatedAt >= @LastTime AND CreatedAt < @Now GROUP BY PaymentType",
                    new { LastTime = lastTimeStr, Now = nowStr }))
                {
                    string method = row.PaymentType == 1 ? "现金" : "扫码";
                    if (!dict.ContainsKey(method)) dict[method] = new PaymentMethodDetail { Method = method };
                    dict[method].RetailAmount += (decimal)row.Amount;
                    dict[method].RetailCount += (int)row.Count;
                }

                // Refund methods are used as keys exactly as stored, so a refund label that
                // differs from the deposit and checkout labels becomes its own entry rather than
                // merging with them.
                foreach (var row in conn.Query<PaymentMethodRow>(@"SELECT COALESCE(RefundMethod, '现金') as Method,
                        CAST(COALESCE(SUM(RefundAmount), 0) AS REAL) as Amount, COUNT(*) as Count
                        FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now AND RefundAmount > 0
                        GROUP BY RefundMethod",
                    new { LastTime = lastTimeStr, Now = nowStr }))
                {
                    string method = row.Method;
                    if (string.IsNullOrEmpty(method)) method = "现金";
                    if (!dict.ContainsKey(method)) dict[method] = new PaymentMethodDetail { Method = method };
                    dict[method].DepositRefundAmount += (decimal)row.Amount;
                    dict[method].DepositRefundCount += (int)row.Count;
                }
            }

            // Puts the '现金' entry first, then the rest by TotalAmount from largest to smallest.
            return dict.Values.OrderByDescending(d => d.Method == "现金" ? 1 : 0).ThenByDescending(d => d.TotalAmount).ToList();
        }

        /// <summary>
        /// Shared row shape for all four queries. Amount is double and Count is long to take SQLite
        /// REAL and INTEGER results. Only the retail query selects PaymentType, so it stays 0 for
        /// the others.
        /// </summary>
        private class PaymentMethodRow
        {
            public string Method { get; set; }
            public double Amount { get; set; }
            public long Count { get; set; }
            public long PaymentType { get; set; }
        }

        /// <summary>
        /// Computes a handover snapshot without saving it; the caller passes the result to
        /// SaveHandover. The window runs from the last handover, or 2000-01-01 00:00:00 when there
        /// is none, up to now. It includes its start and excludes its end, so an order stamped
        /// exactly at a handover time falls into the following shift.
        /// </summary>
        public ShiftHandover CalculateHandoverData(string userId, string userName)
        {
            // now is read once and used both as the window end and as HandoverTime, so the saved
            // time equals this window's end and becomes the next window's start.
            DateTime now = DateTime.Now;
            DateTime? lastHandover = GetLastHandoverTime();

            // Uses the same zero-padded, fixed-width pattern as the stored times, which is what
            // keeps text comparison in chronological order.
            var lastStr = lastHandover.HasValue ? lastHandover.Value.ToString("yyyy-MM-dd HH:mm:ss") : "2000-01-01 00:00:00";
            string nowStr = now.ToString("yyyy-MM-dd HH:mm:ss");

            var data = new ShiftHandover
            {
                HandoverTime = now,
                LastHandoverTime = lastHandover,
                UserId = userId,
                UserName = userName
            };

            using (var conn = _db.GetConnection())
            {
                // Opened orders are counted by StartTime, while checkout figures below use EndTime
                // with Status = 2, so one order can count toward opening and checkout in different
                // shifts.
                data.OpenCount = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM Orders WHERE StartTime >= @LastTime AND StartTime < @Now",
                    new { LastTime = lastStr, Now = nowStr });

                data.CheckoutCount = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now",
                    new { LastTime = lastStr, Now = nowStr });

                double roomCheckoutAmount = conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now",
                    new { LastTime = lastStr, Now = nowStr });
                double retailAmount = conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) FROM RetailOrders WHERE CreatedAt >= @LastTime AND CreatedAt < @Now",
                    new { LastTime = lastStr, Now = nowStr });
                // Combines full order totals of checkouts with retail sales in the window.
                data.CheckoutAmount = (decimal)(roomCheckoutAmount + retailAmount);

                // Counts Rooms rows with Status = 1 at the moment of the call; the time window
                // does not apply.
                data.InUseCount = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM Rooms WHERE Status = 1");

                // Sums Deposit, not InitialDeposit, so this total can differ from the deposit
                // figures of GetPaymentMethodDetails when the two columns hold different values.
                double depositAmount = conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(Deposit), 0) AS REAL) FROM Orders WHERE StartTime >= @LastTime AND StartTime < @Now AND Deposit > 0",
                    new { LastTime = lastStr, Now = nowStr });
                // Additional deposits from OrderDeposits are reported in their own fields and are
                // not added to PaymentAmount.
                double depositExtraAmt = conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(Amount), 0) AS REAL) FROM OrderDeposits WHERE CreatedAt >= @LastTime AND CreatedAt < @Now",
                    new { LastTime = lastStr, Now = nowStr });
                data.DepositExtraReceived = (decimal)depositExtraAmt;
                data.DepositExtraReceivedCount = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM OrderDeposits WHERE CreatedAt >= @LastTime AND CreatedAt < @Now",
                    new { LastTime = lastStr, Now = nowStr });
                double productFeeAmount = conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(ProductFee), 0) AS REAL) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now",
                    new { LastTime = lastStr, Now = nowStr });
                data.DepositReceived = (decimal)depositAmount;
                // Deposits taken plus product fees on checkouts plus retail. Example: 500 in
                // deposits, 60 in product fees and 40 retail give 600, which is also stored as
                // TotalReceived.
                data.PaymentAmount = (decimal)(depositAmount + productFeeAmount + retailAmount);
                data.TotalReceived = data.PaymentAmount;

                // Adds checkouts and retail orders; orders that were only opened in the window add
                // nothing here.
                data.PaymentCount = data.CheckoutCount + conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM RetailOrders WHERE CreatedAt >= @LastTime AND CreatedAt < @Now",
                    new { LastTime = lastStr, Now = nowStr });

                // Returned items are valued at Price times Quantity and dated by the item's
                // UpdatedAt, for orders with Status 0 or 2, regardless of when the order itself
                // ended.
                data.RefundAmount = (decimal)conn.QueryFirstOrDefault<double>(@"
                      SELECT CAST(COALESCE(SUM(oi.Price * oi.Quantity), 0) AS REAL) 
                      FROM OrderItems oi 
                      INNER JOIN Orders o ON oi.OrderId = o.Id
                      WHERE oi.IsReturned = 1 
                      AND o.Status IN (0, 2)
                      AND oi.UpdatedAt >= @LastTime AND oi.UpdatedAt < @Now",
                    new { LastTime = lastStr, Now = nowStr });

                // Counts returned item rows, not units, under the same filter as RefundAmount.
                data.RefundCount = conn.QueryFirstOrDefault<int>(@"
                      SELECT COUNT(*) 
                      FROM OrderItems oi 
                      INNER JOIN Orders o ON oi.OrderId = o.Id
                      WHERE oi.IsReturned = 1 
                      AND o.Status IN (0, 2)
                      AND oi.UpdatedAt >= @LastTime AND oi.UpdatedAt < @Now",
                    new { LastTime = lastStr, Now = nowStr });

                // Deposit refunds count only on Status = 2 orders and are dated by EndTime.
                data.DepositRefundAmount = (decimal)conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(RefundAmount), 0) AS REAL) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now AND RefundAmount > 0",
                    new { LastTime = lastStr, Now = nowStr });
                data.DepositRefundCount = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now AND RefundAmount > 0",
                    new { LastTime = lastStr, Now = nowStr });

                // IFNULL treats a missing Discount as zero, so orders without one are left out of
                // both the sum and the count.
                data.DiscountAmount = (decimal)conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(Discount), 0) AS REAL) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now AND IFNULL(Discount, 0) > 0",
                    new { LastTime = lastStr, Now = nowStr });
                data.DiscountCount = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(*) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now AND IFNULL(Discount, 0) > 0",
                    new { LastTime = lastStr, Now = nowStr });

                // Product fees on checkouts plus retail; RoomFeeReceived below sums RoomFee over
                // the same checkouts.
                data.ProductReceived = (decimal)(productFeeAmount + retailAmount);
                data.RoomFeeReceived = (decimal)conn.QueryFirstOrDefault<double>(
                    "SELECT CAST(COALESCE(SUM(RoomFee), 0) AS REAL) FROM Orders WHERE Status = 2 AND EndTime >= @LastTime AND EndTime < @Now",
                    new { LastTime = lastStr, Now = nowStr });
            }

            // Passing the same lastStr and nowStr keeps the per-method breakdown on exactly this
            // window.
            data.PaymentMethodDetails = GetPaymentMethodDetails(lastStr, nowStr);
            return data;
        }

        /// <summary>
        /// Inserts one ShiftHandovers row and returns true when at least one row was affected.
        /// Times are written as yyyy-MM-dd HH:mm:ss text, the form the window comparisons and
        /// GetLastHandoverTime read back. A null LastHandoverTime is stored as NULL.
        /// PaymentMethodDetails and the cash and scan fields are not written.
        /// </summary>
        public bool SaveHandover(ShiftHandover data)
        {
            using (var conn = _db.GetConnection())
            {
                string sql = @"
                    INSERT INTO ShiftHandovers 
                    (HandoverTime, LastHandoverTime, OpenCount, CheckoutCount, CheckoutAmount, 
                     InUseCount, TotalReceived, PaymentAmount, PaymentCount, RefundAmount, RefundCount,
                     DepositRefundAmount, DepositRefundCount, UserId, UserName,
                     DepositReceived, ProductReceived, RoomFeeReceived, DepositExtraReceived, DepositExtraReceivedCount,
                     DiscountAmount, DiscountCount)
                    VALUES 
                    (@HandoverTime, @LastHandoverTime, @OpenCount, @CheckoutCount, @CheckoutAmount, 
                     @InUseCount, @TotalReceived, @PaymentAmount, @PaymentCount, @RefundAmount, @RefundCount,
                     @DepositRefundAmount, @DepositRefundCount, @UserId, @UserName,
                     @DepositReceived, @ProductReceived, @RoomFeeReceived, @DepositExtraReceived, @DepositExtraReceivedCount,
                     @DiscountAmount, @DiscountCount)";

                return conn.Execute(sql, new
                {
                    HandoverTime = data.HandoverTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    LastHandoverTime = data.LastHandoverTime?.ToString("yyyy-MM-dd HH:mm:ss"),
                    data.OpenCount,
                    data.CheckoutCount,
                    data.CheckoutAmount,
                    data.InUseCount,
                    data.TotalReceived,
                    data.PaymentAmount,
                    data.PaymentCount,
                    data.RefundAmount,
                    data.RefundCount,
                    data.DepositRefundAmount,
                    data.DepositRefundCount,
                    data.UserId,
                    data.UserName,
                    data.DepositReceived,
                    data.ProductReceived,
                    data.RoomFeeReceived,
                    data.DepositExtraReceived,
                    data.DepositExtraReceivedCount,
                    data.DiscountAmount,
                    data.DiscountCount
                }) > 0;
            }
        }

        /// <summary>
        /// Newest first by Id. limit goes straight to SQLite LIMIT, where a negative value means no
        /// upper bound.
        /// </summary>
        public List<ShiftHandover> GetHandoverHistory(int limit = 50)
        {
            using (var conn = _db.GetConnection())
            {
                return conn.Query<ShiftHandover>(
                    "SELECT * FROM ShiftHandovers ORDER BY Id DESC LIMIT @Limit",
                    new { Limit = limit }).ToList();
            }
        }

        /// <summary>
        /// Returns distinct operator names in ascending order, skipping NULL and empty names.
        /// </summary>
        public List<string> GetHandoverOperators()
        {
            using (var conn = _db.GetConnection())
            {
                return conn.Query<string>(
                    "SELECT DISTINCT UserName FROM ShiftHandovers WHERE UserName IS NOT NULL AND UserName != '' ORDER BY UserName").ToList();
            }
        }

        /// <summary>
        /// Works in whole days, from midnight of start to midnight after end, so passing the same
        /// day for both returns every handover on that day; the time parts of start and end are
        /// ignored. A null, empty or '全部' userName means no operator filter.
        /// </summary>
        public List<ShiftHandover> GetHandoverByDateRange(DateTime start, DateTime end, string userName = null)
        {
            string startStr = start.ToString("yyyy-MM-dd 00:00:00");
            string endStr = end.AddDays(1).ToString("yyyy-MM-dd 00:00:00");
            List<ShiftHandover> list;

            using (var conn = _db.GetConnection())
            {
                if (string.IsNullOrEmpty(userName) || userName == "全部")
                {
                    list = conn.Query<ShiftHandover>(
                        "SELECT * FROM ShiftHandovers WHERE HandoverTime >= @Start AND HandoverTime < @End ORDER BY Id DESC",
                        new { Start = startStr, End = endStr }).ToList();
                }
                else
                {
                    list = conn.Query<ShiftHandover>(
                        "SELECT * FROM ShiftHandovers WHERE HandoverTime >= @Start AND HandoverTime < @End AND UserName = @UserName ORDER BY Id DESC",
                        new { Start = startStr, End = endStr, UserName = userName }).ToList();
                }
            }

            // A second connection recomputes cash and scan splits for each handover from its own
            // stored window. That is four queries per handover, so cost grows with the number of
            // rows returned.
            using (var conn = _db.GetConnection())
            {
                foreach (var item in list)
                {
                    var lastTime = item.LastHandoverTime;
                    // A handover with no previous time uses the same 2000-01-01 start that
                    // CalculateHandoverData uses, so the recomputed window matches the one the
                    // handover was calculated on.
                    string windowStart = lastTime.HasValue ? lastTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : null;
                    if (windowStart == null) windowStart = "2000-01-01 00:00:00";
                    string windowEnd = item.HandoverTime.ToString("yyyy-MM-dd HH:mm:ss");

                    // Cash means a deposit method of '现金' or NULL. This sums InitialDeposit alone,
                    // so an order whose InitialDeposit is NULL adds nothing here.
                    double cashDeposit = conn.QueryFirstOrDefault<double>(@"
                        SELECT CAST(COALESCE(SUM(InitialDeposit), 0) AS REAL) FROM Orders 
                        WHERE StartTime >= @S AND StartTime < @E AND COALESCE(DepositPaymentMethod, '现金') = '现金' AND Deposit > 0",
                        new { S = windowStart, E = windowEnd });
                    // PaymentType 1 counts as cash, the same mapping as in the breakdown; every
                    // other type counts as scan below.
                    double cashRetail = conn.QueryFirstOrDefault<double>(@"
                        SELECT CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) FROM RetailOrders 
                        WHERE CreatedAt >= @S AND CreatedAt < @E AND PaymentType = 1",
                        new { S = windowStart, E = windowEnd });
                    item.CashAmount = (decimal)(cashDeposit + cashRetail);

                    // Testing != '现金' on the same coalesced method splits orders with Deposit > 0
                    // between cash and scan, with none in both.
                    double scanDeposit = conn.QueryFirstOrDefault<double>(@"
                        SELECT CAST(COALESCE(SUM(InitialDeposit), 0) AS REAL) FROM Orders 
                        WHERE StartTime >= @S AND StartTime < @E AND COALESCE(DepositPaymentMethod, '现金') != '现金' AND Deposit > 0",
                        new { S = windowStart, E = windowEnd });
                    double scanRetail = conn.QueryFirstOrDefault<double>(@"
                        SELECT CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) FROM RetailOrders 
                        WHERE CreatedAt >= @S AND CreatedAt < @E AND PaymentType != 1",
                        new { S = windowStart, E = windowEnd });
                    item.ScanAmount = (decimal)(scanDeposit + scanRetail);

                    // A refund counts as cash only when RefundMethod is exactly '退现金'.
                    double cashRefund = conn.QueryFirstOrDefault<double>(@"
                        SELECT CAST(COALESCE(SUM(RefundAmount), 0) AS REAL) FROM Orders 
                        WHERE Status = 2 AND EndTime >= @S AND EndTime < @E AND RefundAmount > 0 AND RefundMethod = '退现金'",
                        new { S = windowStart, E = windowEnd });
                    item.CashDepositRefund = (decimal)cashRefund;

                    // Any other non-empty method counts as scan; refunds with a NULL or empty
                    // method fall into neither total.
                    double scanRefund = conn.QueryFirstOrDefault<double>(@"
                        SELECT CAST(COALESCE(SUM(RefundAmount), 0) AS REAL) FROM Orders 
                        WHERE Status = 2 AND EndTime >= @S AND EndTime < @E AND RefundAmount > 0 AND RefundMethod != '退现金' AND RefundMethod != '' AND RefundMethod IS NOT NULL",
                        new { S = windowStart, E = windowEnd });
                    item.ScanDepositRefund = (decimal)scanRefund;
                }
            }

            return list;
        }
    }

    /// <summary>
    /// Holds a subset of the handover figures with long counts and double amounts, the types SQLite
    /// yields for integer and real columns.
    /// </summary>
    public class ShiftHandoverSummary
    {
        public DateTime HandoverTime { get; set; }
        public DateTime? LastHandoverTime { get; set; }
        public long OpenCount { get; set; }
        public long CheckoutCount { get; set; }
        public double CheckoutAmount { get; set; }
        public long InUseCount { get; set; }
        public double TotalReceived { get; set; }
        public double PaymentAmount { get; set; }
        public long PaymentCount { get; set; }
        public double RefundAmount { get; set; }
        public long RefundCount { get; set; }
    }
}
