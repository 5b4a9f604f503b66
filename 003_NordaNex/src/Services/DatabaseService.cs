/*
 * Locates one SQLite database file for the application, builds and upgrades its schema, and offers
 * seeding, counting and wipe operations on it. The constructor fixes the file path, moves a
 * database over from an older folder when the new place has none, and then creates five service
 * objects, handing each of them this instance. Initialize must run before the others. It creates
 * the tables, adds columns that older databases lack and repairs old rows. Most upgrade steps sit
 * in their own try block, so a failing step is skipped and start-up continues. Initialize,
 * SeedTestData, GetCount and the two wipe methods each open a connection through GetConnection and
 * dispose it before returning.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dapper;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    /// <summary>
    /// Holds only the database path and the service objects, with no open connection of its own.
    /// Each operation works on a fresh connection, so concurrent callers depend on SQLite's own
    /// locking and on the busy timeout in the connection string.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Full path of the database file. It is set once in the constructor, before any service is
        /// created, and both ConnectionString and GetConnection build on it.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// These five properties are assigned once, at the end of the constructor, each with a
        /// service built around this instance. The private setters mean code outside this class
        /// cannot swap them.
        /// </summary>
        public UserService UserService { get; private set; }
        public RoomService RoomService { get; private set; }
        public ProductService ProductService { get; private set; }
        public OrderService OrderService { get; private set; }
        public StockService StockService { get; private set; }

        public DatabaseService()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo dirInfo = new DirectoryInfo(baseDir);
            // When the program runs from a folder named "App" (in any letter case), data is kept
            // beside that folder rather than inside it. For example, a base folder …\Pos\App puts
            // the database at …\Pos\Data\lornetia.db.
            if (dirInfo.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
            {
                baseDir = dirInfo.Parent.FullName;
            }
            string dataDir = Path.Combine(baseDir, "Data");
            // The folder has to exist before the first connection is opened. SQLite can create a
            // missing database file but not the directories above it.
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            _dbPath = Path.Combine(dataDir, "lornetia.db");

            /* 数据库迁移：如果新数据目录没有数据库，而旧目录下有，则移动过来 */
            if (!File.Exists(_dbPath))
            {
                // Older layouts kept the database in a "lornetia" subfolder. It is only picked up
                // when the new location has no file, so an existing database is never overwritten.
                string oldSubDir = Path.Combine(baseDir, "lornetia");
                string oldDbPath = Path.Combine(oldSubDir, "lornetia.db");
                // The old file is taken over only when it exists and the new path is still free.
                // Every failure here is swallowed, so the constructor always goes on. If neither
                // the move nor the copy works, the first connection creates a new, empty database
                // at _dbPath.
                if (File.Exists(oldDbPath))
                {
                    try
                    {
                        // Move leaves a single copy of the database. Directory.Delete with
                        // recursive set to false removes the old folder only when it is empty; any
                        // file left in it makes the call throw, and that error is ignored. If the
                        // move itself throws, the copy below refuses to overwrite and leaves the
                        // old file in place.
                        File.Move(oldDbPath, _dbPath);
                        /* 尝试删除旧空目录 */
                        try { Directory.Delete(oldSubDir, false); } catch { }
                    }
                    catch
                    {
                        /* 移动失败则尝试复制 */
                        try { File.Copy(oldDbPath, _dbPath, false); } catch { }
                    }
                }
            }

            // The services are built only after _dbPath is final, including any file moved in
            // above. Any connection they obtain through this instance therefore points at the
            // database in its current location.
            UserService = new UserService(this);
            RoomService = new RoomService(this);
            ProductService = new ProductService(this);
            OrderService = new OrderService(this);
            StockService = new StockService(this);
        }

        /// <summary>
        /// 获取 SQLite 连接字符串
        /// </summary>
        public string ConnectionString
        {
            // BusyTimeout makes a connection that finds the database locked by another connection
            // keep retrying for up to 5000 ms before it reports an error, instead of failing at
            // once.
            get { return "Data Source=" + _dbPath + ";BusyTimeout=5000"; }
        }

        public SQLiteConnection GetConnection()
        {
            // Each call returns a new connection that is already open. This class keeps no
            // reference to it, so the caller owns it and must dispose it, as every method below
            // does with a using block.
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + _dbPath + ";BusyTimeout=5000");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 初始化数据库表结构（如果不存在则创建）
        /// </summary>
        public void Initialize()
        {
            // Order matters in this method. The core tables are created first, and the upgrade
            // statements that follow then either add columns that an older database lacks or fail
            // harmlessly. An ALTER on a new database fails for one of two reasons: the column is
            // already in the CREATE, or the table is only created further down. For OrderItems,
            // the retail and stock tables and ShiftHandovers, the later CREATE statements already
            // carry the columns those ALTERs add.
            using (SQLiteConnection conn = GetConnection())
            {
                // Username is unique, so each of the lookups below by the name 'admin' matches at
                // most one row.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Users (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Username TEXT NOT NULL UNIQUE,
                        PasswordHash TEXT NOT NULL,
                        DisplayName TEXT,
                        Role INTEGER NOT NULL,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        AllowEditDiscount INTEGER NOT NULL DEFAULT 1,
                        LastLoginTime TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                // The room table from the older layout. It is still created so that the one-time
                // copy into Rooms further down always has a table to read from.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Tables (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TableNumber TEXT NOT NULL UNIQUE,
                        Name TEXT NOT NULL,
                        Type INTEGER NOT NULL,
                        Status INTEGER NOT NULL DEFAULT 0,
                        HourlyRate REAL NOT NULL,
                        StartTime TEXT,
                        CurrentOrderId INTEGER,
                        Note TEXT,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                // Deposit holds the whole stay money of an order: InitialDeposit plus the sum of
                // that order's OrderDeposits rows. The FixDeposit steps below rebuild that
                // relation for rows written before InitialDeposit existed.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Orders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TableId INTEGER NOT NULL,
                        TableNumber TEXT NOT NULL,
                        RoomId INTEGER,
                        RoomNumber TEXT,
                        UserId TEXT,
                        StartTime TEXT NOT NULL,
                        EndTime TEXT,
                        DurationHours REAL,
                        Deposit REAL NOT NULL DEFAULT 0,
                        InitialDeposit REAL NOT NULL DEFAULT 0,
                        DepositPaymentMethod TEXT,
                        PaymentMethod TEXT,
                        PaymentOrderNo TEXT DEFAULT '',
                        PaymentType INTEGER,
                        RoomFee REAL NOT NULL DEFAULT 0,
                        ProductFee REAL NOT NULL DEFAULT 0,
                        TotalAmount REAL NOT NULL,
                        PaidAmount REAL,
                        ExtraAmount REAL NOT NULL DEFAULT 0,
                        RefundAmount REAL NOT NULL DEFAULT 0,
                        RefundMethod TEXT,
                        RefundPaymentOrderNo TEXT DEFAULT '',
                        IsPaused INTEGER NOT NULL DEFAULT 0,
                        PausedSeconds INTEGER NOT NULL DEFAULT 0,
                        PauseStartTime TEXT,
                        Discount REAL NOT NULL DEFAULT 0,
                        DiscountNote TEXT DEFAULT '',
                        Status INTEGER NOT NULL DEFAULT 0,
                        Note TEXT,
                        OperatorId INTEGER NOT NULL,
                        OperatorName TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS ProductCategories (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        SortOrder INTEGER NOT NULL DEFAULT 0,
                        AllowSale INTEGER NOT NULL DEFAULT 1,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                // ShortCode is not part of this definition. It is added by an ALTER later in this
                // method, and SeedTestData writes to it, so seeding depends on Initialize having
                // run first.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Products (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        Barcode TEXT,
                        CategoryId INTEGER NOT NULL,
                        Price REAL NOT NULL DEFAULT 0,
                        Cost REAL NOT NULL DEFAULT 0,
                        ManageStock INTEGER NOT NULL DEFAULT 0,
                        Stock INTEGER NOT NULL DEFAULT 0,
                        AllowGift INTEGER NOT NULL DEFAULT 0,
                        Status INTEGER NOT NULL DEFAULT 1,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS RoomCategories (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        Code TEXT,
                        SortOrder INTEGER NOT NULL DEFAULT 0,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                // RoomNumber is unique, and Deposit is the per-room amount. SeedTestData fills
                // this table only while it is empty, and the copy from Tables fills it likewise.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Rooms (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        RoomNumber TEXT NOT NULL UNIQUE,
                        CategoryId INTEGER NOT NULL,
                        PricePerHalfHour REAL NOT NULL DEFAULT 0,
                        Deposit REAL NOT NULL DEFAULT 0,
                        Status INTEGER NOT NULL DEFAULT 0,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                /* 迁移：为 Orders 表添加新字段（SQLite 不支持 ADD COLUMN IF NOT EXISTS，用 try-catch 忽略已存在的列） */
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RoomNumber TEXT"); } catch { /* 列已存在则忽略 */ }
                // Each ALTER has its own try, so a column that already exists does not stop the
                // statements after it. SQLite accepts a NOT NULL column here only because it comes
                // with a DEFAULT, which also fills every existing row; for example, older orders
                // get Deposit 0.
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN Deposit REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN IsPaused INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN PausedSeconds INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RoomId INTEGER"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN PauseStartTime TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RoomFee REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN ProductFee REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN PaymentMethod TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN DepositPaymentMethod TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN UserId TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RefundAmount REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN ExtraAmount REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RefundMethod TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN PaymentOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RefundPaymentOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                // Orders already exists at this point, so on a new database these columns are
                // really added. They are not part of the CREATE statement above.
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN YeepayOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN Discount REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN DiscountNote TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN OriginalRoomId INTEGER DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN OriginalPricePerHalfHour REAL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN TransferTime TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                // Users is created at the top of this method, so this column and RoleId and
                // CanGift below are added on every database that lacks them, new ones included.
                try { conn.Execute("ALTER TABLE Users ADD COLUMN AllowEditDiscount INTEGER NOT NULL DEFAULT 1"); } catch { /* 列已存在则忽略 */ }
                // 支付配置表（易宝支付预留）
                try { conn.Execute(@"CREATE TABLE IF NOT EXISTS PaymentConfig (
                        Id INTEGER PRIMARY KEY,
                        MerchantNo TEXT DEFAULT '',
                        AppKey TEXT DEFAULT '',
                        AppSecret TEXT DEFAULT ''
                    )"); } catch { /* 表已存在则忽略 */ }
                // ShiftHandovers is created near the end of this method. On a new database these
                // two statements fail, and the CREATE there already includes both columns.
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DepositRefundAmount REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DepositRefundCount INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN RefundPaymentOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Users ADD COLUMN RoleId INTEGER"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE Users ADD COLUMN CanGift INTEGER DEFAULT 1"); } catch { /* 列已存在则忽略 */ }
                // The UPDATE sits in the same try and after the ALTER, so it runs only when the
                // Role column has just been added. Existing users then get 1 and the admin account
                // is raised to 2. When Users already has Role, as every new database does, the
                // ALTER throws and the UPDATE is skipped.
                try { conn.Execute("ALTER TABLE Users ADD COLUMN Role INTEGER NOT NULL DEFAULT 1"); conn.Execute("UPDATE Users SET Role = 2 WHERE Username = 'admin' AND Role < 2"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE OrderDeposits ADD COLUMN YeepayOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                // 交款失败订单表
                try { conn.Execute(@"CREATE TABLE IF NOT EXISTS FailedOrders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderType TEXT NOT NULL DEFAULT 'room',
                        OrderNo TEXT NOT NULL,
                        YeepayOrderNo TEXT DEFAULT '',
                        Amount REAL NOT NULL DEFAULT 0,
                        AuthCode TEXT DEFAULT '',
                        Status TEXT NOT NULL DEFAULT 'pending',
                        RetryCount INTEGER NOT NULL DEFAULT 0,
                        LastQueryTime TEXT,
                        Remark TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )"); } catch { /* 表已存在则忽略 */ }
                // 系统设置表
                try { conn.Execute(@"CREATE TABLE IF NOT EXISTS SystemSettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Key TEXT NOT NULL UNIQUE,
                    Value TEXT NOT NULL DEFAULT '',
                    Description TEXT DEFAULT '',
                    UpdatedAt TEXT NOT NULL
                )"); } catch { /* 表已存在则忽略 */ }
                // 逗留金记录表（预存/补录的分段支付记录）
                try { conn.Execute(@"CREATE TABLE IF NOT EXISTS OrderDeposits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderId INTEGER NOT NULL,
                        Amount REAL NOT NULL,
                        PaymentMethod TEXT NOT NULL DEFAULT '现金',
                        PaymentOrderNo TEXT DEFAULT '',
                        OperatorName TEXT DEFAULT '',
                        Note TEXT DEFAULT '',
                        CreatedAt TEXT NOT NULL
                    )"); } catch { /* 表已存在则忽略 */ }
                // 添加 InitialDeposit 字段（区分进房时塞入的逗留金和补交的押金）
                try { conn.Execute("ALTER TABLE Orders ADD COLUMN InitialDeposit REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                // 迁移旧数据：让 InitialDeposit = Deposit，然后 Deposit = InitialDeposit + 记录合计
                // 只执行一次，用 __MigrationLog 记录已迁移的迁移
                try {
                    // __MigrationLog keeps one row per one-time repair, and Name is unique. Both
                    // repairs share one try block, so a throwing step skips everything after it. A
                    // repair whose log row has not yet been written runs again on the next
                    // Initialize.
                    conn.Execute("CREATE TABLE IF NOT EXISTS __MigrationLog (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE)");
                    int v200 = conn.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM __MigrationLog WHERE Name = 'FixDepositV200'");
                    if (v200 == 0)
                    {
                        // Worked example: an order with Deposit 300 and OrderDeposits rows
                        // totalling 100 gets InitialDeposit 300 and then Deposit 300 + 100 = 400.
                        // An order with no rows gets 0 from COALESCE, so its Deposit stays the
                        // same.
                        conn.Execute("UPDATE Orders SET InitialDeposit = Deposit");
                        conn.Execute(@"
                            UPDATE Orders SET Deposit = InitialDeposit + (
                                SELECT CAST(COALESCE(SUM(od.Amount), 0) AS REAL)
                                FROM OrderDeposits od WHERE od.OrderId = Orders.Id
                            )
                        ");
                        conn.Execute("INSERT INTO __MigrationLog (Name) VALUES ('FixDepositV200')");
                    }
                    // 第二次修复：之前的迁移把记录合计也算进去了，导致重复
                    int v202 = conn.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM __MigrationLog WHERE Name = 'FixDepositV202'");
                    if (v202 == 0)
                    {
                        // Worked example: an order left at Deposit 400 with records totalling 100
                        // gets InitialDeposit 400 − 100 = 300, and the later step gives Deposit
                        // 300 + 100 = 400 again. The CAST makes the empty-sum fallback a REAL 0
                        // rather than an integer.
                        conn.Execute(@"
                            UPDATE Orders SET InitialDeposit = Deposit - (
                                SELECT CAST(COALESCE(SUM(od.Amount), 0) AS REAL)
                                FROM OrderDeposits od WHERE od.OrderId = Orders.Id
                            )
                        ");
                        // Zero means the records make up the whole Deposit, with no initial deposit.
                        // A negative result means Deposit never held the records; InitialDeposit
                        // then falls back to the full Deposit, and the next step adds the records
                        // on top of it.
                        conn.Execute("UPDATE Orders SET InitialDeposit = Deposit WHERE InitialDeposit < 0");
                        conn.Execute(@"
                            UPDATE Orders SET Deposit = InitialDeposit + (
                                SELECT CAST(COALESCE(SUM(od.Amount), 0) AS REAL)
                                FROM OrderDeposits od WHERE od.OrderId = Orders.Id
                            )
                        ");
                        conn.Execute("INSERT INTO __MigrationLog (Name) VALUES ('FixDepositV202')");
                    }
                }
                catch { /* 忽略迁移错误 */ }

                // 角色表
                try { conn.Execute(@"CREATE TABLE IF NOT EXISTS Roles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL UNIQUE,
                    Description TEXT DEFAULT '',
                    CreatedAt TEXT NOT NULL
                )"); } catch { /* 表已存在则忽略 */ }

                // 角色-权限关联表（一个角色可以被多个权限点关联）
                try { conn.Execute(@"CREATE TABLE IF NOT EXISTS RolePermissions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RoleId INTEGER NOT NULL,
                    PermissionCode TEXT NOT NULL,
                    FOREIGN KEY (RoleId) REFERENCES Roles(Id)
                )"); } catch { /* 表已存在则忽略 */ }

                // 确保管理员角色有 desk_order 权限（老版本升级时补记）
                try
                {
                    // ExecuteScalar<int?> yields null when no role row is found, and that becomes
                    // 0. On a new database Roles has only just been created and is empty, so this
                    // step is skipped. The full permission list granted further down already
                    // includes desk_order.
                    int adminRoleId = conn.ExecuteScalar<int?>("SELECT Id FROM Roles WHERE Name = '管理员'") ?? 0;
                    if (adminRoleId > 0)
                    {
                        int hasDeskOrder = conn.ExecuteScalar<int>(
                            "SELECT COUNT(*) FROM RolePermissions WHERE RoleId = @RoleId AND PermissionCode = 'desk_order'",
                            new { RoleId = adminRoleId });
                        if (hasDeskOrder == 0)
                        {
                            conn.Execute("INSERT INTO RolePermissions (RoleId, PermissionCode) VALUES (@RoleId, 'desk_order')",
                                new { RoleId = adminRoleId });
                        }
                    }
                }
                catch { }

                // 同步 Rooms 表数据从旧的 Tables 表（仅在 Rooms 表为空时执行一次）
                try
                {
                    // The copy from the old table runs only while Rooms has no rows. Once any room
                    // exists, whether copied, seeded or added by users, it never runs again.
                    int roomCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Rooms");
                    if (roomCount == 0)
                    {
                        // 检查旧 Tables 表是否存在数据
                        int tableCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Tables'");
                        // This counts schema entries named Tables, not rows. Tables is created at
                        // the top of this method, so it is always found here. An empty Tables
                        // table simply copies nothing, and Rooms stays empty for SeedTestData.
                        if (tableCount > 0)
                        {
                            // Field mapping example: an old row with Id 7, Name NULL, TableNumber
                            // 'A7', HourlyRate 40 and Status 2 becomes a room named '包间7',
                            // numbered 'A7', with PricePerHalfHour 40, Deposit 500, category 1 and
                            // Status 0. Only Status 1 is carried over; every other status becomes
                            // 0.
                            conn.Execute(@"
                                INSERT INTO Rooms (Name, RoomNumber, CategoryId, PricePerHalfHour, Deposit, Status, IsEnabled, CreatedAt, UpdatedAt)
                                SELECT 
                                    COALESCE(Name, '包间' || Id) AS Name,
                                    COALESCE(TableNumber, 'B' || Id) AS RoomNumber,
                                    1 AS CategoryId,
                                    COALESCE(HourlyRate, 50) AS PricePerHalfHour,
                                    500 AS Deposit,
                                    CASE WHEN Status = 0 THEN 0 WHEN Status = 1 THEN 1 ELSE 0 END AS Status,
                                    COALESCE(IsEnabled, 1) AS IsEnabled,
                                    COALESCE(CreatedAt, datetime('now','localtime')) AS CreatedAt,
                                    COALESCE(UpdatedAt, datetime('now','localtime')) AS UpdatedAt
                                FROM Tables");
                        }
                    }
                }
                catch { /* 忽略同步错误 */ }

                /* 数据迁移：将 Orders 表中 RoomNumber 为空但 TableNumber 有值的行补全 */
                try
                {
                    // The statement can run on every start: rows it has already filled no longer
                    // match the WHERE clause, so it only touches rows that are still empty.
                    conn.Execute(@"
                        UPDATE Orders SET RoomNumber = TableNumber 
                        WHERE (RoomNumber IS NULL OR RoomNumber = '') AND TableNumber IS NOT NULL");
                }
                catch { /* 忽略迁移错误 */ }

                /* 迁移：为 OrderItems 表添加退换货标识字段 */
                try { conn.Execute("ALTER TABLE OrderItems ADD COLUMN IsReturned INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                // OrderItems is created further down. On a new database these ALTERs fail, and the
                // CREATE statement there already holds every one of these columns.
                try { conn.Execute("ALTER TABLE OrderItems ADD COLUMN ExchangedFromItemId INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE OrderItems ADD COLUMN ExchangedFromProductName TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE OrderItems ADD COLUMN UpdatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE OrderItems ADD COLUMN Amount REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }

                /* 迁移：自动匹配旧数据中的退换货关系（退货 -> 换货同订单内1分钟内新增商品） */
                try
                {
                    // Only returned items that are not yet linked are read, so items matched in
                    // earlier runs are not matched again. Dapper returns each row as a dynamic
                    // object.
                    var returnedItems = conn.Query(@"
                        SELECT Id, OrderId, ProductName, UpdatedAt 
                        FROM OrderItems 
                        WHERE IsReturned = 1 AND IFNULL(ExchangedFromItemId, 0) = 0
                    ").ToList();

                    foreach (var returned in returnedItems)
                    {
                        // SQLite hands INTEGER values back as 64-bit numbers; the explicit casts
                        // convert them at run time. A NULL UpdatedAt stays null as a string, so
                        // datetime(NULL) in the query matches no rows and that return stays
                        // unlinked.
                        int returnedId = (int)returned.Id;
                        string returnedProductName = (string)returned.ProductName;
                        int orderId = (int)returned.OrderId;
                        string updatedAt = (string)returned.UpdatedAt;

                        /* 查找同订单内，未被退货，且没被关联过，CreatedAt 在退货时间 0-60 秒内的商品 */
                        conn.Execute(@"
                            UPDATE OrderItems
                            SET ExchangedFromItemId = @ReturnedId,
                                ExchangedFromProductName = @ReturnedProductName
                            WHERE OrderId = @OrderId
                              AND IsReturned = 0
                              AND IFNULL(ExchangedFromItemId, 0) = 0
                              AND (ExchangedFromProductName IS NULL OR ExchangedFromProductName = '')
                              AND Id != @ReturnedId
                              AND datetime(CreatedAt) >= datetime(@UpdatedAt)
                              AND datetime(CreatedAt) <= datetime(@UpdatedAt, '+60 seconds')
                        ", new { ReturnedId = returnedId, ReturnedProductName = returnedProductName, OrderId = orderId, UpdatedAt = updatedAt });
                    }
                }
                catch { /* 忽略迁移错误 */ }

                /* 迁移：为 RetailOrders 和 StockOutOrders 表添加 UpdatedAt 字段 */
                try { conn.Execute("ALTER TABLE RetailOrders ADD COLUMN UpdatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                // These tables are created further down, so on a new database every ALTER in this
                // run fails, and the CREATE statements already include the columns.
                try { conn.Execute("ALTER TABLE RetailOrders ADD COLUMN YeepayOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE RetailOrders ADD COLUMN PaymentOrderNo TEXT DEFAULT ''"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE RetailOrderItems ADD COLUMN UpdatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE RetailOrderItems ADD COLUMN IsReturned INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE RetailOrderItems ADD COLUMN IsGift INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockInOrders ADD COLUMN OperatorName TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockInOrders ADD COLUMN CreatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockInOrders ADD COLUMN UpdatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockInOrderItems ADD COLUMN ShortCode TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockInOrderItems ADD COLUMN Barcode TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockInOrderItems ADD COLUMN CreatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockOutOrders ADD COLUMN OperatorName TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockOutOrders ADD COLUMN CreatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockOutOrders ADD COLUMN UpdatedAt TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockOutOrderItems ADD COLUMN ShortCode TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockOutOrderItems ADD COLUMN Barcode TEXT"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE StockOutOrderItems ADD COLUMN CreatedAt TEXT"); } catch { /* 列已存在则忽略 */ }

                /* 为 Products 表添加 ShortCode 字段 */
                try { conn.Execute("ALTER TABLE Products ADD COLUMN ShortCode TEXT"); } catch { /* 列已存在则忽略 */ }

                /* 迁移：交接班记录添加实收款统计字段 */
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DepositReceived REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                // ShiftHandovers is only created further down, so on a new database these
                // statements fail. The CREATE statement there includes all of these columns.
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN ProductReceived REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN RoomFeeReceived REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DepositExtraReceived REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DepositExtraReceivedCount INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DiscountAmount REAL NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }
                try { conn.Execute("ALTER TABLE ShiftHandovers ADD COLUMN DiscountCount INTEGER NOT NULL DEFAULT 0"); } catch { /* 列已存在则忽略 */ }

                /* 数据修正：为 Deposit = 0 的旧订单补录逗留金（使用当前房间的逗留金金额） */
                try
                {
                    /* 优先通过 RoomId 查找房间的逗留金 */
                    conn.Execute(@"
                        UPDATE Orders SET Deposit = COALESCE((
                            SELECT COALESCE(r.Deposit, 0) 
                            FROM Rooms r 
                            WHERE r.Id = Orders.RoomId
                        ), 0)
                        WHERE Deposit = 0 AND Status = 0 AND RoomId IS NOT NULL");

                    /* 对于没有 RoomId 的历史订单，通过 RoomNumber 查找房间 */
                    conn.Execute(@"
                        UPDATE Orders SET Deposit = COALESCE((
                            SELECT COALESCE(r.Deposit, 0) 
                            FROM Rooms r 
                            WHERE r.RoomNumber = Orders.TableNumber
                        ), 0)
                        WHERE Deposit = 0 AND Status = 0 AND (RoomId IS NULL OR RoomId = 0)");
                }
                catch { /* 忽略补录错误 */ }

                /* 修正旧数据：重新计算订单明细的 Amount（赠品校正） */
                try
                {
                    // Rows whose Amount is NULL are touched, and so are rows with Amount 0 that
                    // are not gifts. A gift line gets 0; any other line gets Price × Quantity, for
                    // example 5.00 × 3 = 15.00.
                    conn.Execute(@"
                        UPDATE OrderItems SET Amount = CASE WHEN IsGift = 1 THEN 0 ELSE Price * Quantity END
                        WHERE Amount IS NULL OR Amount = 0 AND IsGift = 0");
                }
                catch { /* 忽略补录错误 */ }

                /* 修复：不管理库存且库存小于0的商品强制设为0（旧数据残留问题） */
                try
                {
                    // Only products that do not track stock are reset. A product with ManageStock
                    // 1 keeps a negative count untouched.
                    conn.Execute("UPDATE Products SET Stock = 0 WHERE ManageStock = 0 AND Stock < 0");
                }
                catch { /* 忽略修复错误 */ }

                // OrderItems is created only after the repairs that touch it. On a new database
                // those repairs threw and were ignored, and the table created here already has the
                // full column set.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS OrderItems (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderId INTEGER NOT NULL,
                        ProductId INTEGER NOT NULL,
                        ProductName TEXT NOT NULL,
                        Price REAL NOT NULL,
                        Quantity INTEGER NOT NULL DEFAULT 1,
                        Amount REAL NOT NULL DEFAULT 0,
                        IsGift INTEGER NOT NULL DEFAULT 0,
                        IsReturned INTEGER NOT NULL DEFAULT 0,
                        ExchangedFromItemId INTEGER NOT NULL DEFAULT 0,
                        ExchangedFromProductName TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                // RetailOrders is created here, after the ALTERs on it further up. Those ALTERs
                // matter only for databases where the table already existed.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS RetailOrders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TotalAmount REAL NOT NULL,
                        PaidAmount REAL,
                        PaymentType INTEGER,
                        PaymentOrderNo TEXT DEFAULT '',
                        YeepayOrderNo TEXT DEFAULT '',
                        Note TEXT,
                        OperatorId INTEGER NOT NULL,
                        OperatorName TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT
                    )");

                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS RetailOrderItems (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        RetailOrderId INTEGER NOT NULL,
                        ProductId INTEGER NOT NULL,
                        ProductName TEXT NOT NULL,
                        Price REAL NOT NULL,
                        Quantity INTEGER NOT NULL DEFAULT 1,
                        Amount REAL NOT NULL,
                        IsGift INTEGER NOT NULL DEFAULT 0,
                        IsReturned INTEGER NOT NULL DEFAULT 0,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT
                    )");

                /* 入库单表 */
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS StockInOrders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderNo TEXT NOT NULL UNIQUE,
                        CreateTime TEXT NOT NULL,
                        Remark TEXT,
                        Status INTEGER NOT NULL DEFAULT 0,
                        OperatorName TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                /* 入库单明细表 */
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS StockInOrderItems (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StockInOrderId INTEGER NOT NULL,
                        ProductId INTEGER NOT NULL,
                        ProductName TEXT NOT NULL,
                        ShortCode TEXT,
                        Barcode TEXT,
                        Price REAL NOT NULL,
                        Quantity INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL
                    )");

                /* 出库单表 */
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS StockOutOrders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderNo TEXT NOT NULL UNIQUE,
                        CreateTime TEXT NOT NULL,
                        Remark TEXT,
                        Status INTEGER NOT NULL DEFAULT 0,
                        OperatorName TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )");

                /* 出库单明细表 */
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS StockOutOrderItems (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StockOutOrderId INTEGER NOT NULL,
                        ProductId INTEGER NOT NULL,
                        ProductName TEXT NOT NULL,
                        ShortCode TEXT,
                        Barcode TEXT,
                        Price REAL NOT NULL,
                        Quantity INTEGER NOT NULL DEFAULT 1,
                        CreatedAt TEXT NOT NULL
                    )");

                // The columns that the ShiftHandovers ALTERs add are already part of this
                // definition, so new and upgraded databases share them.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS ShiftHandovers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        HandoverTime TEXT NOT NULL,
                        LastHandoverTime TEXT,
                        OpenCount INTEGER NOT NULL DEFAULT 0,
                        CheckoutCount INTEGER NOT NULL DEFAULT 0,
                        CheckoutAmount REAL NOT NULL DEFAULT 0,
                        InUseCount INTEGER NOT NULL DEFAULT 0,
                        TotalReceived REAL NOT NULL DEFAULT 0,
                        PaymentAmount REAL NOT NULL DEFAULT 0,
                        PaymentCount INTEGER NOT NULL DEFAULT 0,
                        RefundAmount REAL NOT NULL DEFAULT 0,
                        RefundCount INTEGER NOT NULL DEFAULT 0,
                        DepositRefundAmount REAL NOT NULL DEFAULT 0,
                        DepositRefundCount INTEGER NOT NULL DEFAULT 0,
                        UserId TEXT,
                        UserName TEXT,
                        DepositReceived REAL NOT NULL DEFAULT 0,
                        ProductReceived REAL NOT NULL DEFAULT 0,
                        RoomFeeReceived REAL NOT NULL DEFAULT 0,
                        DepositExtraReceived REAL NOT NULL DEFAULT 0,
                        DepositExtraReceivedCount INTEGER NOT NULL DEFAULT 0,
                        DiscountAmount REAL NOT NULL DEFAULT 0,
                        DiscountCount INTEGER NOT NULL DEFAULT 0
                    )");

                /* 包间操作日志表 */
                conn.Execute(@"CREATE TABLE IF NOT EXISTS OperationLogs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderId INTEGER NOT NULL,
                        RoomNumber TEXT,
                        ActionType TEXT NOT NULL,
                        OperatorName TEXT,
                        Detail TEXT,
                        CreatedAt TEXT NOT NULL
                    )");
                // Log trimming runs only after the CREATE above, so OperationLogs exists even on a
                // new database. It runs on every Initialize.
                MaintainOperationLogs(conn);

                /* 检查是否存在默认管理员 */
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                /* 初始化管理员角色（如果不存在） */
                int adminRoleExist = conn.ExecuteScalar<int>("SELECT IFNULL((SELECT Id FROM Roles WHERE Name = '管理员' LIMIT 1), 0)");
                // IFNULL around the subquery turns a missing '管理员' role into 0. The same variable
                // then carries the role Id down to the admin user statements.
                if (adminRoleExist == 0)
                {
                    conn.Execute("INSERT INTO Roles (Name, Description, CreatedAt) VALUES ('管理员', '系统默认管理员角色', @Now)", new { Now = now });
                    // last_insert_rowid belongs to this connection, so it returns the Id of the
                    // role inserted just above.
                    adminRoleExist = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");
                    /* 管理员默认拥有所有权限点 */
                    string[] allPerms = { "desk_view", "desk_open", "desk_close", "desk_clean", "deposit_refund", "view_revenue", "desk_order", "product_view", "product_add", "product_edit", "product_delete", "room_manage", "stock_view", "stock_in", "stock_out", "stock_audit", "retail", "retail_refund", "shift_handover", "report_view", "basic_setting", "user_manage", "role_manage", "front_setting", "data_manage", "failed_orders", "system_setting" };
                    // Permissions are granted only when the role is created here. An admin role
                    // that already exists keeps its own set, apart from the desk_order top-up
                    // earlier in this method.
                    foreach (string code in allPerms)
                    {
                        conn.Execute("INSERT INTO RolePermissions (RoleId, PermissionCode) VALUES (@RoleId, @Code)", new { RoleId = adminRoleExist, Code = code });
                    }
                }

                int exist = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Users WHERE Username = 'admin'");
                if (exist == 0)
                {
                    // The default admin password is hashed with UserService.PasswordSalt, the same
                    // salt ResetAllData uses when it restores this password.
                    string adminHash = SecurityHelper.HashPassword("admin123", UserService.PasswordSalt);
                    // The new admin gets Role 2 and CanGift 1. RoleId is linked to the admin role
                    // when one exists and left NULL otherwise.
                    conn.Execute(@"INSERT INTO Users (Username, PasswordHash, DisplayName, Role, IsEnabled, CanGift, RoleId, LastLoginTime, CreatedAt, UpdatedAt) 
                        VALUES ('admin', @adminHash, '管理员', 2, 1, 1, @roleId, NULL, @now, @now)",
                        new { adminHash = adminHash, now = now, roleId = adminRoleExist > 0 ? (int?)adminRoleExist : null });
                }
                else
                {
                    /* 确保 admin 关联了管理员角色 */
                    if (adminRoleExist > 0)
                    {
                        // This also repairs the link after ResetAllData. That method deletes the
                        // roles, and this method then recreates the admin role and points the
                        // admin account at it again.
                        conn.Execute("UPDATE Users SET RoleId = @RoleId WHERE Username = 'admin' AND (RoleId IS NULL OR RoleId != @RoleId)",
                            new { RoleId = adminRoleExist });
                    }
                }
            }
        }

        /// <summary>
        /// 操作日志维护：控制表大小，避免数据库过大。超过10万条删除最早的，失败则重建表。
        /// </summary>
        private void MaintainOperationLogs(SQLiteConnection conn)
        {
            try
            {
                // Trimming works on Id ranges rather than row counts: every row whose Id is at
                // least 100000 below the highest Id is removed. An empty table gives 0 and returns
                // at once.
                long maxId = conn.ExecuteScalar<long>("SELECT IFNULL(MAX(Id), 0) FROM OperationLogs");
                // Worked example: with a highest Id of 145000, deleteBefore is 45000. The loop
                // then deletes Ids in (0, 20000], (20000, 40000] and (40000, 45000], keeping Ids
                // 45001 to 145000.
                long deleteBefore = maxId - 100000;
                if (deleteBefore <= 0) return;

                Stopwatch sw = Stopwatch.StartNew();
                // Each range always starts again from 0. Ranges cleared on an earlier start simply
                // delete nothing, so a partly finished run is completed on a later start.
                for (long batchStart = 0; batchStart < deleteBefore; batchStart += 20000)
                {
                    // Once 20 seconds have passed, no new batch is started; the batch in progress
                    // still finishes. The remaining old rows stay until the next Initialize.
                    if (sw.ElapsedMilliseconds > 20000) break;
                    long batchEnd = Math.Min(batchStart + 20000, deleteBefore);
                    conn.Execute("DELETE FROM OperationLogs WHERE Id > @Start AND Id <= @End",
                        new { Start = batchStart, End = batchEnd });
                }
            }
            catch
            {
                /* 清理失败说明表可能损坏，尝试重建 */
                try
                {
                    // If the table can still be read after a failed delete, its data is kept and
                    // the method returns. Only a table that cannot even be counted is dropped
                    // below.
                    conn.ExecuteScalar<long>("SELECT COUNT(*) FROM OperationLogs");
                    /* 表可正常访问，删除超量数据失败则忽略 */
                    return;
                }
                catch { }

                try
                {
                    // Dropping the table loses every log row. It is then recreated with the same
                    // columns as in Initialize, so later inserts keep working.
                    conn.Execute("DROP TABLE IF EXISTS OperationLogs");
                    conn.Execute(@"CREATE TABLE IF NOT EXISTS OperationLogs (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            OrderId INTEGER NOT NULL,
                            RoomNumber TEXT,
                            ActionType TEXT NOT NULL,
                            OperatorName TEXT,
                            Detail TEXT,
                            CreatedAt TEXT NOT NULL
                        )");
                }
                catch { }
            }
        }

        /// <summary>
        /// 填充测试数据（商品、分类、包间、包型）
        /// </summary>
        public void SeedTestData()
        {
            // Each table is seeded only while it has no rows, so repeated calls add nothing and
            // existing data is never changed.
            using (SQLiteConnection conn = GetConnection())
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                /* 填充分类数据 */
                int catCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM ProductCategories");
                if (catCount == 0)
                {
                    conn.Execute(@"
                        INSERT INTO ProductCategories (Name, SortOrder, AllowSale, IsEnabled, CreatedAt, UpdatedAt) VALUES
                        ('饮料', 1, 1, 1, @now, @now),
                        ('小食品', 2, 1, 1, @now, @now),
                        ('烟酒', 3, 1, 1, @now, @now),
                        ('水果', 4, 1, 1, @now, @now),
                        ('茶水', 5, 1, 1, @now, @now)", new { now });
                }

                /* 填充商品数据 */
                int prodCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Products");
                // Products refer to categories 1 to 5 by number. Those match the categories above
                // only when they were inserted into an empty table whose numbering starts at 1, as
                // on a new database or after ResetAllData.
                if (prodCount == 0)
                {
                    conn.Execute(@"
                        INSERT INTO Products (Name, Barcode, ShortCode, CategoryId, Price, Cost, ManageStock, Stock, AllowGift, Status, IsEnabled, CreatedAt, UpdatedAt) VALUES
                        ('可口可乐', '6901939621080', 'KKKL', 1, 5.00, 3.00, 1, 120, 1, 1, 1, @now, @now),
                        ('百事可乐', '6901939621081', 'BSKL', 1, 5.00, 3.00, 1, 100, 1, 1, 1, @now, @now),
                        ('农夫山泉', '6921168593058', 'NSSQ', 1, 3.00, 1.50, 1, 200, 0, 1, 1, @now, @now),
                        ('怡宝纯净水', '6925303720897', 'YBCDS', 1, 3.00, 1.50, 1, 180, 0, 1, 1, @now, @now),
                        ('红牛维生素功能饮料', '6920202888883', 'HNWSSGNYL', 1, 6.00, 4.00, 1, 80, 0, 1, 1, @now, @now),
                        ('统一冰红茶', '6920202888884', 'TYBHC', 1, 4.00, 2.50, 1, 90, 0, 1, 1, @now, @now),
                        ('椰树椰汁', '6920202888885', 'YSYZ', 1, 6.00, 3.50, 1, 60, 0, 1, 1, @now, @now),
                        ('王老吉凉茶', '6920202888886', 'WLJLC', 1, 5.00, 3.00, 1, 100, 0, 1, 1, @now, @now),
                        ('干脆面', '6920202888887', 'GQM', 2, 2.00, 1.00, 1, 150, 1, 1, 1, @now, @now),
                        ('火腿肠', '6920202888888', 'HTC', 2, 3.00, 1.50, 1, 100, 0, 1, 1, @now, @now),
                        ('鸡爪', '6920202888889', 'JZ', 2, 8.00, 5.00, 1, 60, 0, 1, 1, @now, @now),
                        ('花生米', '6920202888890', 'HSM', 2, 5.00, 3.00, 1, 80, 0, 1, 1, @now, @now),
                        ('瓜子', '6920202888891', 'GZ', 2, 8.00, 4.50, 1, 70, 0, 1, 1, @now, @now),
                        ('豆腐干', '6920202888892', 'DFG', 2, 3.00, 1.50, 1, 90, 0, 1, 1, @now, @now),
                        ('利群烟', '6920202888893', 'LQY', 3, 20.00, 17.00, 1, 50, 0, 1, 1, @now, @now),
                        ('黄鹤楼烟', '6920202888894', 'HHLY', 3, 25.00, 21.00, 1, 40, 0, 1, 1, @now, @now),
                        ('中华烟', '6920202888895', 'ZHY', 3, 65.00, 58.00, 1, 30, 0, 1, 1, @now, @now),
                        ('玉溪烟', '6920202888896', 'YXY', 3, 30.00, 25.00, 1, 35, 0, 1, 1, @now, @now),
                        ('青岛啤酒', '6920202888897', 'QDPJ', 3, 8.00, 5.00, 1, 100, 0, 1, 1, @now, @now),
                        ('百威啤酒', '6920202888898', 'BWPJ', 3, 10.00, 7.00, 1, 80, 0, 1, 1, @now, @now),
                        ('雪花啤酒', '6920202888899', 'XHPJ', 3, 6.00, 3.50, 1, 120, 0, 1, 1, @now, @now),
                        ('苹果', '6920202888900', 'PG', 4, 10.00, 6.00, 1, 30, 1, 1, 1, @now, @now),
                        ('橘子', '6920202888901', 'JZI', 4, 8.00, 4.50, 1, 25, 0, 1, 1, @now, @now),
                        ('西瓜', '6920202888902', 'XG', 4, 15.00, 8.00, 1, 10, 0, 1, 1, @now, @now),
                        ('铁观音', '6920202888903', 'TGY', 5, 20.00, 10.00, 1, 40, 0, 1, 1, @now, @now),
                        ('龙井茶', '6920202888904', 'LJC', 5, 25.00, 12.00, 1, 30, 0, 1, 1, @now, @now),
                        ('毛尖茶', '6920202888905', 'MJC', 5, 18.00, 8.00, 1, 35, 0, 1, 1, @now, @now)", new { now });
                }

                /* 填充包型/房间分类数据 */
                int roomCatCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM RoomCategories");
                if (roomCatCount == 0)
                {
                    conn.Execute(@"
                        INSERT INTO RoomCategories (Name, Code, SortOrder, IsEnabled, CreatedAt, UpdatedAt) VALUES
                        ('大包', 'D', 1, 1, @now, @now),
                        ('中包', 'Z', 2, 1, @now, @now),
                        ('小包', 'X', 3, 1, @now, @now),
                        ('豪华包', 'H', 4, 1, @now, @now)", new { now });
                }

                /* 填充包间数据 */
                int roomCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Rooms");
                // Room categories 1 to 4 follow the insert order above, in the same way. Room
                // numbers '1' to '10' are unique, which the empty-table check keeps free of
                // clashes.
                if (roomCount == 0)
                {
                    conn.Execute(@"
                        INSERT INTO Rooms (Name, RoomNumber, CategoryId, PricePerHalfHour, Deposit, Status, IsEnabled, CreatedAt, UpdatedAt) VALUES
                        ('1号大包', '1', 1, 30.00, 500.00, 0, 1, @now, @now),
                        ('2号大包', '2', 1, 30.00, 500.00, 0, 1, @now, @now),
                        ('3号中包', '3', 2, 20.00, 300.00, 0, 1, @now, @now),
                        ('4号中包', '4', 2, 20.00, 300.00, 0, 1, @now, @now),
                        ('5号中包', '5', 2, 20.00, 300.00, 0, 1, @now, @now),
                        ('6号小包', '6', 3, 10.00, 200.00, 0, 1, @now, @now),
                        ('7号小包', '7', 3, 10.00, 200.00, 0, 1, @now, @now),
                        ('8号小包', '8', 3, 10.00, 200.00, 0, 1, @now, @now),
                        ('9号豪华包', '9', 4, 50.00, 800.00, 0, 1, @now, @now),
                        ('10号豪华包', '10', 4, 50.00, 800.00, 0, 1, @now, @now)", new { now });
                }
            }
        }

        /// <summary>
        /// 获取数据表中的记录数
        /// </summary>
        public int GetCount(string tableName)
        {
            using (SQLiteConnection conn = GetConnection())
            {
                // The table name cannot be passed as a parameter, so it is checked against this
                // fixed set before it is placed into the SQL. Any other name throws, including
                // tables this file creates but leaves out of the set, such as OrderDeposits,
                // FailedOrders and OperationLogs.
                var allowedTables = new HashSet<string>
                {
                    "Products", "ProductCategories", "Rooms", "RoomCategories", "Users", "Roles",
                    "Orders", "OrderItems", "RetailOrders", "RetailOrderItems",
                    "StockInOrders", "StockInOrderItems", "StockOutOrders", "StockOutOrderItems",
                    "ShiftHandovers", "SystemSettings", "PaymentConfig", "Tables", "RolePermissions"
                };
                if (!allowedTables.Contains(tableName))
                {
                    throw new ArgumentException("Invalid table name: " + tableName);
                }
                // The name has already matched the set exactly, and the brackets quote it as an
                // identifier. The connection is still disposed when the method returns or throws.
                return conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM [{tableName}]");
            }
        }

        /// <summary>
        /// 业务删除：仅清除业务数据保留基础数据（商品/包间/分类/用户）
        /// </summary>
        public void ClearBusinessData()
        {
            using (SQLiteConnection conn = GetConnection())
            {
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    try
                    {
                        // Child rows are deleted before their parent rows. All the deletes share
                        // one transaction, so a failure anywhere restores every table.
                        conn.Execute("DELETE FROM OrderItems", transaction: tx);
                        /* 删除押金记录 */
                        conn.Execute("DELETE FROM OrderDeposits", transaction: tx);
                        conn.Execute("DELETE FROM Orders", transaction: tx);
                        conn.Execute("DELETE FROM RetailOrderItems", transaction: tx);
                        conn.Execute("DELETE FROM RetailOrders", transaction: tx);
                        conn.Execute("DELETE FROM StockOutOrderItems", transaction: tx);
                        conn.Execute("DELETE FROM StockOutOrders", transaction: tx);
                        conn.Execute("DELETE FROM StockInOrderItems", transaction: tx);
                        conn.Execute("DELETE FROM StockInOrders", transaction: tx);
                        // Users, roles, products and categories are kept. FailedOrders,
                        // SystemSettings and OperationLogs are not touched either.
                        conn.Execute("DELETE FROM ShiftHandovers", transaction: tx);
                        // Rooms stay, with their deposit settings, but are set free. Goods,
                        // categories and users are untouched.
                        conn.Execute("UPDATE Rooms SET Status = 0", transaction: tx);
                        tx.Commit();
                    }
                    catch
                    {
                        // After the rollback the error is rethrown, so the caller always learns
                        // that nothing was removed.
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 恢复出厂设置：删除所有数据包括基础数据，只保留默认管理员
        /// </summary>
        public void ResetAllData()
        {
            using (SQLiteConnection conn = GetConnection())
            {
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    try
                    {
                        // All the deletes and the admin reset share one transaction, so a failure
                        // in any step leaves the database as it was.
                        conn.Execute("DELETE FROM OrderItems", transaction: tx);
                        conn.Execute("DELETE FROM OrderDeposits", transaction: tx);
                        conn.Execute("DELETE FROM Orders", transaction: tx);
                        conn.Execute("DELETE FROM RetailOrderItems", transaction: tx);
                        conn.Execute("DELETE FROM RetailOrders", transaction: tx);
                        conn.Execute("DELETE FROM StockOutOrderItems", transaction: tx);
                        conn.Execute("DELETE FROM StockOutOrders", transaction: tx);
                        conn.Execute("DELETE FROM StockInOrderItems", transaction: tx);
                        conn.Execute("DELETE FROM StockInOrders", transaction: tx);
                        conn.Execute("DELETE FROM ShiftHandovers", transaction: tx);
                        // Unlike ClearBusinessData, this also removes products, rooms, categories,
                        // roles and failed orders. Users other than admin are removed further
                        // down.
                        conn.Execute("DELETE FROM Products", transaction: tx);
                        conn.Execute("DELETE FROM ProductCategories", transaction: tx);
                        conn.Execute("DELETE FROM Rooms", transaction: tx);
                        conn.Execute("DELETE FROM RoomCategories", transaction: tx);
                        conn.Execute("DELETE FROM RolePermissions", transaction: tx);
                        conn.Execute("DELETE FROM Roles", transaction: tx);
                        conn.Execute("DELETE FROM FailedOrders", transaction: tx);
                        // The emptied tables number their rows from 1 again, as on a new database, so the
                        // category Ids that SeedTestData writes hold after a reset too.
                        conn.Execute("DELETE FROM sqlite_sequence WHERE name IN @Tables", new { Tables = new[] { "OrderItems", "OrderDeposits", "Orders", "RetailOrderItems", "RetailOrders", "StockOutOrderItems", "StockOutOrders", "StockInOrderItems", "StockInOrders", "ShiftHandovers", "Products", "ProductCategories", "Rooms", "RoomCategories", "RolePermissions", "Roles" } }, transaction: tx);
                        // Only the account named 'admin' survives. Its RoleId still refers to the
                        // deleted role until the next Initialize creates the admin role again and
                        // relinks it.
                        conn.Execute("DELETE FROM Users WHERE Username != 'admin'", transaction: tx);
                        /* 重置 admin 密码为 admin123 */
                        string adminHash = SecurityHelper.HashPassword("admin123", UserService.PasswordSalt);
                        // The password is set back to the default hash, and the display name and
                        // Role 2 are restored. Other columns, such as RoleId and IsEnabled, are
                        // left as they were.
                        conn.Execute(
                            "UPDATE Users SET PasswordHash = @adminHash, DisplayName = '管理员', Role = 2 WHERE Username = 'admin'",
                            new { adminHash = adminHash }, transaction: tx);
                        // The commit makes every delete and the admin reset visible at once.
                        tx.Commit();
                    }
                    catch
                    {
                        // A failure anywhere rolls back every delete and the admin reset together,
                        // and the error is rethrown to the caller.
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

    }
}
