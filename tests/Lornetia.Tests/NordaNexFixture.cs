/*
 * Base class for the database tests. xUnit builds a new instance for each test, so every test gets
 * an empty Data folder, a newly initialized database, its own services and the admin as the
 * current user. Helpers add categories, products and rooms, open a room the way the desk does, and
 * run raw SQL through short-lived connections.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Dapper;
using Lornetia.Shared.Models;
using NordaNex;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>
    /// Every test class marked with this collection runs in turn, because all of them use the same
    /// database file under the base directory.
    /// </summary>
    [CollectionDefinition("database")]
    public class DatabaseCollection { }

    /// <summary>
    /// Starts NordaNex's data side on an empty Data folder, as App.OnStartup joins it. Tests that
    /// share the database file are in the "database" collection, so they run one after another.
    /// </summary>
    [Collection("database")]
    public abstract class NordaNexTest
    {
        protected readonly DatabaseService Db;
        protected readonly UserService Users;
        protected readonly OrderService Orders;
        protected readonly RoomService Rooms;
        protected readonly ProductService Products;

        protected NordaNexTest()
        {
            // Pooled connections can keep the database file open, which would make the Data folder
            // fail to delete, so the pools are emptied first.
            SQLiteConnection.ClearAllPools();
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            // Backup is deleted too, so no files from an earlier test carry over.
            foreach (var dir in new[] { data, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup") })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Db = new DatabaseService();
            Db.Initialize();
            Users = new UserService(Db);
            Orders = new OrderService(Db);
            Rooms = new RoomService(Db);
            Products = new ProductService(Db);
            // The instance is kept for nothing; only its constructor's work is wanted before the
            // static setting calls the tests make.
            new SystemSettingService(Db);
            // Services read App's statics, so the admin is logged in here; OpenRoom, for example,
            // passes App.CurrentUserName into the order.
            App.CurrentUser = Users.Login("admin", "admin123");
        }

        /// <summary>
        /// Each call adds a new category, so every product made by the Product helper gets its own.
        /// </summary>
        protected ProductCategory Category(string name = "饮料") => new ProductCategoryService(Db).Add(name, 1, true);

        protected Product Product(string name, int stock, decimal price = 5m) =>
            Products.Add(name, "", Products.GenerateShortCode(name), Category().Id, price, 2m, true, stock, true, 1);

        protected Room AddRoom(string number, decimal pricePerHalfHour = 30m)
        {
            // Each room also gets a new room category, so rooms never share one.
            var category = new RoomCategoryService(Db).Add("小包", "S", 1);
            return Rooms.Add(number + "号房", number, category.Id, pricePerHalfHour, 200m);
        }

        /// <summary>Opens a room as MainDeskControl does after OpenRoomWindow took the deposit.</summary>
        protected int OpenRoom(Room room, decimal deposit)
        {
            // The order is created before the room status is set to 1, the same order of steps the
            // desk follows.
            int orderId = Orders.CreateOrder(room.Id, room.RoomNumber, deposit, App.CurrentUserName, "现金", "", "");
            Rooms.UpdateStatus(room.Id, 1);
            return orderId;
        }

        protected void Sql(string sql, object? args = null)
        {
            // Each helper opens and disposes its own connection, so no connection stays open
            // between statements.
            using var conn = Db.GetConnection();
            conn.Execute(sql, args);
        }

        protected T Scalar<T>(string sql, object? args = null)
        {
            using var conn = Db.GetConnection();
            return conn.ExecuteScalar<T>(sql, args);
        }
    }
}
