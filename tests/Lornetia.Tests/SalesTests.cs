/*
 * Tests retail sales, the order and retail queries and the shift handover against a fresh database
 * from NordaNexTest. Each test builds its own rooms, products and orders through the Orders helper
 * or raw SQL, then checks what the services read back. The handover tests restamp the day's rows a
 * minute into the past with MinuteAgo before calculating, so that the handover, made at the
 * current time, takes them in.
 */
using System;
using NordaNex;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Retail sales (RetailWindow), the order query (OrderQueryWindow) and the shift handover.</summary>
    public class SalesTests : NordaNexTest
    {
        /// <summary>
        /// Records a retail order whose total is unit price times quantity, paid with "现金" by the
        /// current user, then adds its single line; returns the new order id.
        /// </summary>
        private int SellRetail(Lornetia.Shared.Models.Product product, int quantity)
        {
            var id = Orders.CreateRetailOrder(product.Price * quantity, "现金", App.CurrentUserName);
            Orders.AddRetailOrderItem(id, product.Id, product.Name, product.Price, quantity, false);
            return id;
        }

        /// <summary>Moves the day's rows a minute back, so a handover made now counts them.</summary>
        private void MinuteAgo()
        {
            var t = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss");
            // The CASE keeps EndTime null on orders that are still open, so only checked-out
            // orders get an end time and open ones stay open.
            Sql("UPDATE Orders SET StartTime = @T, EndTime = CASE WHEN EndTime IS NULL THEN NULL ELSE @T END", new { T = t });
            Sql("UPDATE RetailOrders SET CreatedAt = @T", new { T = t });
        }

        [Fact]
        public void RetailSaleOnANewDatabaseSavesItsItemsAndLowersStock()
        {
            var beer = Product("青岛啤酒", 20, 8m);

            var id = SellRetail(beer, 3);

            var item = Assert.Single(Orders.GetRetailOrderItems(id));
            // Price 8 times quantity 3 gives the ¥24.00 in the item's text.
            Assert.Equal("青岛啤酒 x3  ¥24.00", item.ToString());
            // Stock started at 20 and three were sold, so 20 - 3 = 17.
            Assert.Equal(17, Products.GetById(beer.Id).Stock);
        }

        [Fact]
        public void OrderQueryFindsTheDaysRoomAndRetailOrders()
        {
            var room = AddRoom("301");
            var orderId = OpenRoom(room, 100m);
            SellRetail(Product("矿泉水", 5, 2m), 1);

            var orders = Orders.QueryOrders("", DateTime.Today, DateTime.Today, null);
            var retail = Orders.QueryRetailOrders(DateTime.Today, DateTime.Today);

            Assert.Equal(orderId, Assert.Single(orders).Id);
            Assert.Equal("进行中", orders[0].StatusText);
            Assert.Equal("现金", Assert.Single(retail).PaymentMethod);
            // The next day's range returns nothing, so the date bounds really filter the retail
            // rows.
            Assert.Empty(Orders.QueryRetailOrders(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1)));
        }

        [Fact]
        public void HandoverShowsTheShiftsTakingsAndTheNextShiftStartsThere()
        {
            var handovers = new NordaNex.Services.ShiftHandoverService(Db);
            var room = AddRoom("302");
            var orderId = OpenRoom(room, 100m);
            // The order is given ten minutes of running time before checkout; MinuteAgo later
            // restamps StartTime again.
            Sql("UPDATE Orders SET StartTime = @T", new { T = DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss") });
            Orders.CheckoutOrder(orderId, 60m, 30m, 30m, "现金", 40m, 0, "退现金");
            SellRetail(Product("薯片", 5, 6m), 2);
            MinuteAgo();

            // The handover is calculated, saved and then calculated again, so the second result
            // shows what the next shift starts from.
            var shift = handovers.CalculateHandoverData("1", "管理员");
            Assert.True(handovers.SaveHandover(shift));
            var next = handovers.CalculateHandoverData("1", "管理员");

            Assert.Equal(1, shift.CheckoutCount);
            // The expected 72 is the 60 passed to CheckoutOrder plus the retail sale of 2 × 6 =
            // 12.
            Assert.Equal(72m, shift.CheckoutAmount);
            Assert.Equal(100m, shift.DepositReceived);
            Assert.Equal(40m, shift.DepositRefundAmount);
            var cash = shift.PaymentMethodDetails.Find(d => d.Method == "现金");
            // Cash adds up to the 100 deposit, nothing at checkout and the 12 from retail.
            Assert.Equal(100m + 0m + 12m, cash!.DepositAmount + cash.CheckoutAmount + cash.RetailAmount);
            // Times are compared in the "s" format, to the second, because the saved time is read
            // back from the database.
            Assert.Equal(shift.HandoverTime.ToString("s"), next.LastHandoverTime?.ToString("s"));
            // Nothing falls after the saved handover, so the next shift starts with no checkouts.
            Assert.Equal(0, next.CheckoutCount);
            Assert.Equal(0m, next.CheckoutAmount);
        }

        [Fact]
        public void HandoverAddsUpGroupsThatShareOnePaymentKey()
        {
            var handovers = new NordaNex.Services.ShiftHandoverService(Db);
            var first = OpenRoom(AddRoom("311"), 100m);
            var second = OpenRoom(AddRoom("312"), 50m);
            // Both are checked out with 30 beyond the deposit; the first has no methods recorded.
            Sql(@"UPDATE Orders SET Status = 2, EndTime = StartTime, TotalAmount = Deposit + 30, PaymentMethod = CASE WHEN Id = @First THEN NULL ELSE '现金' END,
                DepositPaymentMethod = CASE WHEN Id = @First THEN NULL ELSE DepositPaymentMethod END", new { First = first });
            Orders.CreateRetailOrder(6m, "扫码", App.CurrentUserName);
            Orders.CreateRetailOrder(4m, "微信", App.CurrentUserName);
            Sql("UPDATE RetailOrders SET PaymentType = 3 WHERE TotalAmount = 4");
            MinuteAgo();

            // The range from 2000 up to now takes in every row MinuteAgo stamped.
            var details = handovers.GetPaymentMethodDetails("2000-01-01 00:00:00", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            var cash = details.Find(d => d.Method == "现金")!;
            var scan = details.Find(d => d.Method == "扫码")!;

            // Deposits 100 + 50 = 150 over two orders, so the order with no methods recorded is
            // counted under "现金".
            Assert.Equal((150m, 2), (cash.DepositAmount, cash.DepositCount));
            // Each order paid 30 beyond its deposit, so 30 + 30 = 60 at checkout under "现金".
            Assert.Equal((60m, 2), (cash.CheckoutAmount, cash.CheckoutCount));
            // 6 + 4 = 10 over two orders shows that both retail rows land under "扫码".
            Assert.Equal((10m, 2), (scan.RetailAmount, scan.RetailCount));
        }
    }
}
