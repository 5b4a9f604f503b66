/*
 * Keeps room orders and retail sales in a SQLite database through Dapper, and each method opens
 * and disposes its own connection from DatabaseService. A room order is opened with a deposit and
 * can then take item rows, pauses and room transfers. Checkout recomputes the room fee from the
 * start time, the paused seconds and the transfer data, then writes status 2. Each add, return,
 * gift or exchange of an item rewrites the order's ProductFee from its item rows and adjusts
 * product stock where ManageStock is 1. Refunds, checkout and pauses write to OperationLogs
 * through a helper that swallows its own errors, and the report queries return at most the newest
 * 500 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    public class OrderService
    {
        /// <summary>
        /// The only state the service holds. Since no connection is kept between calls, a method
        /// that calls another public method here uses a second, separate connection.
        /// </summary>
        private readonly DatabaseService _db;

        public OrderService(DatabaseService db)
        {
            _db = db;
        }

        // ==================== 开台相关 ====================

        /// <summary>
        /// 创建订单（开台）
        /// </summary>
        public int CreateOrder(int roomId, string roomNumber, decimal deposit, string userId, 
            string depositPaymentMethod = "现金", string paymentOrderNo = "", string yeepayOrderNo = "")
        {
            // Every timestamp is stored as text in this one format. Because of that, the plain
            // string comparisons in the report queries sort and filter in time order.
            var now = DateTime.Now;
            var nowStr = now.ToString("yyyy-MM-dd HH:mm:ss");

            using var conn = _db.GetConnection();
            // The room id and number are written to both the Room and Table columns. OperatorId is
            // fixed at 1, and OperatorName falls back to "管理员" when userId is null. Deposit and
            // InitialDeposit start out equal, TotalAmount starts at 0 and Status starts at 1,
            // which is one of the two states GetActiveOrderByRoomId treats as open.
            conn.Execute(@"
                    INSERT INTO Orders (TableId, TableNumber, RoomId, RoomNumber, UserId, OperatorId, OperatorName, Deposit, InitialDeposit, DepositPaymentMethod, PaymentOrderNo, YeepayOrderNo, TotalAmount, StartTime, Status, CreatedAt, UpdatedAt)
                    VALUES (@TableId, @TableNumber, @RoomId, @RoomNumber, @UserId, 1, @OperatorName, @Deposit, @InitialDeposit, @DepositPaymentMethod, @PaymentOrderNo, @YeepayOrderNo, 0, @StartTime, 1, @CreatedAt, @UpdatedAt)",
                new { TableId = roomId, TableNumber = roomNumber, RoomId = roomId, RoomNumber = roomNumber, UserId = userId, OperatorName = userId ?? "管理员", Deposit = deposit, InitialDeposit = deposit, DepositPaymentMethod = depositPaymentMethod, PaymentOrderNo = paymentOrderNo, YeepayOrderNo = yeepayOrderNo, StartTime = nowStr, CreatedAt = nowStr, UpdatedAt = nowStr });
            
            // SQLite tracks the last inserted row id per connection, so this must run on the same
            // connection as the INSERT above.
            return conn.QueryFirstOrDefault<int>("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// 根据订单ID查询订单
        /// </summary>
        public Order GetOrderById(int orderId)
        {
            using var conn = _db.GetConnection();
            // Returns null when no order has this id. Callers such as TogglePause and
            // CalculateRoomFee check for that and stop.
            return conn.QueryFirstOrDefault<Order>(@"
                    SELECT * FROM Orders WHERE Id = @OrderId",
                new { OrderId = orderId });
        }

        /// <summary>
        /// 根据包间ID查询未结算订单
        /// </summary>
        public Order GetActiveOrderByRoomId(int roomId, string roomNumber = null)
        {
            using var conn = _db.GetConnection();
            // The newest open order (status 0 or 1) for the room id wins. Only when none is found
            // and a number is given does it try the number against both RoomNumber and
            // TableNumber.
            var order = conn.QueryFirstOrDefault<Order>(@"
                    SELECT * FROM Orders WHERE RoomId = @RoomId AND Status IN (0, 1) 
                    ORDER BY Id DESC LIMIT 1", new { RoomId = roomId });
            if (order == null && !string.IsNullOrEmpty(roomNumber))
            {
                order = conn.QueryFirstOrDefault<Order>(@"
                        SELECT * FROM Orders WHERE (RoomNumber = @RoomNumber OR TableNumber = @RoomNumber) AND Status IN (0, 1) 
                        ORDER BY Id DESC LIMIT 1", new { RoomNumber = roomNumber });
            }
            return order;
        }

        /// <summary>
        /// 查询订单的商品明细
        /// </summary>
        public List<OrderItem> GetOrderItems(int orderId)
        {
            using var conn = _db.GetConnection();
            // Returned rows are left out, but gifted rows are kept.
            return conn.Query<OrderItem>(@"
                    SELECT * FROM OrderItems WHERE OrderId = @OrderId AND IsReturned = 0",
                new { OrderId = orderId }).ToList();
        }

        // ==================== 结算相关 ====================

        /// <summary>
        /// 记录退款成功 - 更新数据库但不结算
        /// </summary>
        public bool RecordRefundSuccess(int orderId, decimal amount, string refundNo)
        {
            // A non-positive id or amount returns false before any database work is done.
            if (orderId <= 0 || amount <= 0)
                return false;

            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using var conn = _db.GetConnection();
            // The refund is added to the stored total, so successive calls accumulate: refunds of
            // 20 and then 30 raise RefundAmount by 50. A null or empty refundNo leaves the stored
            // refund number as it is, and Status is not touched, so the order stays open.
            var result = conn.Execute(@"
                    UPDATE Orders
                    SET RefundAmount = RefundAmount + @Amount,
                        RefundMethod = '原路退回',
                        RefundPaymentOrderNo = CASE WHEN @RefundNo != '' THEN @RefundNo ELSE RefundPaymentOrderNo END,
                        UpdatedAt = @Now
                    WHERE Id = @OrderId",
                new { OrderId = orderId, Amount = amount, RefundNo = refundNo ?? "", Now = now });

            if (result > 0)
            {
                // A log row is written only when an order row actually changed.
                LogOperation(conn, orderId, null, "refund_success", App.CurrentUserName, $"原路退款成功 {amount:F2} 退款单号{refundNo}");
            }

            return result > 0;
        }

        /// <summary>
        /// 订单结算
        /// </summary>
        public bool CheckoutOrder(int orderId, decimal totalAmount, decimal roomFee, decimal productFee,
            string paymentMethod, decimal refundAmount = 0, decimal extraAmount = 0, string refundMethod = "", string refundPaymentOrderNo = "", string yeepayOrderNo = "", decimal discount = 0, string discountNote = "")
        {
            // CalculateRoomFee opens its own connection, so the fee it returns is based on the
            // time of that call, not on the time stored here.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using var conn = _db.GetConnection();

            // 结算前重算房费，以重算值为准
            var serverRoomFee = CalculateRoomFee(orderId);
            // When the caller's room fee differs from the recomputed one, totalAmount is rebuilt
            // as room fee plus product fee and the caller's total is dropped. For example, a
            // caller sends roomFee 60, productFee 25 and a total of 85, and the recomputed fee is
            // 80; the total becomes 105. When the two fees match, the caller's totalAmount is kept
            // unchanged.
            if (serverRoomFee != roomFee)
            {
                // 记录异常：传入值与重算值不一致
                LogOperation(conn, orderId, null, "fee_corrected", "", $"传入roomFee={roomFee:F2} 重算={serverRoomFee:F2} 已修正");
                roomFee = serverRoomFee;
                totalAmount = roomFee + productFee;
            }

            // RefundAmount keeps the larger of the stored and the passed value, so a refund
            // already recorded by RecordRefundSuccess is not lowered: stored 50 with 30 passed
            // stays 50. An empty or null refund method or order number keeps the stored value,
            // because an SQL comparison with NULL is not true.
            var result = conn.Execute(@"
                    UPDATE Orders 
                    SET EndTime = @EndTime, TotalAmount = @TotalAmount, RoomFee = @RoomFee, 
                        ProductFee = @ProductFee, PaymentMethod = @PaymentMethod, 
                        RefundAmount = CASE WHEN RefundAmount > @RefundAmount THEN RefundAmount ELSE @RefundAmount END,
                        ExtraAmount = @ExtraAmount,
                        RefundMethod = CASE WHEN @RefundMethod != '' THEN @RefundMethod ELSE RefundMethod END,
                        RefundPaymentOrderNo = CASE WHEN @RefundPaymentOrderNo != '' THEN @RefundPaymentOrderNo ELSE RefundPaymentOrderNo END,
                        YeepayOrderNo = CASE WHEN @YeepayOrderNo != '' THEN @YeepayOrderNo ELSE YeepayOrderNo END,
                        Discount = @Discount, DiscountNote = @DiscountNote,
                        Status = 2, UpdatedAt = @UpdatedAt
                    WHERE Id = @OrderId",
                new
                {
                    OrderId = orderId,
                    EndTime = now,
                    TotalAmount = totalAmount,
                    RoomFee = roomFee,
                    ProductFee = productFee,
                    PaymentMethod = paymentMethod,
                    RefundAmount = refundAmount,
                    ExtraAmount = extraAmount,
                    RefundMethod = refundMethod,
                    RefundPaymentOrderNo = refundPaymentOrderNo ?? "",
                    YeepayOrderNo = yeepayOrderNo ?? "",
                    Discount = discount,
                    DiscountNote = discountNote ?? "",
                    UpdatedAt = now
                });

            if (result > 0)
            {
                // Logs the amounts as written, including a room fee that was corrected above.
                LogOperation(conn, orderId, null, "checkout", App.CurrentUserName, $"总额{totalAmount:F2} 房费{roomFee:F2} 商品{productFee:F2} 折扣{discount:F2} {paymentMethod}");
            }

            return result > 0;
        }

        // ==================== 暂停/继续 ====================

        /// <summary>
        /// 暂停/继续计时
        /// </summary>
        public void TogglePause(int orderId)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The current pause state is read first, through GetOrderById, and decides which
            // branch runs.
            var order = GetOrderById(orderId);
            if (order == null) return;

            using var conn = _db.GetConnection();
            
            // While a pause runs, its seconds are counted only from PauseStartTime. They are
            // folded into PausedSeconds here, on resume.
            if (order.IsPaused)
            {
                // 继续
                var pausedSeconds = (DateTime.Now - order.PauseStartTime.Value).TotalSeconds;
                // The pause length is cut to whole seconds: a pause from 14:00:00 to 14:10:30.7
                // adds 630.
                conn.Execute(@"
                        UPDATE Orders 
                        SET IsPaused = 0, PausedSeconds = PausedSeconds + @PausedSeconds, UpdatedAt = @Now
                        WHERE Id = @OrderId",
                    new { OrderId = orderId, PausedSeconds = (int)pausedSeconds, Now = now });
                LogOperation(conn, orderId, order.RoomNumber, "resume", App.CurrentUserName, $"暂停{(int)pausedSeconds}秒后继续");
            }
            else
            {
                // 暂停
                conn.Execute(@"
                        UPDATE Orders 
                        SET IsPaused = 1, PauseStartTime = @PauseStartTime, UpdatedAt = @Now
                        WHERE Id = @OrderId",
                    new { OrderId = orderId, PauseStartTime = now, Now = now });
                LogOperation(conn, orderId, order.RoomNumber, "pause", App.CurrentUserName, null);
            }
        }

        /// <summary>记录操作日志</summary>
        private void LogOperation(System.Data.IDbConnection conn, int orderId, string roomNumber,
            string actionType, string operatorName, string detail)
        {
            // Any exception from the insert is swallowed, so logging can never make the calling
            // operation fail. A null operator or detail is stored as an empty string.
            try
            {
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                conn.Execute(@"INSERT INTO OperationLogs (OrderId, RoomNumber, ActionType, OperatorName, Detail, CreatedAt) VALUES (@OrderId, @RoomNumber, @ActionType, @OperatorName, @Detail, @CreatedAt)",
                    new { OrderId = orderId, RoomNumber = roomNumber, ActionType = actionType, OperatorName = operatorName ?? "", Detail = detail ?? "", CreatedAt = now });
            }
            catch { } // 日志记录失败不影响主功能
        }

        /// <summary>
        /// 计算房费（按半小时阶梯计费，支持转台跨包间计费）
        /// 
        /// 计费规则：
        /// - 半小时从第一个半小时开始计算，不满半小时按半小时计算
        /// - 每个包间有自己的半小时计费金额
        /// - 转台前按原包间的半小时计费金额，转台后按新包间的半小时计费金额
        /// - 两个包间价格相同时，按合计时长计费
        /// </summary>
        public decimal CalculateRoomFee(int orderId)
        {
            // The result depends on the current time, so two calls can give different fees.
            // Returns 0 when the order or its room cannot be found.
            var order = GetOrderById(orderId);
            if (order == null) return 0;

            using var conn = _db.GetConnection();
            
            // 查询当前包间信息
            Room currentRoom = null;
            // Looks for the room in this order: RoomId, then TableId, then RoomNumber, then
            // TableNumber. The first match wins.
            if (order.RoomId > 0)
            {
                currentRoom = conn.QueryFirstOrDefault<Room>(
                    "SELECT * FROM Rooms WHERE Id = @Id", new { Id = order.RoomId });
            }
            if (currentRoom == null && order.TableId > 0)
            {
                currentRoom = conn.QueryFirstOrDefault<Room>(
                    "SELECT * FROM Rooms WHERE Id = @Id", new { Id = order.TableId });
            }
            if (currentRoom == null && !string.IsNullOrEmpty(order.RoomNumber))
            {
                currentRoom = conn.QueryFirstOrDefault<Room>(
                    "SELECT * FROM Rooms WHERE RoomNumber = @RoomNumber", new { RoomNumber = order.RoomNumber });
            }
            if (currentRoom == null && !string.IsNullOrEmpty(order.TableNumber))
            {
                currentRoom = conn.QueryFirstOrDefault<Room>(
                    "SELECT * FROM Rooms WHERE RoomNumber = @RoomNumber", new { RoomNumber = order.TableNumber });
            }

            if (currentRoom == null) return 0;

            // 判断是否有转台记录
            if (order.OriginalRoomId > 0 && !string.IsNullOrEmpty(order.TransferTime))
            {
                // This branch runs only when both OriginalRoomId and TransferTime are set, which
                // TransferOrder does on the first transfer. The stored text time is parsed back
                // into a DateTime here.
                var transferTime = DateTime.Parse(order.TransferTime);
                
                // 查询原包间信息获取原包间的半小时计费金额
                var originalRoom = conn.QueryFirstOrDefault<Room>(
                    "SELECT * FROM Rooms WHERE Id = @Id", new { Id = order.OriginalRoomId });
                
                // 使用订单中的原包间半小时计费金额（如果订单中有记录）
                decimal originalHalfHourPrice = order.OriginalPricePerHalfHour;
                // The original price saved on the order takes precedence. The original room's
                // current price is used only when the saved price is not positive. If the room is
                // also missing, the price stays 0 and time before the transfer is billed as 0.
                if (originalRoom != null && originalHalfHourPrice <= 0)
                {
                    originalHalfHourPrice = originalRoom.PricePerHalfHour;
                }
                
                var originalPrice = originalHalfHourPrice;
                var currentPrice = currentRoom.PricePerHalfHour;

                // 转台前在原包间的时间
                var beforeTransferSeconds = (transferTime - order.StartTime).TotalSeconds;
                // A transfer time earlier than the start time counts as no time before the
                // transfer.
                if (beforeTransferSeconds < 0) beforeTransferSeconds = 0;
                // 减去转台前的暂停时间（保守做法：总暂停时间先归入转台前，因为无法精确区分）
                double totalPausedSeconds = order.PausedSeconds;
                // A pause that is still running counts too. The paused total is taken off the
                // time before the transfer first, and what exceeds it off the time after.
                if (order.IsPaused && order.PauseStartTime.HasValue)
                    totalPausedSeconds += (DateTime.Now - order.PauseStartTime.Value).TotalSeconds;
                // For example, an order starts at 13:00 and is transferred at 14:10, giving 4200
                // s, with 600 s of pauses in total. That leaves 3600 billable seconds, which is 2
                // half hours at the original price.
                var beforeTransferBillable = Math.Max(0, beforeTransferSeconds - totalPausedSeconds);
                // 按半小时计费：向上取整到半小时边界
                var beforeTransfer = (decimal)(Math.Ceiling(beforeTransferBillable / 1800.0)) * originalPrice;

                // 转台后在新包间的时间
                var afterTransferSeconds = (DateTime.Now - transferTime).TotalSeconds;
                if (afterTransferSeconds < 0) afterTransferSeconds = 0;
                // Only the part of the pause total that exceeds the time before the transfer is
                // taken off the time after it. Continuing the example with now at 14:50: 2400 s
                // minus max(0, 600 − 4200) leaves 2400 s, which rounds up to 2 half hours at the
                // current price.
                var afterTransferBillable = Math.Max(0, afterTransferSeconds - Math.Max(0, totalPausedSeconds - beforeTransferSeconds));
                var afterTransfer = (decimal)(Math.Ceiling(afterTransferBillable / 1800.0)) * currentPrice;

                // The prices are compared as exact decimals. When they are equal, the two billable
                // spans are added before rounding. With 900 s on each side, that gives 1 half hour
                // instead of 2.
                if (originalPrice == currentPrice)
                {
                    // 同价包间，合并计费更精确
                    var totalBillable = beforeTransferBillable + afterTransferBillable;
                    return (decimal)(Math.Ceiling(totalBillable / 1800.0)) * originalPrice;
                }

                // With different prices, each side is rounded up to whole half hours on its own.
                return beforeTransfer + afterTransfer;
            }

            // 无转台，按半小时阶梯计费
            var elapsedSeconds = (DateTime.Now - order.StartTime).TotalSeconds;
            // A start time in the future counts as zero elapsed time.
            if (elapsedSeconds < 0) elapsedSeconds = 0;
            // 减去暂停时间
            var pausedSeconds = order.PausedSeconds;
            // A pause still running is added in whole seconds, on top of the seconds stored by
            // earlier resumes.
            if (order.IsPaused)
            {
                if (order.PauseStartTime.HasValue)
                    pausedSeconds += (int)(DateTime.Now - order.PauseStartTime.Value).TotalSeconds;
            }
            var billableSeconds = elapsedSeconds - pausedSeconds;
            // For example, a start at 20:00 with now at 21:05 and 300 s paused gives 3600 s, which
            // is 2 half hours at 30 each, or 60. One more second, 3601 s, would give 3 half hours.
            if (billableSeconds < 0) billableSeconds = 0;
            
            // Math.Ceiling 向上取整：不满半小时按半小时计算
            return (decimal)(Math.Ceiling(billableSeconds / 1800.0)) * currentRoom.PricePerHalfHour;
        }

        // ==================== 押金多次支付相关 ====================

        /// <summary>
        /// 获取订单的押金支付方式显示
        /// </summary>
        public string GetDepositMethodsDisplay(int orderId)
        {
            using var conn = _db.GetConnection();
            // Only the method column is read. A missing order leaves the list empty instead of
            // throwing, because of the null-conditional check below.
            var order = conn.QueryFirstOrDefault<Order>(
                @"SELECT DepositPaymentMethod FROM Orders WHERE Id = @OrderId", new { OrderId = orderId });

            var methods = new List<string>();

            if (!string.IsNullOrEmpty(order?.DepositPaymentMethod))
            {
                methods.Add(order.DepositPaymentMethod);
            }

            // 查询追加押金的支付方式
            var appendDeposits = conn.Query<OrderDeposit>(
                @"SELECT PaymentMethod FROM OrderDeposits WHERE OrderId = @OrderId", new { OrderId = orderId });

            foreach (var ad in appendDeposits)
            {
                // The first deposit's method comes first. Appended methods are added once each and
                // skipped if already listed, so cash, scan and cash shows as "现金+扫码".
                if (!string.IsNullOrEmpty(ad.PaymentMethod) && !methods.Contains(ad.PaymentMethod))
                {
                    methods.Add(ad.PaymentMethod);
                }
            }

            // Returns an empty string when neither the order nor any appended deposit names a
            // method.
            if (methods.Count == 0) return "";

            // Each method maps to itself, so the output is just the distinct methods joined with
            // "+".
            var displayMethods = methods.Select(m => m == "扫码" ? "扫码" : (m == "现金" ? "现金" : m));
            return string.Join("+", displayMethods);
        }

        /// <summary>
        /// 获取订单总押金（初始的+追加的）
        /// </summary>
        public decimal GetTotalDeposit(int orderId)
        {
            using var conn = _db.GetConnection();
            var order = conn.QueryFirstOrDefault<Order>(
                @"SELECT InitialDeposit, Deposit FROM Orders WHERE Id = @OrderId", new { OrderId = orderId });
            // A missing order gives 0, and no appended deposits are read.
            if (order == null) return 0;

            // COALESCE turns an empty set into 0, and the cast makes SQLite return a real number
            // instead of an integer sum.
            var appendSum = conn.QueryFirstOrDefault<decimal?>(
                @"SELECT CAST(COALESCE(SUM(Amount), 0) AS REAL) FROM OrderDeposits WHERE OrderId = @OrderId", new { OrderId = orderId }) ?? 0;

            // With a positive InitialDeposit, the appended amounts are added: 200 plus 100 and 50
            // gives 350. Otherwise Deposit alone is returned and appended deposits are ignored.
            return order.InitialDeposit > 0
                ? order.InitialDeposit + appendSum
                : order.Deposit; // 向后兼容
        }

        // ==================== 商品明细相关 ====================

        /// <summary>
        /// 添加商品明细
        /// </summary>
        public int AddOrderItem(int orderId, int productId, string productName, decimal price, int quantity, int isGift)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var conn = _db.GetConnection();
            // A gifted row is stored with Amount 0. Otherwise Amount is price times quantity, and
            // IsReturned starts at 0.
            conn.Execute(@"
                    INSERT INTO OrderItems (OrderId, ProductId, ProductName, Price, Quantity, Amount, IsGift, IsReturned, CreatedAt, UpdatedAt)
                    VALUES (@OrderId, @ProductId, @ProductName, @Price, @Quantity, @Amount, @IsGift, 0, @CreatedAt, @UpdatedAt)",
                new { OrderId = orderId, ProductId = productId, ProductName = productName, Price = price, Quantity = quantity, Amount = isGift == 1 ? 0 : price * quantity, IsGift = isGift, CreatedAt = now, UpdatedAt = now });
            
            // Read right after the insert on the same connection. The fee recalculation that
            // follows reads the item rows, so the new row is already counted.
            var newId = conn.QueryFirstOrDefault<int>("SELECT last_insert_rowid()");
            
            // 更新订单商品费（排除赠送商品）
            RecalculateProductFee(conn, orderId);
            
            // 更新库存（减库存）
            if (productId > 0 && isGift == 0)
            {
                // Stock is reduced only for a positive product id, a non-gift row and a product
                // with ManageStock = 1: stock 10 and quantity 3 leaves 7.
                conn.Execute(@"UPDATE Products SET Stock = Stock - @Qty, UpdatedAt = @Now WHERE Id = @ProductId AND ManageStock = 1",
                    new { Qty = quantity, ProductId = productId, Now = now });
            }
            return newId;
        }

        /// <summary>
        /// 退货商品（减少订单额）
        /// </summary>
        public void ReturnOrderItem(int orderItemId)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var conn = _db.GetConnection();
            
            // The row is read before it is marked, so its IsReturned value is the one it had
            // before this call.
            var item = conn.QueryFirstOrDefault<OrderItem>("SELECT * FROM OrderItems WHERE Id = @Id", new { Id = orderItemId });
            // The flag is set even when the row is missing or was already returned. In those cases
            // nothing else changes.
            conn.Execute(@"
                    UPDATE OrderItems 
                    SET IsReturned = 1, UpdatedAt = @Now 
                    WHERE Id = @OrderItemId",
                new { OrderItemId = orderItemId, Now = now });
            
            // 更新订单商品费（排除赠送商品）；已退货的商品不再恢复库存
            if (item != null && item.IsReturned == 0)
            {
                // Runs only for a row that existed and was not yet returned. A second return
                // therefore neither changes the fee nor restores stock twice.
                RecalculateProductFee(conn, item.OrderId);
                
                // 恢复库存
                if (item.ProductId > 0)
                {
                    // The stock restore needs a product id, ManageStock = 1 (as the sale lowered
                    // it) and a non-null Stock. It applies to gifted items too.
                    conn.Execute(@"UPDATE Products SET Stock = Stock + @Qty, UpdatedAt = @Now WHERE Id = @ProductId AND ManageStock = 1 AND Stock IS NOT NULL",
                        new { Qty = item.Quantity, ProductId = item.ProductId, Now = now });
                }
            }
        }

        /// <summary>
        /// 赠送商品（设置为赠送状态）
        /// 从订单商品费中扣除
        /// </summary>
        public void GiftOrderItem(int orderItemId)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var conn = _db.GetConnection();
            
            // Each rejected case throws before anything is written: a missing row, a row already
            // gifted, or a returned row.
            var item = conn.QueryFirstOrDefault<OrderItem>("SELECT * FROM OrderItems WHERE Id = @Id", new { Id = orderItemId });
            if (item == null) throw new Exception("商品不存在");
            if (item.IsGift == 1) throw new Exception("该商品已是赠送状态");
            if (item.IsReturned == 1) throw new Exception("已退货商品不能赠送");
            
            // Only the row and ProductFee change. The stock taken when the item was added is not
            // given back.
            conn.Execute(@"
                    UPDATE OrderItems 
                    SET IsGift = 1, Amount = 0, UpdatedAt = @Now 
                    WHERE Id = @OrderItemId",
                new { OrderItemId = orderItemId, Now = now });
            
            // 更新订单商品费
            RecalculateProductFee(conn, item.OrderId);
        }

        /// <summary>
        /// 换货商品
        /// 1. 退回原商品（恢复库存）
        /// 2. 添加新商品（扣减库存）
        /// </summary>
        public int ExchangeOrderItem(int oldItemId, int newProductId, string newProductName, decimal newPrice, int newQuantity = 1, int isGift = 0)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Read through GetOrderItemById on a separate connection, before this method opens its
            // own.
            var oldItem = GetOrderItemById(oldItemId);
            // A missing or already returned original item returns 0 and writes nothing.
            if (oldItem == null || oldItem.IsReturned == 1) return 0;
            
            // Steps in order: mark the old row returned, insert the new row linked by
            // ExchangedFromItemId and the old product name, read its id, recompute ProductFee,
            // restore the old stock, then reduce the new stock.
            using var conn = _db.GetConnection();
            
            // 1. 退回原商品
            conn.Execute(@"
                    UPDATE OrderItems 
                    SET IsReturned = 1, UpdatedAt = @Now 
                    WHERE Id = @OldItemId",
                new { OldItemId = oldItemId, Now = now });
            
            // 2. 添加新商品
            conn.Execute(@"
                    INSERT INTO OrderItems (OrderId, ProductId, ProductName, Price, Quantity, Amount, IsGift, IsReturned, ExchangedFromItemId, ExchangedFromProductName, CreatedAt, UpdatedAt)
                    VALUES (@OrderId, @ProductId, @ProductName, @Price, @Quantity, @Amount, @IsGift, 0, @ExchangedFromItemId, @ExchangedFromProductName, @CreatedAt, @UpdatedAt)",
                new { OrderId = oldItem.OrderId, ProductId = newProductId, ProductName = newProductName, Price = newPrice, Quantity = newQuantity, Amount = isGift == 1 ? 0 : newPrice * newQuantity, IsGift = isGift, ExchangedFromItemId = oldItemId, ExchangedFromProductName = oldItem.ProductName, CreatedAt = now, UpdatedAt = now });
            
            // Taken straight after the INSERT on this connection, as elsewhere in this class.
            var newId = conn.QueryFirstOrDefault<int>("SELECT last_insert_rowid()");
            
            // 更新订单商品费
            RecalculateProductFee(conn, oldItem.OrderId);
            
            // 恢复原商品库存
            if (oldItem.ProductId > 0)
            {
                // The old product's stock is restored whenever it has a positive id, whether or
                // not the old row was a gift.
                conn.Execute(@"UPDATE Products SET Stock = Stock + @Qty, UpdatedAt = @Now WHERE Id = @ProductId AND ManageStock = 1 AND Stock IS NOT NULL",
                    new { Qty = oldItem.Quantity, ProductId = oldItem.ProductId, Now = now });
            }
            
            // 扣减新商品库存
            if (newProductId > 0 && isGift == 0)
            {
                // The new product's stock is reduced only when the new row is not a gift, which
                // matches AddOrderItem.
                conn.Execute(@"UPDATE Products SET Stock = Stock - @Qty, UpdatedAt = @Now WHERE Id = @ProductId AND ManageStock = 1",
                    new { Qty = newQuantity, ProductId = newProductId, Now = now });
            }
            
            return newId;
        }

        /// <summary>
        /// 根据商品明细ID获取商品
        /// </summary>
        public OrderItem GetOrderItemById(int orderItemId)
        {
            using var conn = _db.GetConnection();
            // Returns null when no item row has this id.
            return conn.QueryFirstOrDefault<OrderItem>(@"
                    SELECT * FROM OrderItems WHERE Id = @OrderItemId", new { OrderItemId = orderItemId });
        }

        /// <summary>
        /// 创建零售订单
        /// </summary>
        public int CreateRetailOrder(decimal totalAmount, string paymentMethod, string operatorName, string paymentOrderNo = "", string yeepayOrderNo = "")
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Only the exact string "现金" gives 1. Any other method, null included, gives 2.
            // QueryRetailOrders maps these back to text.
            int paymentType = paymentMethod == "现金" ? 1 : 2; // 现金=1, 其他=2
            
            using var conn = _db.GetConnection();
            // OperatorId is fixed at 1 while the operator's name is stored as passed. Null order
            // numbers become empty strings.
            conn.Execute(@"
                    INSERT INTO RetailOrders (TotalAmount, PaymentType, OperatorId, OperatorName, PaymentOrderNo, YeepayOrderNo, CreatedAt, UpdatedAt)
                    VALUES (@TotalAmount, @PaymentType, @OperatorId, @OperatorName, @PaymentOrderNo, @YeepayOrderNo, @CreatedAt, @UpdatedAt)",
                new { TotalAmount = totalAmount, PaymentType = paymentType, OperatorId = 1, OperatorName = operatorName, PaymentOrderNo = paymentOrderNo ?? "", YeepayOrderNo = yeepayOrderNo ?? "", CreatedAt = now, UpdatedAt = now });
            
            return conn.QueryFirstOrDefault<int>("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// 添加零售订单商品
        /// </summary>
        public void AddRetailOrderItem(int retailOrderId, int productId, string productName, decimal price, int quantity, bool isGift = false)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Amount is 0 for a gift. Unlike AddOrderItem, stock below is reduced for gifts too,
            // whenever the product id is positive and the product has ManageStock = 1.
            decimal amount = isGift ? 0 : price * quantity;
            using var conn = _db.GetConnection();
            conn.Execute(@"
                    INSERT INTO RetailOrderItems (RetailOrderId, ProductId, ProductName, Price, Quantity, Amount, IsGift, CreatedAt, UpdatedAt)
                    VALUES (@RetailOrderId, @ProductId, @ProductName, @Price, @Quantity, @Amount, @IsGift, @CreatedAt, @UpdatedAt)",
                new { RetailOrderId = retailOrderId, ProductId = productId, ProductName = productName, Price = price, Quantity = quantity, Amount = amount, IsGift = isGift ? 1 : 0, CreatedAt = now, UpdatedAt = now });
            
            // 更新库存
            if (productId > 0)
                conn.Execute(@"UPDATE Products SET Stock = Stock - @Qty, UpdatedAt = @Now WHERE Id = @ProductId AND ManageStock = 1",
                    new { Qty = quantity, ProductId = productId, Now = now });
        }

        /// <summary>
        /// 转台 - 将订单从原包间切换到新包间
        /// - 记录原包间ID、原半小时价格和转台时间（再次转台时保留首次转台的记录，原包间的时间仍按原价）
        /// - 新包间从转台时刻开始计费
        /// </summary>
        public bool TransferOrder(int orderId, int fromRoomId, decimal fromPrice, int toRoomId, string toRoomNumber)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Both the Room and Table columns move to the new room. The original room, price and
            // transfer time are written only when OriginalRoomId is null or 0, so later transfers
            // keep them. For example, A (30) moves to B at 14:00 and then to C at 15:00:
            // CalculateRoomFee bills time before 14:00 at 30 and all time after at C's price.
            using var conn = _db.GetConnection();

            // 只更新包间切换，不在转台时立即计算/结算房费
            // 房费由 CalculateRoomFee 和 CheckoutOrder 统一按半小时阶梯计费
            var result = conn.Execute(@"
                    UPDATE Orders 
                    SET RoomId = @ToRoomId, RoomNumber = @ToRoomNumber, 
                        TableId = @ToRoomId, TableNumber = @ToRoomNumber, UpdatedAt = @Now,
                        OriginalRoomId = CASE WHEN COALESCE(OriginalRoomId, 0) > 0 THEN OriginalRoomId ELSE @FromRoomId END,
                        OriginalPricePerHalfHour = CASE WHEN COALESCE(OriginalRoomId, 0) > 0 THEN OriginalPricePerHalfHour ELSE @FromPrice END,
                        TransferTime = CASE WHEN COALESCE(OriginalRoomId, 0) > 0 THEN TransferTime ELSE @Now END
                    WHERE Id = @OrderId",
                new { OrderId = orderId, ToRoomId = toRoomId, ToRoomNumber = toRoomNumber, FromRoomId = fromRoomId, FromPrice = fromPrice, Now = now });
                
            // False when no order has this id.
            return result > 0;
        }

        /// <summary>
        /// 重算订单商品费（排除赠送商品）
        /// </summary>
        private void RecalculateProductFee(System.Data.IDbConnection conn, int orderId)
        {
            // Sums Price × Quantity over rows that are neither returned nor gifted, instead of the
            // stored Amount, and gives 0 when no rows match.
            conn.Execute(@"
                UPDATE Orders 
                SET ProductFee = (SELECT COALESCE(SUM(Price * Quantity), 0) FROM OrderItems WHERE OrderId = @OrderId AND IsReturned = 0 AND IsGift = 0),
                    UpdatedAt = @Now
                WHERE Id = @OrderId",
                new { OrderId = orderId, Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        }

        // ==================== 报表查询相关 ====================

        /// <summary>
        /// 查询订单列表（带筛选）
        /// </summary>
        public List<Order> QueryOrders(string keyword, DateTime? startDate, DateTime? endDate, int? status)
        {
            // The 1=1 lets each optional filter below be appended with a plain AND.
            var sql = "SELECT * FROM Orders WHERE 1=1";
            var parameters = new DynamicParameters();

            if (status.HasValue)
            {
                sql += " AND Status = @Status";
                parameters.Add("Status", status.Value);
            }

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                sql += " AND (RoomNumber LIKE @Keyword OR TableNumber LIKE @Keyword OR OperatorName LIKE @Keyword OR CAST(Id AS TEXT) LIKE @Keyword)";
                // The keyword is wrapped in % for a substring match, and the order id is matched
                // as text too.
                parameters.Add("Keyword", "%" + keyword + "%");
            }

            // Date filters are skipped entirely for status 1. Status 2 filters on EndTime, and any
            // other status, or none, filters on StartTime.
            if (startDate.HasValue && status != 1)
            {
                if (status == 2)
                {
                    sql += " AND EndTime >= @StartDate";
                }
                else
                {
                    sql += " AND StartTime >= @StartDate";
                }
                // The start date is widened to the beginning of its day, and the end date below to
                // 23:59:59 of its day, so both days are included.
                parameters.Add("StartDate", startDate.Value.ToString("yyyy-MM-dd 00:00:00"));
            }

            if (endDate.HasValue && status != 1)
            {
                if (status == 2)
                {
                    sql += " AND EndTime <= @EndDate";
                }
                else
                {
                    sql += " AND StartTime <= @EndDate";
                }
                parameters.Add("EndDate", endDate.Value.ToString("yyyy-MM-dd 23:59:59"));
            }

            // Only the newest 500 matches are returned, ordered by Id.
            sql += " ORDER BY Id DESC LIMIT 500";

            using var conn = _db.GetConnection();
            return conn.Query<Order>(sql, parameters).ToList();
        }

        /// <summary>
        /// 查询订单商品明细（含退货和赠送）
        /// </summary>
        public List<OrderItem> GetAllOrderItems(int orderId)
        {
            using var conn = _db.GetConnection();
            // Unlike GetOrderItems, returned and gifted rows are included, in insertion order by
            // Id.
            return conn.Query<OrderItem>(@"
                    SELECT * FROM OrderItems WHERE OrderId = @OrderId ORDER BY Id",
                new { OrderId = orderId }).ToList();
        }

        /// <summary>
        /// 查询零售订单列表
        /// </summary>
        public List<RetailOrder> QueryRetailOrders(DateTime? startDate, DateTime? endDate)
        {
            // PaymentMethod is derived here from PaymentType: 1 reads as "现金" and anything else as
            // "其他". The method passed to CreateRetailOrder is not stored.
            var sql = "SELECT ro.*, CASE WHEN ro.PaymentType = 1 THEN '现金' ELSE '其他' END AS PaymentMethod FROM RetailOrders ro WHERE 1=1";
            var parameters = new DynamicParameters();

            if (startDate.HasValue)
            {
                sql += " AND ro.CreatedAt >= @StartDate";
                parameters.Add("StartDate", startDate.Value.ToString("yyyy-MM-dd 00:00:00"));
            }

            if (endDate.HasValue)
            {
                sql += " AND ro.CreatedAt <= @EndDate";
                parameters.Add("EndDate", endDate.Value.ToString("yyyy-MM-dd 23:59:59"));
            }

            // As in QueryOrders, only the newest 500 rows are returned.
            sql += " ORDER BY ro.Id DESC LIMIT 500";

            using var conn = _db.GetConnection();
            return conn.Query<RetailOrder>(sql, parameters).ToList();
        }

        /// <summary>
        /// 查询零售订单商品明细
        /// </summary>
        public List<RetailOrderItem> GetRetailOrderItems(int retailOrderId)
        {
            using var conn = _db.GetConnection();
            // Returns an empty list when the sale has no rows.
            return conn.Query<RetailOrderItem>(
                "SELECT * FROM RetailOrderItems WHERE RetailOrderId = @Id ORDER BY Id",
                new { Id = retailOrderId }).ToList();
        }
    }
}
