/*
 * Builds revenue summaries and product stock reports from a SQLite database through Dapper.
 * Revenue can be keyed either by order start time or by checkout time, and each version has a
 * per-day breakdown. Each report method opens its own connection from the shared DatabaseService,
 * runs one or more parameterized queries, and merges the partial results in memory before
 * returning. Each date range is widened to whole days: the start is formatted as midnight and the
 * end as 23:59:59. Those bounds are compared as text, so stored timestamps must share the
 * yyyy-MM-dd HH:mm:ss layout for the range checks to hold. Retail sales live in separate tables
 * and are folded into the order-based totals by calendar date.
 */
using System;
using System.Collections.Generic;
using Dapper;
using System.Data.SQLite;
using System.Linq;

namespace NordaNex.Services
{
    public class ReportService
    {
        /// <summary>
        /// Shared source of connections; the class keeps no other state, so each call is
        /// independent of earlier ones.
        /// </summary>
        private readonly DatabaseService _db;

        /// <summary>
        /// Takes the database service that every report method draws a fresh connection from.
        /// </summary>
        public ReportService(DatabaseService db)
        {
            _db = db;
        }

        #region 营收统计

        /// <summary>
        /// 获取指定日期范围的营收统计（按开台时间）
        /// </summary>
        public RevenueStat GetRevenueByOpenTime(DateTime startDate, DateTime endDate)
        {
            // The connection is disposed when the method returns, after all of the queries below
            // have run on it.
            using var conn = _db.GetConnection();
            
            // Both bounds are inclusive and cover whole days: passing the same date twice spans
            // that single day from 00:00:00 to 23:59:59.
            var startStr = startDate.ToString("yyyy-MM-dd 00:00:00");
            var endStr = endDate.ToString("yyyy-MM-dd 23:59:59");

            // 一次性查询结算订单的统计数据（使用CAST确保浮点数精度）
            var sql = @"
                    SELECT 
                        COUNT(*) AS OpenCount,
                        CAST(COALESCE(SUM(Deposit), 0) AS REAL) AS TotalDeposit,
                        CAST(COALESCE(SUM(RoomFee), 0) AS REAL) AS TotalRoomFee,
                        CAST(COALESCE(SUM(ProductFee), 0) AS REAL) AS TotalProductFee,
                        CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) AS CheckoutAmount
                    FROM Orders 
                    WHERE StartTime >= @Start AND StartTime <= @End AND Status = 2";

            // This first pass covers only rows with Status 2, and COUNT makes OpenCount the number
            // of those rows. COALESCE and CAST keep every sum a real zero instead of null when no
            // row matches.
            var result = conn.QueryFirstOrDefault<RevenueStat>(sql, new { Start = startStr, End = endStr });

            // 查询进行中订单的统计（开台中）
            var activeOrders = conn.Query<dynamic>(@"
                    SELECT o.Id, o.RoomId, o.TableId, o.StartTime, o.Deposit,
                           COALESCE(o.InitialDeposit, o.Deposit) AS InitialDeposit,
                           COALESCE(r.PricePerHalfHour, t.HourlyRate / 2) AS PricePerHalfHour
                    FROM Orders o
                    LEFT JOIN Rooms r ON o.RoomId = r.Id
                    LEFT JOIN Tables t ON o.TableId = t.Id
                    WHERE o.StartTime >= @Start AND o.StartTime <= @End AND o.Status = 1",
                new { Start = startStr, End = endStr }).ToList();

            // activeOrders holds Status 1 rows started in the range. Their rate comes from the
            // joined room's PricePerHalfHour, or half the table's HourlyRate when there is no room
            // price; for example, an HourlyRate of 30 gives 15 per half hour.
            double activeRoomFee = 0;
            double activeProductFee = 0;

            // Orders still open count toward OpenCount alongside the settled ones.
            int activeOpenCount = activeOrders.Count;

            foreach (var o in activeOrders)
            {
                // 计算房间费（按半小时向上取整，包间与散台通用）
                double halfHourPrice = (double)(o.PricePerHalfHour ?? 0);
                // StartTime is read back as text; if it fails to parse, that order adds no room
                // fee, but its products and deposit still count.
                if (DateTime.TryParse((string)o.StartTime, out DateTime startTime))
                {
                    // Elapsed time is billed in started half hours up to the current clock. For
                    // example, 1 hour 10 minutes is 1.167 hours; doubled that is 2.33, rounded up
                    // to 3 half hours, so at 20 per half hour the order adds 60. The figure
                    // changes with each call.
                    double totalHalfHours = Math.Ceiling((DateTime.Now - startTime).TotalHours * 2);
                    activeRoomFee += totalHalfHours * halfHourPrice;
                }
                
                // 计算进行中订单的商品费（排除退回和赠送）
                var itemsTotal = conn.QueryFirstOrDefault<double?>(
                    "SELECT COALESCE(SUM(Price * Quantity), 0) FROM OrderItems WHERE OrderId = @OrderId AND IsReturned = 0 AND IsGift = 0",
                    new { OrderId = (int)o.Id });
                // Each open order costs one extra query. Returned or gift lines add nothing, and
                // the nullable result covers an empty SUM.
                activeProductFee += itemsTotal ?? 0;
            }

