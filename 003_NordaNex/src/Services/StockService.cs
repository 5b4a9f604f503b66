/*
 * Both directions share one set of private methods driven by a Kind, which names the tables, the
 * item column pointing at the order, the order-number prefix and the sign; the public methods only
 * choose In or Out. Every write opens its own connection and transaction, and Apply is the only
 * place stock changes: it first refuses an order that is missing or already audited, then moves
 * the stock and sets Status 1 in that transaction. A throw anywhere disposes the transaction
 * without Commit, so no partial order or stock change is kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    /// <summary>
    /// Stock-in and stock-out orders. An order is a draft (Status 0) until it is audited; auditing
    /// applies its quantities to Products.Stock once and sets Status 1, after which the order can
    /// no longer be changed or deleted. Saving a draft with Status 1 audits it the same way.
    /// </summary>
    public class StockService
    {
        /// <summary>The tables of one direction; Sign is +1 for stock-in, -1 for stock-out.</summary>
        private sealed class Kind
        {
            /// <summary>
            /// These names are pasted into the SQL text, not bound as parameters, so they must only
            /// come from the two fixed instances below.
            /// </summary>
            public string Orders, Items, OrderIdColumn, Prefix;
            public int Sign;
        }

        private static readonly Kind In = new Kind { Orders = "StockInOrders", Items = "StockInOrderItems", OrderIdColumn = "StockInOrderId", Prefix = "RK", Sign = 1 };
        private static readonly Kind Out = new Kind { Orders = "StockOutOrders", Items = "StockOutOrderItems", OrderIdColumn = "StockOutOrderId", Prefix = "CK", Sign = -1 };

        private readonly DatabaseService _db;

        public StockService(DatabaseService db)
        {
            _db = db;
        }

        public List<StockInOrder> GetStockInOrders() { return GetOrders<StockInOrder>(In); }
        public List<StockOutOrder> GetStockOutOrders() { return GetOrders<StockOutOrder>(Out); }
        public List<StockInOrderItem> GetStockInOrderItems(int stockInOrderId) { return GetItems<StockInOrderItem>(In, stockInOrderId); }
        public List<StockOutOrderItem> GetStockOutOrderItems(int stockOutOrderId) { return GetItems<StockOutOrderItem>(Out, stockOutOrderId); }

        /// <summary>Saves a new order and fills its Id, OrderNo and CreatedAt back in.</summary>
        public void CreateStockInOrder(StockInOrder order, List<StockInOrderItem> items) { Create(In, order, items); }
        public void CreateStockOutOrder(StockOutOrder order, List<StockOutOrderItem> items) { Create(Out, order, items); }

        /// <summary>Replaces a draft's remark and items; Status 1 audits it.</summary>
        public void UpdateStockInOrder(StockInOrder order, List<StockInOrderItem> items) { Update(In, order, items); }
        public void UpdateStockOutOrder(StockOutOrder order, List<StockOutOrderItem> items) { Update(Out, order, items); }

        public void AuditStockInOrder(int orderId) { Audit(In, orderId); }
        public void AuditStockOutOrder(int orderId) { Audit(Out, orderId); }

        public void DeleteStockInOrder(int orderId) { Delete(In, orderId); }
        public void DeleteStockOutOrder(int orderId) { Delete(Out, orderId); }

        /// <summary>Every product's current stock and cost.</summary>
        public List<StockQueryItem> GetAllStock()
        {
            using (var conn = _db.GetConnection())
            {
                // Only enabled products are listed; the column aliases map onto StockQueryItem's
                // property names.
                return conn.Query<StockQueryItem>(@"
                    SELECT Name AS ProductName, ShortCode, Barcode, Stock AS CurrentStock, Cost
                    FROM Products WHERE IsEnabled = 1 ORDER BY Id").ToList();
            }
        }

        /// <summary>type: all, in, out, return or exchange, as ReportService reads them.</summary>
        public List<StockDetailReport> GetStockReport(DateTime start, DateTime end, string type)
        {
            return new ReportService(_db).GetStockDetailReport(start, end, null, type);
        }

        private List<T> GetOrders<T>(Kind kind)
        {
            using (var conn = _db.GetConnection())
            {
                return conn.Query<T>($"SELECT * FROM {kind.Orders} ORDER BY Id DESC").ToList();
            }
        }

        private List<T> GetItems<T>(Kind kind, int orderId)
        {
            using (var conn = _db.GetConnection())
            {
                return conn.Query<T>($"SELECT * FROM {kind.Items} WHERE {kind.OrderIdColumn} = @OrderId ORDER BY Id",
                    new { OrderId = orderId }).ToList();
            }
        }

        private void Create(Kind kind, StockOrder order, IEnumerable<StockOrderItem> items)
        {
            // One clock reading feeds OrderNo, CreateTime, CreatedAt and UpdatedAt, so they agree
            // with each other.
            var now = DateTime.Now;
            var nowStr = now.ToString("yyyy-MM-dd HH:mm:ss");
            var orderNo = kind.Prefix + now.ToString("yyyyMMddHHmmssfff");
            using (var conn = _db.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                // The row is always inserted as a draft, whatever order.Status says; auditing
                // happens only through Apply below.
                conn.Execute($@"
                    INSERT INTO {kind.Orders} (OrderNo, CreateTime, Remark, Status, OperatorName, CreatedAt, UpdatedAt)
                    VALUES (@OrderNo, @Now, @Remark, 0, @OperatorName, @Now, @Now)",
                    new { OrderNo = orderNo, Now = nowStr, Remark = order.Remark ?? "", order.OperatorName }, tx);
                // last_insert_rowid is per connection, so it has to run on this connection right
                // after the insert to get this order's Id.
                int id = conn.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
                InsertItems(conn, tx, kind, id, items);
                // Apply finds the Status 0 just written, so the stock change commits together with
                // the new order or not at all.
                if (order.Status == 1) Apply(conn, tx, kind, id);
                tx.Commit();
                // The caller's object is filled in only after Commit, so a failed save leaves it
                // unchanged.
                order.Id = id;
                order.OrderNo = orderNo;
                order.CreatedAt = now;
            }
        }

        private void Update(Kind kind, StockOrder order, IEnumerable<StockOrderItem> items)
        {
            int orderId = order.Id;
            using (var conn = _db.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                // Checked before anything is written: an audited or missing order throws and the
                // transaction rolls back.
                RefuseAudited(conn, tx, kind, orderId);
                conn.Execute($"UPDATE {kind.Orders} SET Remark = @Remark, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = orderId, Remark = order.Remark ?? "", Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, tx);
                // Items are replaced wholesale, not merged; a null items list leaves the draft
                // with no items.
                conn.Execute($"DELETE FROM {kind.Items} WHERE {kind.OrderIdColumn} = @Id", new { Id = orderId }, tx);
                InsertItems(conn, tx, kind, orderId, items);
                // Apply checks the status again; it is still 0 here, because only Remark and
                // UpdatedAt were changed.
                if (order.Status == 1) Apply(conn, tx, kind, orderId);
                tx.Commit();
            }
        }

        private void Audit(Kind kind, int orderId)
        {
            using (var conn = _db.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                // A second audit of the same order throws inside Apply, so its quantities reach
                // Products.Stock only once.
                Apply(conn, tx, kind, orderId);
                tx.Commit();
            }
        }

        private void Delete(Kind kind, int orderId)
        {
            using (var conn = _db.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                RefuseAudited(conn, tx, kind, orderId);
                // The items go first, then the order row, both in the same transaction.
                conn.Execute($"DELETE FROM {kind.Items} WHERE {kind.OrderIdColumn} = @Id", new { Id = orderId }, tx);
                conn.Execute($"DELETE FROM {kind.Orders} WHERE Id = @Id", new { Id = orderId }, tx);
                tx.Commit();
            }
        }

        private static void InsertItems(IDbConnection conn, IDbTransaction tx, Kind kind, int orderId, IEnumerable<StockOrderItem> items)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (var item in items ?? Enumerable.Empty<StockOrderItem>())
            {
                // DynamicParameters reads ProductId, ProductName, ShortCode, Barcode, Price and
                // Quantity from the item's properties; OrderId and Now are added on top.
                var p = new DynamicParameters(item);
                p.Add("OrderId", orderId);
                p.Add("Now", now);
                conn.Execute($@"
                    INSERT INTO {kind.Items} ({kind.OrderIdColumn}, ProductId, ProductName, ShortCode, Barcode, Price, Quantity, CreatedAt)
                    VALUES (@OrderId, @ProductId, @ProductName, @ShortCode, @Barcode, @Price, @Quantity, @Now)", p, tx);
            }
        }

        /// <summary>The stock is applied once only: an audited order can't change again.</summary>
        private static void RefuseAudited(IDbConnection conn, IDbTransaction tx, Kind kind, int orderId)
        {
            // int? lets a missing row come back as null instead of 0, so it is told apart from a
            // draft.
            int? status = conn.ExecuteScalar<int?>($"SELECT Status FROM {kind.Orders} WHERE Id = @Id", new { Id = orderId }, tx);
            if (status == null) throw new InvalidOperationException("单据不存在");
            if (status == 1) throw new InvalidOperationException("单据已审核，不能再修改");
        }

        /// <summary>Adds (stock-in) or subtracts (stock-out) each item's quantity and marks the order audited.</summary>
        private static void Apply(IDbConnection conn, IDbTransaction tx, Kind kind, int orderId)
        {
            RefuseAudited(conn, tx, kind, orderId);
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Each product named in the order gets Sign times the sum of its item quantities, so
            // repeated lines add up: a stock-out with two lines of product 5, quantities 2 and 3,
            // takes stock 10 to 10 + (-1) × 5 = 5. The WHERE limits the update to those products,
            // and an item whose ProductId matches no product changes nothing.
            conn.Execute($@"
                UPDATE Products SET Stock = Stock + @Sign * (SELECT SUM(i.Quantity) FROM {kind.Items} i WHERE i.{kind.OrderIdColumn} = @Id AND i.ProductId = Products.Id),
                    UpdatedAt = @Now
                WHERE Id IN (SELECT ProductId FROM {kind.Items} WHERE {kind.OrderIdColumn} = @Id)",
                new { Id = orderId, Sign = kind.Sign, Now = now }, tx);
            // Status is set after the stock in the same transaction, which is what makes a later
            // RefuseAudited stop a second apply.
            conn.Execute($"UPDATE {kind.Orders} SET Status = 1, UpdatedAt = @Now WHERE Id = @Id", new { Id = orderId, Now = now }, tx);
        }
    }
}
