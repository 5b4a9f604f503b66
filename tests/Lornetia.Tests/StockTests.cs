/*
 * Tests stock-in and stock-out orders through StockService, along with the stock query and stock
 * report. Products start with zero stock. Each test then creates orders as drafts (Status 0) or as
 * audited (Status 1), audits or updates them, and checks the resulting stock, the order state and
 * which operations are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lornetia.Shared.Models;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Stock-in and stock-out orders as StockManagementControl and the order windows use StockService.</summary>
    public class StockTests : NordaNexTest
    {
        /// <summary>
        /// Builds a one-line stock-in list for the product at a fixed price of 2.5.
        /// </summary>
        private static List<StockInOrderItem> In(Product p, int qty) =>
            new List<StockInOrderItem> { new StockInOrderItem { ProductId = p.Id, ProductName = p.Name, ShortCode = p.ShortCode, Barcode = p.Barcode, Price = 2.5, Quantity = qty } };

        [Fact]
        public void AuditedStockInRaisesStockOnceAndStockOutLowersIt()
        {
            var cola = Product("可口可乐", 0);
            var order = new StockInOrder { OrderNo = "", Status = 0, Remark = "进货", OperatorName = "管理员" };
            Db.StockService.CreateStockInOrder(order, In(cola, 12));
            // CreateStockInOrder fills the empty OrderNo with a number starting "RK".
            Assert.StartsWith("RK", order.OrderNo);

            Db.StockService.AuditStockInOrder(order.Id);
            // A second audit throws, and so does a delete after the audit, so an audited order's
            // stock change is applied once and can't be undone.
            Assert.Throws<InvalidOperationException>(() => Db.StockService.AuditStockInOrder(order.Id));
            Assert.Throws<InvalidOperationException>(() => Db.StockService.DeleteStockInOrder(order.Id));

            var outOrder = new StockOutOrder { OrderNo = "", Status = 0, Remark = "报损", OperatorName = "管理员" };
            Db.StockService.CreateStockOutOrder(outOrder, new List<StockOutOrderItem> { new StockOutOrderItem { ProductId = cola.Id, ProductName = cola.Name, Price = 2.5, Quantity = 5 } });
            Db.StockService.AuditStockOutOrder(outOrder.Id);

            // Stock runs 0 + 12 in − 5 out = 7.
            Assert.Equal(7, Products.GetById(cola.Id).Stock);
            Assert.Equal(1, Db.StockService.GetStockInOrders().Single(o => o.Id == order.Id).Status);
        }

        [Fact]
        public void DraftSavedAsAuditedAppliesItsItemsOnce()
        {
            var cola = Product("可口可乐", 0);
            var order = new StockInOrder { OrderNo = "", Status = 0, Remark = "", OperatorName = "管理员" };
            Db.StockService.CreateStockInOrder(order, In(cola, 1));
            // A draft leaves stock untouched.
            Assert.Equal(0, Products.GetById(cola.Id).Stock);

            order.Status = 1;
            // Saving with Status 1 applies the new items, 4, not the draft's 1.
            Db.StockService.UpdateStockInOrder(order, In(cola, 4));

            Assert.Equal(4, Products.GetById(cola.Id).Stock);
            Assert.Equal(4, Db.StockService.GetStockInOrderItems(order.Id).Single().Quantity);
            // Once audited, the order can't be updated, and stock stays at 4.
            Assert.Throws<InvalidOperationException>(() => Db.StockService.UpdateStockInOrder(order, In(cola, 9)));
            Assert.Equal(4, Products.GetById(cola.Id).Stock);
        }

        [Fact]
        public void StockQueryAndReportListTheirRows()
        {
            var cola = Product("可口可乐", 0);
            var order = new StockInOrder { OrderNo = "", Status = 1, Remark = "", OperatorName = "管理员" };
            // Created as audited, so the 6 go into stock at once.
            Db.StockService.CreateStockInOrder(order, In(cola, 6));
            var room = AddRoom("501");
            var orderId = OpenRoom(room, 0m);
            // Two are sold to the room and returned, so stock comes back to 6 while both moves
            // still show in the report.
            Orders.ReturnOrderItem(Orders.AddOrderItem(orderId, cola.Id, cola.Name, cola.Price, 2, 0));

            var stock = Db.StockService.GetAllStock().Single(s => s.ProductName == "可口可乐");
            // The range runs from today's midnight to one second before tomorrow. The report's
            // source types are sorted so the comparisons don't depend on row order.
            Func<string, string[]> sources = type => Db.StockService.GetStockReport(DateTime.Today, DateTime.Today.AddDays(1).AddSeconds(-1), type)
                .Select(r => r.SourceType).OrderBy(s => s).ToArray();

            Assert.Equal(6, stock.CurrentStock);
            Assert.Equal(2.0, stock.Cost);
            Assert.Equal(new[] { "采购入库" }, sources("in"));
            Assert.Equal(new[] { "包间退货" }, sources("return"));
            Assert.Equal(new[] { "包间" }, sources("out"));
            Assert.Empty(sources("exchange"));
            // "all" holds the stock-in, the sale and the return.
            Assert.Equal(3, sources("all").Length);

            var exchanged = Orders.AddOrderItem(orderId, cola.Id, cola.Name, cola.Price, 1, 0);
            Orders.ExchangeOrderItem(exchanged, cola.Id, cola.Name, cola.Price, 1);
            // An exchange writes two rows, one of each type shown.
            Assert.Equal(new[] { "换货", "换货退回" }, sources("exchange"));
        }
    }
}