            // 合并结算订单和进行中订单的数据
            var totalRoomFee = (result?.TotalRoomFee ?? 0) + activeRoomFee;
            // Settled orders contribute their stored RoomFee and ProductFee; open orders
            // contribute the live estimates computed above.
            var totalProductFee = (result?.TotalProductFee ?? 0) + activeProductFee;

            // Open orders add their current Deposit, and a null Deposit counts as zero.
            var totalDeposit = (result?.TotalDeposit ?? 0) + activeOrders.Sum(o => (double)(o.Deposit ?? 0));

            // 单次扣状态批量查询所有订单ID后合并处理（包含进行中和结算订单）
            var allOrderIds = new List<int>();
            // The Id list mixes open and settled orders from the same range, so the extra-deposit
            // query below runs once for both.
            allOrderIds.AddRange(activeOrders.Select(o => (int)o.Id));

            // Repeats the filter of the first query, so these Ids match exactly the settled rows
            // summed there.
            var checkoutOrderIdRows = conn.Query<int>(
                "SELECT Id FROM Orders WHERE StartTime >= @Start AND StartTime <= @End AND Status = 2",
                new { Start = startStr, End = endStr }).ToList();
            allOrderIds.AddRange(checkoutOrderIdRows);

            // Both stay zero when the range holds no orders, since the deposit query is then
            // skipped.
            double totalDepositExtra = 0;
            long depositExtraCount = 0;
            if (allOrderIds.Count > 0)
            {
                // Dapper expands the list into one parameter per Id for the IN clause. The single
                // row returns the sum of Amount and the count of OrderDeposits rows for those
                // orders.
                var depositOverage = conn.QueryFirstOrDefault<dynamic>(
                    "SELECT CAST(COALESCE(SUM(Amount), 0) AS REAL) AS TotalAmount, COUNT(*) AS TotalCount FROM OrderDeposits WHERE OrderId IN @OrderIds",
                    new { OrderIds = allOrderIds });
                if (depositOverage != null)
                {
                    totalDepositExtra = (double)(depositOverage.TotalAmount ?? 0);
                    // SQLite returns COUNT as a 64-bit integer, hence the cast to long.
                    depositExtraCount = (long)depositOverage.TotalCount;
                }
            }

            // 查询散客账单总额
            var retailTotal = conn.QueryFirstOrDefault<double>(
                "SELECT CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) FROM RetailOrders WHERE CreatedAt >= @Start AND CreatedAt <= @End",
                new { Start = startStr, End = endStr });

            // 查询整单折扣总金额
            var totalDiscount = conn.QueryFirstOrDefault<double>(
                "SELECT CAST(COALESCE(SUM(Discount), 0) AS REAL) FROM Orders WHERE StartTime >= @Start AND StartTime <= @End AND Status = 2 AND IFNULL(Discount, 0) > 0",
                new { Start = startStr, End = endStr });

            // Retail sales are chosen by CreatedAt in the same range, and discounts come only from
            // settled orders. TotalConsumption adds retail to room and product fees without
            // subtracting the discount. CheckoutAmount is settled TotalAmount plus retail minus
            // discount, so 500, 80 and 30 give 550. CheckoutCount holds the settled count alone,
            // while OpenCount also includes open orders.
            return new RevenueStat
            {
                OpenCount = (result?.OpenCount ?? 0) + activeOpenCount,
                TotalDeposit = totalDeposit,
                TotalDepositExtra = totalDepositExtra,
                DepositExtraCount = depositExtraCount,
                TotalRoomFee = totalRoomFee,
                TotalProductFee = totalProductFee,
                TotalRetailAmount = retailTotal,
                TotalDiscount = totalDiscount,
                TotalConsumption = totalRoomFee + totalProductFee + retailTotal,
                CheckoutCount = result?.OpenCount ?? 0,
                CheckoutAmount = (result?.CheckoutAmount ?? 0) + retailTotal - totalDiscount
            };
        }

