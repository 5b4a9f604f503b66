using System;
using System.Data.SQLite;
using System.IO;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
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
            SQLiteConnection.ClearAllPools();
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (Directory.Exists(data)) Directory.Delete(data, true);
            Db = new DatabaseService();
            Db.Initialize();
            Users = new UserService(Db);
            Orders = new OrderService(Db);
            Rooms = new RoomService(Db);
            Products = new ProductService(Db);
            new SystemSettingService(Db);
        }
    }
}
