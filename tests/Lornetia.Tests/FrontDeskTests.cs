/*
 * Walks the front-desk flow through the services in the order the desk calls them. It opens a
 * room, sells and returns goods, computes fees, checks out, sets the room status and transfers
 * orders between rooms. Elapsed time is faked by rewriting StartTime and pause columns with Sql,
 * so fees and durations depend only on those stored timestamps.
 */
using System;
using System.Linq;
using Lornetia.Shared.Models;
using NordaNex;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>The front desk as MainDeskControl joins the services: open, goods, return, checkout, transfer.</summary>
    public class FrontDeskTests : NordaNexTest
    {
        private void StartedMinutesAgo(int orderId, int minutes)
        {
            Sql("UPDATE Orders SET StartTime = @Start WHERE Id = @Id",
                new { Id = orderId, Start = DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss") });
        }

        [Fact]
        public void RoomIsOpenedSoldToCheckedOutAndWaitsForCleaning()
        {
            var room = AddRoom("101", 30m);
            var cola = Product("可口可乐", 10);
            var orderId = OpenRoom(room, 200m);
            StartedMinutesAgo(orderId, 40);

            var card = Rooms.GetById(room.Id);
            card.ActiveOrder = Orders.GetActiveOrderByRoomId(room.Id, room.RoomNumber);
            Assert.Equal("使用中", card.StatusText);
            Assert.Equal("0小时40分钟", card.DisplayDuration);
            // A room marked in use but with no ActiveOrder shows an empty duration.
            Assert.Equal("", new Room { Status = 1 }.DisplayDuration);

            Orders.AddOrderItem(orderId, cola.Id, cola.Name, cola.Price, 3, 0);
            var returned = Orders.AddOrderItem(orderId, cola.Id, cola.Name, cola.Price, 1, 0);
            // Only the second line, of one bottle, is returned, so stock goes 10 − 3 − 1 + 1 = 7
            // and the bill keeps three bottles at 5, making 15.
            Orders.ReturnOrderItem(returned);
            // Forty minutes at 30 per half-hour come to 60, two half-hours.
            var roomFee = Orders.CalculateRoomFee(orderId);
            var items = Orders.GetOrderItems(orderId);
            decimal productFee = items.Where(i => i.IsReturned == 0 && i.IsGift == 0).Sum(i => i.Price * i.Quantity);
            // The sixth argument is what remains of the 200 deposit: 200 − 60 − 15 = 125.
            Assert.True(Orders.CheckoutOrder(orderId, roomFee + productFee, roomFee, productFee, "现金", 200m - roomFee - productFee, 0, "退现金"));
            // The caller sets the room status after checkout, here to 2, the state the test name
            // calls waiting for cleaning.
            Rooms.UpdateStatus(room.Id, 2);

            Assert.Equal(60m, roomFee);
            Assert.Equal(15m, productFee);
            Assert.Equal(7, Products.GetById(cola.Id).Stock);
            var order = Orders.GetOrderById(orderId);
            Assert.Equal(2, order.Status);
            Assert.Equal(75m, order.TotalAmount);
            Assert.Equal("已结账", order.StatusText);
            Assert.Equal(2, Rooms.GetById(room.Id).Status);
        }

        [Fact]
        public void TransferMovesTheOpenOrderToTheNewRoom()
        {
            var from = AddRoom("201", 30m);
            var to = AddRoom("202", 30m);
            var orderId = OpenRoom(from, 100m);

            Orders.TransferOrder(orderId, from.Id, from.PricePerHalfHour, to.Id, to.RoomNumber);
            // TransferOrder moves the order; the desk then frees the old room and marks the new
            // one in use itself.
            Rooms.UpdateStatus(from.Id, 0);
            Rooms.UpdateStatus(to.Id, 1);

            Assert.Equal(orderId, Orders.GetActiveOrderByRoomId(to.Id, to.RoomNumber).Id);
            Assert.Null(Orders.GetActiveOrderByRoomId(from.Id, from.RoomNumber));
            Assert.Equal(100m, Orders.GetTotalDeposit(orderId));
        }

        [Fact]
        public void TransferredOrderIsBilledForItsRoomsLessItsPauses()
        {
            var first = AddRoom("211", 30m);
            var second = AddRoom("212", 50m);
            var third = AddRoom("213", 80m);
            var orderId = OpenRoom(first, 100m);
            Orders.TransferOrder(orderId, first.Id, first.PricePerHalfHour, second.Id, second.RoomNumber);
            Orders.TransferOrder(orderId, second.Id, second.PricePerHalfHour, third.Id, third.RoomNumber);
            var order = Orders.GetOrderById(orderId);
            // After two transfers the order still remembers the first room and its price.
            Assert.Equal(first.Id, order.OriginalRoomId);
            Assert.Equal(30m, order.OriginalPricePerHalfHour);

            // 90 minutes before the transfer and 10 after, paused for the last 70: a running pause is deducted.
            string Ago(int minutes) => DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss");
            Sql("UPDATE Orders SET StartTime = @S, TransferTime = @T, IsPaused = 1, PauseStartTime = @P WHERE Id = @Id", new { Id = orderId, S = Ago(100), T = Ago(10), P = Ago(70) });
            // The 70 paused minutes fit inside the 90-minute first part, leaving 20 minutes billed
            // as one half-hour at 30. The 10 minutes in room 213 are one half-hour at 80, and room
            // 212's rate of 50 never appears.
            Assert.Equal(30m + 80m, Orders.CalculateRoomFee(orderId));

            // 10 minutes before the transfer and 60 after, 50 of them paused: the pause beyond the first 10 is taken off the second part.
            Sql("UPDATE Orders SET StartTime = @S, TransferTime = @T, IsPaused = 0, PausedSeconds = 3000 WHERE Id = @Id", new { Id = orderId, S = Ago(70), T = Ago(60) });
            // The first 10 minutes are all paused, so the first room costs nothing; the other 40
            // paused minutes leave 20 of the 60, one half-hour at 80.
            Assert.Equal(80m, Orders.CalculateRoomFee(orderId));
        }

        [Fact]
        public void ReturnedItemRestoresStockOnce()
        {
            var cola = Product("可口可乐", 10);
            var orderId = OpenRoom(AddRoom("221"), 100m);
            var item = Orders.AddOrderItem(orderId, cola.Id, cola.Name, cola.Price, 2, 0);

            Orders.ReturnOrderItem(item);
            // A second return of the same item must not add the two bottles back again, and
            // exchanging a returned item returns 0 and adds no line.
            Orders.ReturnOrderItem(item);
            Assert.Equal(0, Orders.ExchangeOrderItem(item, cola.Id, cola.Name, cola.Price, 1));

            Assert.Equal(10, Products.GetById(cola.Id).Stock);
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM OrderItems WHERE OrderId = @Id", new { Id = orderId }));
        }
    }
}