        /// <summary>
        /// 获取每日开台数量明细
        /// </summary>
        public List<DailyOpenStat> GetDailyOpenCount(DateTime startDate, DateTime endDate)
        {
            // Returns one row per calendar day that had an order start, or a settled order end,
            // inside the range.
            using var conn = _db.GetConnection();

            // The union lists every day in the table that has a start or a settled end. The two
            // joins supply counts and settled totals limited to the time range, and the outer
            // WHERE trims days to the date range. Days where both joins are null are dropped.
            // Settled amounts land on the EndTime day, so a day with only checkouts shows
            // OpenCount 0.
            var sql = @"
                    SELECT 
                        d.StatDate,
                        CAST(COALESCE(o1.OpenCount, 0) AS REAL) AS OpenCount,
                        CAST(COALESCE(o2.CheckoutAmount, 0) AS REAL) AS CheckoutAmount
                    FROM (
                        SELECT DISTINCT DATE(StartTime) AS StatDate FROM Orders
                        UNION
                        SELECT DISTINCT DATE(EndTime) AS StatDate FROM Orders WHERE Status = 2
                    ) d
                    LEFT JOIN (
                        SELECT DATE(StartTime) AS StatDate, COUNT(*) AS OpenCount
                        FROM Orders 
                        WHERE StartTime >= @Start AND StartTime <= @End
                        GROUP BY DATE(StartTime)
                    ) o1 ON d.StatDate = o1.StatDate
                    LEFT JOIN (
                        SELECT DATE(EndTime) AS StatDate, CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) AS CheckoutAmount
                        FROM Orders 
                        WHERE Status = 2 AND EndTime >= @Start AND EndTime <= @End
                        GROUP BY DATE(EndTime)
                    ) o2 ON d.StatDate = o2.StatDate
                    WHERE d.StatDate >= @StartDate AND d.StatDate <= @EndDate
                      AND (o1.OpenCount IS NOT NULL OR o2.CheckoutAmount IS NOT NULL)
                    ORDER BY d.StatDate";

            // StartDate and EndDate are bare yyyy-MM-dd strings because they are compared with
            // DATE() output. Start and End are full timestamps compared with StartTime and
            // EndTime.
            var list = conn.Query<DailyOpenStat>(sql, 
                new { 
                    Start = startDate.ToString("yyyy-MM-dd 00:00:00"), 
                    End = endDate.ToString("yyyy-MM-dd 23:59:59"),
                    StartDate = startDate.ToString("yyyy-MM-dd"),
                    EndDate = endDate.ToString("yyyy-MM-dd")
                }).ToList();

