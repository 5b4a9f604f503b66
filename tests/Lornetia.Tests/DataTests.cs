/*
 * Exercises settings storage, backup and restore, the two data clears, startup migration and
 * revenue reporting. Each test builds rows through helpers inherited from NordaNexTest, such as
 * Product, AddRoom and OpenRoom. It then checks service results and raw rows, read with Scalar or
 * changed with Sql. Steps that depend on each other, like clearing before resetting or resetting
 * before seeding, run in order inside one test.
 */
using System;
using System.IO;
using System.Linq;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Settings, backup and the two clears of SystemManagementControl, and the revenue report.</summary>
    public class DataTests : NordaNexTest
    {
        [Fact]
        public void SettingsAreStoredAndReadBack()
        {
            // A key with no stored row yields the supplied default, and ShowCashOption reads as
            // true before anything is set.
            Assert.Equal("dflt", SystemSettingService.GetSetting("PrinterName", "dflt"));
            Assert.True(SystemSettingService.ShowCashOption());

            SystemSettingService.SetSetting("ShowCashOption", "false", "是否显示现金");
            // Writing the same key again with an empty description keeps the earlier description,
            // as the final assertion checks, while the value is still stored.
            SystemSettingService.SetSetting("ShowCashOption", "false", "");

            Assert.False(SystemSettingService.ShowCashOption());
            Assert.Equal("是否显示现金", Scalar<string>("SELECT Description FROM SystemSettings WHERE Key = 'ShowCashOption'"));
        }

        [Fact]
        public void BackupIsMadeAndRestoresTheData()
        {
            var cola = Product("可口可乐", 3);
            var backups = new BackupService();

            // The backup is taken before the rename, so the backup copy must still hold the
            // original product name.
            Assert.True(backups.PerformBackup());
            Products.Update(cola.Id, "改名", "", "", cola.CategoryId, 9m, 1m, true, 3, true, 1);
            var info = backups.GetBackupInfo();
            var file = Directory.GetFiles(info.Directory, "*.db").Single();
            // Pooled SQLite connections keep the database file open; clearing them lets File.Copy
            // overwrite it.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Copy(file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "lornetia.db"), true);

            Assert.Equal(1, info.Count);
            Assert.Equal("可口可乐", Products.GetById(cola.Id).Name);
        }

        [Fact]
        public void ClearKeepsTheBasicsAndResetKeepsOnlyAdmin()
        {
            var room = AddRoom("601");
            var orderId = OpenRoom(room, 100m);
            Sql("INSERT INTO OrderDeposits (OrderId, Amount, CreatedAt) VALUES (@Id, 50, '2026-01-01 10:00:00')", new { Id = orderId });
            Users.CreateUser("clerk", "1234", "店员", Lornetia.Shared.Models.UserRole.Employee);
            Product("可口可乐", 3);

            // ClearBusinessData must empty Orders and OrderDeposits but keep the room, the product
            // and both users, and the room's own Deposit still reads 200.
            Db.ClearBusinessData();
            Assert.Equal(0, Db.GetCount("Orders"));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM OrderDeposits"));
            Assert.Equal(1, Db.GetCount("Rooms"));
            Assert.Equal(200m, Rooms.GetById(room.Id).Deposit);
            Assert.Equal(1, Db.GetCount("Products"));
            Assert.Equal(2, Db.GetCount("Users"));

            OpenRoom(room, 100m);
            Sql("INSERT INTO OrderDeposits (OrderId, Amount, CreatedAt) VALUES (1, 50, '2026-01-01 10:00:00')");
            // ResetAllData goes further: products, rooms, orders and deposit records all go, and
            // only the admin account survives with a working login.
            Db.ResetAllData();
            Assert.Equal(0, Db.GetCount("Products") + Db.GetCount("Rooms") + Db.GetCount("Orders"));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM OrderDeposits"));
            Assert.Equal("admin", Assert.Single(Users.GetAllUsers()).Username);
            Assert.NotNull(Users.Login("admin", "admin123"));
        }

        [Fact]
        public void StartCopiesOldTablesIntoRoomsAndRepairsDepositsOnce()
        {
            new TableService(Db).CreateTable("A01", "1号台", 0, 20);
            var orderId = OpenRoom(AddRoom("901"), 0m);
            // Emptying Rooms leaves the old table A01 as the only source for the single room
            // checked after Initialize.
            Sql("DELETE FROM Rooms");
            // The whole deposit came from a deposit record, with no initial deposit.
            Sql("UPDATE Orders SET Deposit = 100, InitialDeposit = 0 WHERE Id = @Id", new { Id = orderId });
            Sql("INSERT INTO OrderDeposits (OrderId, Amount, CreatedAt) VALUES (@Id, 100, '2026-01-01 10:00:00')", new { Id = orderId });
            // Removing this log entry makes Initialize run the deposit repair again; the Deposit
            // of 100 already equals the one deposit record, so both must stay at 100 rather than
            // counting the record twice.
            Sql("DELETE FROM __MigrationLog WHERE Name = 'FixDepositV202'");

            Db.Initialize();

            var room = Assert.Single(Rooms.GetAll());
            Assert.Equal("A01", room.RoomNumber);
            Assert.Equal(20m, room.PricePerHalfHour);
            Assert.Equal(100m, Orders.GetOrderById(orderId).Deposit);
            Assert.Equal(100m, Orders.GetTotalDeposit(orderId));
        }

        [Fact]
        public void SampleDataAfterAResetLandsInItsOwnCategories()
        {
            AddRoom("801");
            Product("可口可乐", 3);
            Db.ResetAllData();
            Db.SeedTestData();

            Assert.Equal("水果", Scalar<string>("SELECT c.Name FROM Products p JOIN ProductCategories c ON c.Id = p.CategoryId WHERE p.Name = '苹果'"));
            Assert.Equal("大包", Scalar<string>("SELECT c.Name FROM Rooms r JOIN RoomCategories c ON c.Id = r.CategoryId WHERE r.RoomNumber = '1'"));
        }

        [Fact]
        public void RevenueIsReportedByOpenAndByCheckoutTime()
        {
            var room = AddRoom("701", 20m);
            var orderId = OpenRoom(room, 100m);
            // This UPDATE has no WHERE, so every order starts ten minutes back.
            Sql("UPDATE Orders SET StartTime = @T", new { T = DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss") });
            // Checks out for 30 in total, 20 room fee and 10 goods, refunding 70 of the 100
            // deposit.
            Orders.CheckoutOrder(orderId, 30m, 20m, 10m, "现金", 70m, 0, "退现金");
            var reports = new ReportService(Db);

            var byOpen = reports.GetRevenueByOpenTime(DateTime.Today, DateTime.Today);
            var byCheckout = reports.GetRevenueByCheckoutTime(DateTime.Today, DateTime.Today);
            // A range of yesterday finds no checkouts, so the report filters by checkout day.
            var yesterday = reports.GetRevenueByCheckoutTime(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));

            Assert.Equal(1, byOpen.OpenCount);
            Assert.Equal(30.0, byCheckout.TotalConsumption);
            Assert.Equal(20.0, byCheckout.TotalRoomFee);
            Assert.Equal(1, byCheckout.CheckoutCount);
            Assert.Equal(0, yesterday.CheckoutCount);
        }
    }
}