            // 查询每日零售账单总额
            var retailSql = @"
                    SELECT DATE(CreatedAt) AS StatDate, 
                           CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) AS Amount
                    FROM RetailOrders 
                    WHERE CreatedAt >= @Start AND CreatedAt <= @End
                    GROUP BY DATE(CreatedAt)";
            
            // DATE() yields yyyy-MM-dd text, the same form as StatDate, so the two match as
            // dictionary keys. GROUP BY leaves one row per day, so ToDictionary meets no duplicate
            // key.
            var retailByDate = conn.Query<dynamic>(retailSql, new 
            { 
                Start = startDate.ToString("yyyy-MM-dd 00:00:00"), 
                End = endDate.ToString("yyyy-MM-dd 23:59:59") 
            }).ToDictionary(r => (string)r.StatDate, r => (double)r.Amount);

            // 合并数据
            foreach (var stat in list)
            {
                // Retail totals only add to days already in the list; a day with retail sales but
                // no order activity gets no row here.
                if (retailByDate.ContainsKey(stat.StatDate))
                {
                    stat.CheckoutAmount += retailByDate[stat.StatDate];
                }
            }

            // Rows keep the SQL's ORDER BY, since the merge only changes amounts in place.
            return list;
        }

        #endregion

        #region 按账单时间统计

        /// <summary>
        /// 获取指定日期范围的营收统计（按账单时间/结账时间）
        /// </summary>
        public RevenueStat GetRevenueByCheckoutTime(DateTime startDate, DateTime endDate)
        {
            // Uses the same connection handling as the open-time report, but picks orders by
            // EndTime with Status 2 only, so open orders never appear.
            using var conn = _db.GetConnection();

            var startStr = startDate.ToString("yyyy-MM-dd 00:00:00");
            var endStr = endDate.ToString("yyyy-MM-dd 23:59:59");

            // The aliases CheckoutCount and TotalConsumption map onto RevenueStat here, whereas
            // the open-time query fills OpenCount and CheckoutAmount.
            var sql = @"
                    SELECT 
                        COUNT(*) AS CheckoutCount,
                        CAST(COALESCE(SUM(Deposit), 0) AS REAL) AS TotalDeposit,
                        CAST(COALESCE(SUM(RoomFee), 0) AS REAL) AS TotalRoomFee,
                        CAST(COALESCE(SUM(ProductFee), 0) AS REAL) AS TotalProductFee,
                        CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) AS TotalConsumption
                    FROM Orders 
                    WHERE Status = 2 AND EndTime >= @Start AND EndTime <= @End";

            var result = conn.QueryFirstOrDefault<RevenueStat>(sql, 
                new { Start = startStr, End = endStr });

            // The fallback keeps the member reads below from failing if no row comes back.
            if (result == null)
                result = new RevenueStat();

            // 单次统一扣状态批量查询
            var allOrderIds = conn.Query<int>(
                "SELECT Id FROM Orders WHERE Status = 2 AND EndTime >= @Start AND EndTime <= @End",
                new { Start = startStr, End = endStr }).ToList();

            // The Ids come from the same filter as the totals, so extra deposits are counted for
            // exactly the summed orders. With no Ids, the query is skipped and both values stay
            // zero.
            double totalDepositExtra = 0;
            long depositExtraCount = 0;
            if (allOrderIds.Count > 0)
            {
                var depositOverage = conn.QueryFirstOrDefault<dynamic>(
                    "SELECT CAST(COALESCE(SUM(Amount), 0) AS REAL) AS TotalAmount, COUNT(*) AS TotalCount FROM OrderDeposits WHERE OrderId IN @OrderIds",
                    new { OrderIds = allOrderIds });
                if (depositOverage != null)
                {
                    totalDepositExtra = (double)(depositOverage.TotalAmount ?? 0);
                    depositExtraCount = (long)depositOverage.TotalCount;
                }
            }

            // 查询散客账单总额
            var retailTotal = conn.QueryFirstOrDefault<double>(
                "SELECT CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) FROM RetailOrders WHERE CreatedAt >= @Start AND CreatedAt <= @End",
                new { Start = startStr, End = endStr });

            // 查询整单折扣总金额
            var totalDiscount = conn.QueryFirstOrDefault<double>(
                "SELECT CAST(COALESCE(SUM(Discount), 0) AS REAL) FROM Orders WHERE Status = 2 AND EndTime >= @Start AND EndTime <= @End AND IFNULL(Discount, 0) > 0",
                new { Start = startStr, End = endStr });

            // Retail sales are still picked by CreatedAt, and discounts by EndTime. CheckoutAmount
            // subtracts the discount while TotalConsumption does not, so 500 settled, 80 retail
            // and 30 discount give 580 and 550.
            return new RevenueStat
            {
                OpenCount = 0, // 按账单时间统计时不统计开台数量
                TotalDeposit = result.TotalDeposit,
                TotalDepositExtra = totalDepositExtra,
                DepositExtraCount = depositExtraCount,
                TotalRoomFee = result.TotalRoomFee,
                TotalProductFee = result.TotalProductFee,
                TotalRetailAmount = retailTotal,
                TotalDiscount = totalDiscount,
                TotalConsumption = result.TotalConsumption + retailTotal,
                CheckoutCount = result.CheckoutCount,
                CheckoutAmount = result.TotalConsumption + retailTotal - totalDiscount
            };
        }

        /// <summary>
        /// 获取每日账单金额明细（按账单时间）
        /// </summary>
        public List<DailyCheckoutStat> GetDailyCheckoutAmount(DateTime startDate, DateTime endDate)
        {
            // Builds one row per day of settled checkouts, then merges retail sales by day,
            // including days that have retail sales only.
            using var conn = _db.GetConnection();

            // Discounts are summed per day, and CheckoutAmount is computed in SQL as the day's
            // TotalAmount minus its Discount.
            var sql = @"
                    SELECT 
                        DATE(EndTime) AS StatDate,
                        COUNT(*) AS CheckoutCount,
                        COALESCE(SUM(TotalAmount), 0) AS TotalConsumption,
                        COALESCE(SUM(Discount), 0) AS TotalDiscount,
                        COALESCE(SUM(TotalAmount), 0) - COALESCE(SUM(Discount), 0) AS CheckoutAmount
                    FROM Orders 
                    WHERE Status = 2 AND EndTime >= @Start AND EndTime <= @End
                    GROUP BY DATE(EndTime)
                    ORDER BY DATE(EndTime)";

            // Only Start and End are passed, since the filter compares full EndTime timestamps
            // before grouping by date.
            var list = conn.Query<DailyCheckoutStat>(sql, 
                new { 
                    Start = startDate.ToString("yyyy-MM-dd 00:00:00"), 
                    End = endDate.ToString("yyyy-MM-dd 23:59:59") 
                }).ToList();

            // 查询每日零售账单总额和笔数
            var retailSql = @"
                    SELECT DATE(CreatedAt) AS StatDate, 
                           CAST(COALESCE(SUM(TotalAmount), 0) AS REAL) AS Amount,
                           COUNT(*) AS RetailCount
                    FROM RetailOrders 
                    WHERE CreatedAt >= @Start AND CreatedAt <= @End
                    GROUP BY DATE(CreatedAt)";
            
            // Each day maps to its retail amount and count; the count is read as long, matching
            // SQLite's 64-bit integers.
            var retailByDate = conn.Query<dynamic>(retailSql, new 
            { 
                Start = startDate.ToString("yyyy-MM-dd 00:00:00"), 
                End = endDate.ToString("yyyy-MM-dd 23:59:59") 
            }).ToDictionary(r => (string)r.StatDate, r => new { Amount = (double)r.Amount, Count = (long)r.RetailCount });

            // 合并数据
            foreach (var stat in list)
            {
                // On a day with both kinds of activity, the retail amount is added to consumption
                // and checkout amount, and the retail count to the checkout count; the discount is
                // left unchanged. For example, 3 checkouts worth 400 with a 20 discount, plus 2
                // retail sales worth 50, become 5 checkouts, consumption 450 and checkout amount
                // 430.
                if (retailByDate.ContainsKey(stat.StatDate))
                {
                    stat.TotalConsumption += retailByDate[stat.StatDate].Amount;
                    stat.CheckoutAmount += retailByDate[stat.StatDate].Amount;
                    stat.CheckoutCount += retailByDate[stat.StatDate].Count;
                }
            }

            // 如果有零售数据但日期没有对应包间，也要添加
            var existingDates = new HashSet<string>(list.Select(r => r.StatDate));
            // Retail-only days are appended with zero discount, so their consumption and checkout
            // amount are equal.
            foreach (var kvp in retailByDate)
            {
                if (!existingDates.Contains(kvp.Key))
                {
                    // Appended rows land at the end of the list. The final sort by StatDate text
                    // restores date order, because yyyy-MM-dd sorts correctly as a string.
                    list.Add(new DailyCheckoutStat
                    {
                        StatDate = kvp.Key,
                        CheckoutCount = kvp.Value.Count,
                        TotalConsumption = kvp.Value.Amount,
                        TotalDiscount = 0,
                        CheckoutAmount = kvp.Value.Amount
                    });
                }
            }

            // 按日期排序
            return list.OrderBy(r => r.StatDate).ToList();
        }

        #endregion

        #region 商品进销存统计

        /// <summary>
        /// 商品进销存统计
        /// </summary>
        public List<ProductInventoryReport> GetProductInventoryReport(DateTime startDate, DateTime endDate, int? productId = null)
        {
            // Returns one row per product with Status 1, combining its current stock with its
            // movements inside the range.
            using var conn = _db.GetConnection();

            // Each movement source is grouped by ProductId in its own subquery before joining, so
            // a product with many lines still yields one row. Stock-in and stock-out count only
            // orders with Status 1. Sales count non-returned OrderItems lines by their CreatedAt,
            // with gift lines adding zero to both quantity and amount. A product with no movement
            // gets zeros from COALESCE.
            var sql = @"
                    SELECT 
                        p.Id AS ProductId,
                        p.Name AS ProductName,
                        p.ShortCode,
                        p.Barcode,
                        pc.Name AS CategoryName,
                        p.Price,
                        p.Cost,
                        p.Stock AS CurrentStock,
                        CAST(COALESCE(si.InQty, 0) AS REAL) AS StockInQty,
                        CAST(COALESCE(si.InAmount, 0) AS REAL) AS StockInAmount,
                        CAST(COALESCE(so.OutQty, 0) AS REAL) AS StockOutQty,
                        CAST(COALESCE(so.OutAmount, 0) AS REAL) AS StockOutAmount,
                        CAST(COALESCE(oi.SaleQty, 0) AS REAL) AS SaleQty,
                        CAST(COALESCE(oi.SaleAmount, 0) AS REAL) AS SaleAmount
                    FROM Products p
                    LEFT JOIN ProductCategories pc ON p.CategoryId = pc.Id
                    LEFT JOIN (
                        SELECT sii.ProductId, 
                               CAST(SUM(sii.Quantity) AS REAL) AS InQty, 
                               CAST(SUM(sii.Quantity * sii.Price) AS REAL) AS InAmount
                        FROM StockInOrderItems sii
                        INNER JOIN StockInOrders sio ON sio.Id = sii.StockInOrderId
                        WHERE sio.Status = 1 AND sio.CreateTime >= @Start AND sio.CreateTime <= @End
                        GROUP BY sii.ProductId
                    ) si ON si.ProductId = p.Id
                    LEFT JOIN (
                        SELECT soi.ProductId, 
                               CAST(SUM(soi.Quantity) AS REAL) AS OutQty, 
                               CAST(SUM(soi.Quantity * soi.Price) AS REAL) AS OutAmount
                        FROM StockOutOrderItems soi
                        INNER JOIN StockOutOrders soo ON soo.Id = soi.StockOutOrderId
                        WHERE soo.Status = 1 AND soo.CreateTime >= @Start AND soo.CreateTime <= @End
                        GROUP BY soi.ProductId
                    ) so ON so.ProductId = p.Id
                    LEFT JOIN (
                        SELECT oim.ProductId,
                               CAST(SUM(CASE WHEN oim.IsGift = 0 THEN oim.Quantity ELSE 0 END) AS REAL) AS SaleQty,
                               CAST(SUM(CASE WHEN oim.IsGift = 0 THEN oim.Price * oim.Quantity ELSE 0 END) AS REAL) AS SaleAmount
                        FROM OrderItems oim
                        INNER JOIN Orders o ON o.Id = oim.OrderId
                        WHERE oim.IsReturned = 0 AND oim.CreatedAt >= @Start AND oim.CreatedAt <= @End
                        GROUP BY oim.ProductId
                    ) oi ON oi.ProductId = p.Id
                    WHERE p.Status = 1";

            // The product filter is appended after the main WHERE; without it, every active
            // product is listed.
            if (productId.HasValue)
            {
                sql += " AND p.Id = @ProductId";
            }

            // Products without a category have a null category name, and SQLite's ascending order
            // places them ahead of named ones.
            sql += " ORDER BY pc.Name, p.Name";

            // ProductId is always passed, but it only matters when the filter above was appended.
            var list = conn.Query<ProductInventoryReport>(sql, 
                new 
                { 
                    Start = startDate.ToString("yyyy-MM-dd 00:00:00"), 
                    End = endDate.ToString("yyyy-MM-dd 23:59:59"),
                    ProductId = productId
                }).ToList();

            return list;
        }

        /// <summary>
        /// 商品进销存明细统计
        /// </summary>
        public List<StockDetailReport> GetStockDetailReport(
            DateTime startDate, DateTime endDate, int? productId = null, string orderType = "all")
        {
            // Gathers movement lines from up to seven sources into one list sorted newest first.
            // Each source runs in its own try block.
            using var conn = _db.GetConnection();

            // result collects rows from every source that succeeds; errors holds one message per
            // source that threw.
            var result = new List<StockDetailReport>();
            var errors = new List<string>();
            // One parameter object serves all queries; ProductId rides along even when null and is
            // referenced only by the optional filters.
            var parameters = new 
            { 
                Start = startDate.ToString("yyyy-MM-dd 00:00:00"), 
                End = endDate.ToString("yyyy-MM-dd 23:59:59"),
                ProductId = productId
            };

            // The two flags record whether OrderItems has the exchange columns. A LIMIT 0 select
            // reads no rows but still fails when the column is missing, which leaves the flag
            // false.
            bool hasExchangedFromItemId = false;
            bool hasExchangedFromProductName = false;
            try
            {
                conn.Execute("SELECT ExchangedFromItemId FROM OrderItems LIMIT 0");
                hasExchangedFromItemId = true;
            }
            catch { }
            try
            {
                conn.Execute("SELECT ExchangedFromProductName FROM OrderItems LIMIT 0");
                hasExchangedFromProductName = true;
            }
            catch { }

            // exchangeReturnFilter keeps only items not created by an exchange, using whichever
            // columns exist. With neither column it is empty and keeps every item.
            string exchangeReturnFilter = hasExchangedFromProductName ? " AND (oi.ExchangedFromProductName IS NULL OR oi.ExchangedFromProductName = '')" : "";
            if (hasExchangedFromItemId) exchangeReturnFilter += " AND IFNULL(oi.ExchangedFromItemId, 0) = 0";

            // exchangeOutFilter selects the items an exchange created, preferring
            // ExchangedFromProductName. With neither column it becomes 1=0, so the exchange query
            // matches nothing.
            string exchangeOutFilter = hasExchangedFromProductName ? " oi.ExchangedFromProductName IS NOT NULL AND oi.ExchangedFromProductName != ''" :
                (hasExchangedFromItemId ? " IFNULL(oi.ExchangedFromItemId, 0) > 0" : " 1=0");

            // A returned item is labelled 换货退回 when another item names it in ExchangedFromItemId,
            // and 包间退货 otherwise. Without that column, every returned item gets the second label.
            string roomReturnSourceType = hasExchangedFromItemId
                ? "CASE WHEN EXISTS (SELECT 1 FROM OrderItems sub WHERE sub.ExchangedFromItemId = oi.Id) \r\n                         THEN '换货退回' ELSE '包间退货' END"
                : "'包间退货'";
            // The order number prefix follows the same test as the label and is followed by the
            // order Id.
            string roomReturnOrderNo = hasExchangedFromItemId
                ? "CASE WHEN EXISTS (SELECT 1 FROM OrderItems sub WHERE sub.ExchangedFromItemId = oi.Id) \r\n                         THEN 'BJHH' || o.Id ELSE 'BJTH' || o.Id END"
                : "'BJTH' || o.Id";

            // 1. 入库类别 - 采购入库
            if (orderType == "all" || orderType == "in" || orderType == "return" || orderType == "exchange")
            {
                // The outer check also admits "return" and "exchange", but stock-in rows are
                // wanted only for "all" and "in". Any orderType other than the five tested values
                // runs no query and returns an empty list.
                if (orderType == "all" || orderType == "in") try
                {
                    // Stock-in rows carry each order's own Status and are not filtered on it.
                    var stockInSql = @"
                            SELECT '入库' AS Type, '采购入库' AS SourceType, sio.OrderNo, sio.CreateTime, sio.Status, sio.OperatorName,
                                   sii.ProductId, sii.ProductName, sii.ShortCode, sii.Barcode,
                                   sii.Price AS UnitPrice, sii.Quantity,
                                   sii.Quantity * sii.Price AS TotalAmount
                            FROM StockInOrderItems sii
                            INNER JOIN StockInOrders sio ON sio.Id = sii.StockInOrderId
                            WHERE sio.CreateTime >= @Start AND sio.CreateTime <= @End";
                    if (productId.HasValue) stockInSql += " AND sii.ProductId = @ProductId";
                    // This ORDER BY is overridden by the final sort on CreateTime.
                    stockInSql += " ORDER BY sio.CreateTime DESC";
                    var sources = conn.Query<StockDetailReport>(stockInSql, parameters).ToList();
                    result.AddRange(sources);
                }
                catch (Exception ex)
                {
                    // A failing source is recorded, and the remaining sources still run.
                    errors.Add("入库查询失败: " + ex.Message);
                }

                // 2. 入库类别 - 包间退货 (非换货回退)
                if (orderType == "all" || orderType == "return" || orderType == "exchange")
                {
                    try
                    {
                        // Returned room items are dated by UpdatedAt rather than CreatedAt when
                        // checked against the range.
                        var roomReturnSql = @"
                                SELECT '入库' AS Type, 
                                       " + roomReturnSourceType + @" AS SourceType, 
                                       " + roomReturnOrderNo + @" AS OrderNo, 
                                       oi.UpdatedAt AS CreateTime, 1 AS Status, o.OperatorName,
                                       oi.ProductId, oi.ProductName, p.ShortCode, p.Barcode,
                                       oi.Price AS UnitPrice, oi.Quantity,
                                       oi.Price * oi.Quantity AS TotalAmount
                                FROM OrderItems oi
                                INNER JOIN Orders o ON o.Id = oi.OrderId
                                LEFT JOIN Products p ON p.Id = oi.ProductId
                                WHERE oi.IsReturned = 1" + exchangeReturnFilter + @"
                                      AND oi.UpdatedAt >= @Start AND oi.UpdatedAt <= @End";
                        if (productId.HasValue) roomReturnSql += " AND oi.ProductId = @ProductId";
                        var sources = conn.Query<StockDetailReport>(roomReturnSql, parameters).ToList();
                        // For "exchange", only exchange returns are kept. The filter runs in
                        // memory because the label is computed in the SQL.
                        if (orderType == "exchange") sources.RemoveAll(s => s.SourceType != "换货退回");
                        result.AddRange(sources);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("包间退货查询失败: " + ex.Message);
                    }
                }

                // 3. 入库类别 - 零售退货
                if (orderType == "all" || orderType == "return")
                {
                    try
                    {
                        // Retail returns are likewise dated by the item's UpdatedAt.
                        var retailReturnSql = @"
                                SELECT '入库' AS Type, '零售退货' AS SourceType, 'LSTH' || ro.Id AS OrderNo, roi.UpdatedAt AS CreateTime, 1 AS Status, ro.OperatorName,
                                       roi.ProductId, roi.ProductName, p.ShortCode, p.Barcode,
                                       roi.Price AS UnitPrice, roi.Quantity,
                                       roi.Price * roi.Quantity AS TotalAmount
                                FROM RetailOrderItems roi
                                INNER JOIN RetailOrders ro ON ro.Id = roi.RetailOrderId
                                LEFT JOIN Products p ON p.Id = roi.ProductId
                                WHERE roi.IsReturned = 1
                                      AND roi.UpdatedAt >= @Start AND roi.UpdatedAt <= @End";
                        if (productId.HasValue) retailReturnSql += " AND roi.ProductId = @ProductId";
                        var sources = conn.Query<StockDetailReport>(retailReturnSql, parameters).ToList();
                        result.AddRange(sources);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("零售退货查询失败: " + ex.Message);
                    }
                }
            }

            // 出库类别
            if (orderType == "all" || orderType == "out" || orderType == "exchange")
            {
                // 1. 出库类别 - 手动出库
                if (orderType == "all" || orderType == "out")
                {
                    try
                    {
                        // Manual stock-out lines include orders of every Status.
                        var manualOutSql = @"
                                SELECT '出库' AS Type, '手动出库' AS SourceType, soo.OrderNo, soo.CreateTime, soo.Status, soo.OperatorName,
                                       soi.ProductId, soi.ProductName, soi.ShortCode, soi.Barcode,
                                       soi.Price AS UnitPrice, soi.Quantity,
                                       soi.Quantity * soi.Price AS TotalAmount
                                FROM StockOutOrderItems soi
                                INNER JOIN StockOutOrders soo ON soo.Id = soi.StockOutOrderId
                                WHERE soo.CreateTime >= @Start AND soo.CreateTime <= @End";
                        if (productId.HasValue) manualOutSql += " AND soi.ProductId = @ProductId";
                        var sources = conn.Query<StockDetailReport>(manualOutSql, parameters).ToList();
                        result.AddRange(sources);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("手动出库查询失败: " + ex.Message);
                    }
                }

                // 2. 出库类别 - 包间销售
                if (orderType == "all" || orderType == "out")
                {
                    try
                    {
                        // Room sales skip gifts and exchange-created items but keep returned
                        // lines. A returned item therefore appears here as outbound and again
                        // under room returns as inbound.
                        var roomOutSql = @"
                                SELECT '出库' AS Type, '包间' AS SourceType, 'BJ' || o.Id AS OrderNo, oi.CreatedAt AS CreateTime, 1 AS Status, o.OperatorName,
                                       oi.ProductId, oi.ProductName, p.ShortCode, p.Barcode,
                                       oi.Price AS UnitPrice, oi.Quantity,
                                       oi.Price * oi.Quantity AS TotalAmount
                                FROM OrderItems oi
                                INNER JOIN Orders o ON o.Id = oi.OrderId
                                LEFT JOIN Products p ON p.Id = oi.ProductId
                                WHERE oi.IsGift = 0" + exchangeReturnFilter + @"
                                      AND oi.CreatedAt >= @Start AND oi.CreatedAt <= @End";
                        if (productId.HasValue) roomOutSql += " AND oi.ProductId = @ProductId";
                        var sources = conn.Query<StockDetailReport>(roomOutSql, parameters).ToList();
                        result.AddRange(sources);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("包间销售查询失败: " + ex.Message);
                    }
                }

                // 3. 出库类别 - 零售销售
                if (orderType == "all" || orderType == "out")
                {
                    try
                    {
                        // Retail sales are dated by the retail order's CreatedAt, and returned
                        // lines are left out.
                        var retailOutSql = @"
                                SELECT '出库' AS Type, '零售' AS SourceType, 'LS' || ro.Id AS OrderNo, ro.CreatedAt AS CreateTime, 1 AS Status, ro.OperatorName,
                                       roi.ProductId, roi.ProductName, p.ShortCode, p.Barcode,
                                       roi.Price AS UnitPrice, roi.Quantity,
                                       roi.Price * roi.Quantity AS TotalAmount
                                FROM RetailOrderItems roi
                                INNER JOIN RetailOrders ro ON ro.Id = roi.RetailOrderId
                                LEFT JOIN Products p ON p.Id = roi.ProductId
                                WHERE roi.IsReturned = 0
                                      AND ro.CreatedAt >= @Start AND ro.CreatedAt <= @End";
                        if (productId.HasValue) retailOutSql += " AND roi.ProductId = @ProductId";
                        var sources = conn.Query<StockDetailReport>(retailOutSql, parameters).ToList();
                        result.AddRange(sources);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("零售查询失败: " + ex.Message);
                    }
                }

                // 4. 出库类别 - 换货
                if (orderType == "all" || orderType == "exchange")
                {
                    try
                    {
                        // Remark carries the name of the product given up in the exchange when
                        // that column exists, and an empty string otherwise.
                        var exchangeSql = @"
                                SELECT '出库' AS Type, '换货' AS SourceType, 'BJHC' || o.Id AS OrderNo, oi.CreatedAt AS CreateTime, 1 AS Status, o.OperatorName,
                                       oi.ProductId, oi.ProductName, p.ShortCode, p.Barcode,
                                       oi.Price AS UnitPrice, oi.Quantity,
                                       oi.Price * oi.Quantity AS TotalAmount,
                                       " + (hasExchangedFromProductName ? "oi.ExchangedFromProductName" : "''") + @" AS Remark
                                FROM OrderItems oi
                                INNER JOIN Orders o ON o.Id = oi.OrderId
                                LEFT JOIN Products p ON p.Id = oi.ProductId
                                WHERE " + exchangeOutFilter + @"
                                      AND oi.CreatedAt >= @Start AND oi.CreatedAt <= @End";
                        if (productId.HasValue) exchangeSql += " AND oi.ProductId = @ProductId";
                        var sources = conn.Query<StockDetailReport>(exchangeSql, parameters).ToList();
                        result.AddRange(sources);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("换货出库查询失败: " + ex.Message);
                    }
                }
            }

            // Errors are dropped whenever at least one row was found. The exception, with each
            // message on its own line, is thrown only when nothing came back. A range with no
            // movements and no failures returns an empty list.
            if (errors.Count > 0 && result.Count == 0)
            {
                throw new Exception(string.Join("\n", errors));
            }

            // Rows from all sources are merged newest first by CreateTime.
            return result.OrderByDescending(x => x.CreateTime).ToList();
        }

        /// <summary>
        /// 获取所有商品列表（用于筛选下拉框）
        /// </summary>
        public List<ProductSelectItem> GetAllProducts()
        {
            // Lists products with Status 1, ordered by name, for a product selection list.
            using var conn = _db.GetConnection();
            var sql = "SELECT Id, Name, ShortCode, Barcode FROM Products WHERE Status = 1 ORDER BY Name";
            return conn.Query<ProductSelectItem>(sql).ToList();
        }

        #endregion
    }
}
