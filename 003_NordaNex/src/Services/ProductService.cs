/*
 * Manages product rows with Dapper, joining the category name into read queries and using
 * IsEnabled for soft deletes and Status for sale availability. Add inserts a product and, when the
 * initial stock is positive, also writes an opening stock-in order with one item on the same
 * connection. Delete first calls IsProductUsed, so a product referenced by order, stock-in or
 * stock-out items is never disabled. SearchByCodeOrName and GenerateShortCode look only at enabled
 * products; GenerateShortCode appends a counter until the code is free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;
using Lornetia.Shared.Helpers;

namespace NordaNex.Services
{
    public class ProductService
    {
        /// <summary>
        /// Connection source only; every method opens and disposes its own connection.
        /// </summary>
        private readonly DatabaseService _db;

        public ProductService(DatabaseService db)
        {
            _db = db;
        }

        public List<Product> GetAll()
        {
            using (var conn = _db.GetConnection())
            {
                // LEFT JOIN keeps products whose category row is missing, with CategoryName coming
                // back null; newest products come first.
                var sql = @"
                    SELECT p.*, pc.Name AS CategoryName 
                    FROM Products p 
                    LEFT JOIN ProductCategories pc ON p.CategoryId = pc.Id 
                    WHERE p.IsEnabled = 1 
                    ORDER BY p.Id DESC";
                return conn.Query<Product>(sql).ToList();
            }
        }

        public List<Product> GetAllProducts()
        {
            // Same result as GetAll: enabled products of any Status.
            return GetAll();
        }

        public List<Product> GetAvailableProducts()
        {
            using (var conn = _db.GetConnection())
            {
                // Unlike GetAll this also requires Status = 1, so only products on sale are
                // listed.
                var sql = @"
                    SELECT p.*, pc.Name AS CategoryName 
                    FROM Products p 
                    LEFT JOIN ProductCategories pc ON p.CategoryId = pc.Id 
                    WHERE p.IsEnabled = 1 AND p.Status = 1
                    ORDER BY p.Id DESC";
                return conn.Query<Product>(sql).ToList();
            }
        }

        public Product GetById(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // No IsEnabled filter, so soft-deleted products are found by Id; null when the Id
                // does not exist.
                return conn.QueryFirstOrDefault<Product>(@"
                    SELECT p.*, pc.Name AS CategoryName 
                    FROM Products p 
                    LEFT JOIN ProductCategories pc ON p.CategoryId = pc.Id 
                    WHERE p.Id = @Id", new { Id = id });
            }
        }

        /// <summary>
        /// status is stored as given, booleans as 1 or 0, and the product always starts enabled.
        /// </summary>
        public Product Add(string name, string barcode, string shortCode, int categoryId, decimal price, decimal cost, bool manageStock, int stock, bool allowGift, int status)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                conn.Execute(@"
                    INSERT INTO Products (Name, Barcode, ShortCode, CategoryId, Price, Cost, ManageStock, Stock, AllowGift, Status, IsEnabled, CreatedAt, UpdatedAt)
                    VALUES (@Name, @Barcode, @ShortCode, @CategoryId, @Price, @Cost, @ManageStock, @Stock, @AllowGift, @Status, 1, @Now, @Now)",
                    new
                    {
                        Name = name,
                        Barcode = barcode,
                        ShortCode = shortCode,
                        CategoryId = categoryId,
                        Price = price,
                        Cost = cost,
                        ManageStock = manageStock ? 1 : 0,
                        Stock = stock,
                        AllowGift = allowGift ? 1 : 0,
                        Status = status,
                        Now = now
                    });

                // Must run on the same connection as the INSERT because last_insert_rowid is per
                // connection; the result may be null.
                var product = conn.QueryFirstOrDefault<Product>(
                    "SELECT * FROM Products WHERE rowid = last_insert_rowid()");

                // 新增商品时若设置了初始库存量，自动创建期初入库单
                if (stock > 0 && product != null)
                {
                    // Any exception while writing the opening stock order is caught and ignored,
                    // so the product is returned even when no stock-in record exists.
                    try
                    {
                        // Prefix plus the current time to the second, e.g. an add at 14:05:09
                        // gives QC followed by the date digits and 140509.
                        var orderNo = "QC" + DateTime.Now.ToString("yyyyMMddHHmmss");
                        conn.Execute(@"
                            INSERT INTO StockInOrders (OrderNo, CreateTime, Remark, Status, OperatorName, CreatedAt, UpdatedAt)
                            VALUES (@OrderNo, @CreateTime, '期初入库', 1, 'system', @CreatedAt, @UpdatedAt)",
                            new { OrderNo = orderNo, CreateTime = now, CreatedAt = now, UpdatedAt = now });

                        // Must be read before the item INSERT, which would replace
                        // last_insert_rowid with the item's row id.
                        var orderId = conn.QueryFirstOrDefault<int?>("SELECT last_insert_rowid()");
                        if (orderId != null && orderId > 0)
                        {
                            // The item records cost rather than sale price, converted to double,
                            // plus copies of the name, short code and barcode with nulls stored as
                            // empty strings.
                            conn.Execute(@"
                                INSERT INTO StockInOrderItems (StockInOrderId, ProductId, ProductName, ShortCode, Barcode, Price, Quantity, CreatedAt)
                                VALUES (@StockInOrderId, @ProductId, @ProductName, @ShortCode, @Barcode, @Price, @Quantity, @CreatedAt)",
                                new
                                {
                                    StockInOrderId = orderId.Value,
                                    ProductId = product.Id,
                                    ProductName = name,
                                    ShortCode = product.ShortCode ?? "",
                                    Barcode = product.Barcode ?? "",
                                    Price = (double)cost,
                                    Quantity = stock,
                                    CreatedAt = now
                                });
                        }
                    }
                    catch { }
                }

                return product;
            }
        }

        /// <summary>
        /// Writes every column including Stock directly; unlike Add, no stock order is recorded for
        /// a stock change here.
        /// </summary>
        public bool Update(int id, string name, string barcode, string shortCode, int categoryId, decimal price, decimal cost, bool manageStock, int stock, bool allowGift, int status)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                var affected = conn.Execute(@"
                    UPDATE Products SET Name = @Name, Barcode = @Barcode, ShortCode = @ShortCode, CategoryId = @CategoryId,
                        Price = @Price, Cost = @Cost, ManageStock = @ManageStock, Stock = @Stock,
                        AllowGift = @AllowGift, Status = @Status, UpdatedAt = @Now
                    WHERE Id = @Id",
                    new
                    {
                        Id = id,
                        Name = name,
                        Barcode = barcode,
                        ShortCode = shortCode,
                        CategoryId = categoryId,
                        Price = price,
                        Cost = cost,
                        ManageStock = manageStock ? 1 : 0,
                        Stock = stock,
                        AllowGift = allowGift ? 1 : 0,
                        Status = status,
                        Now = now
                    });
                // False when no row has this Id.
                return affected > 0;
            }
        }

        /// <summary>
        /// Checks order items, then stock-in items, then stock-out items and returns on the first
        /// hit, so later queries run only when earlier ones find nothing.
        /// </summary>
        public bool IsProductUsed(int productId)
        {
            using (var conn = _db.GetConnection())
            {
                // 检查订单明细
                var orderUsed = conn.QueryFirstOrDefault<int>("SELECT COUNT(1) FROM OrderItems WHERE ProductId = @ProductId", new { ProductId = productId });
                if (orderUsed > 0) return true;

                // 检查入库明细
                var stockInUsed = conn.QueryFirstOrDefault<int>("SELECT COUNT(1) FROM StockInOrderItems WHERE ProductId = @ProductId", new { ProductId = productId });
                if (stockInUsed > 0) return true;

                // 检查出库明细
                var stockOutUsed = conn.QueryFirstOrDefault<int>("SELECT COUNT(1) FROM StockOutOrderItems WHERE ProductId = @ProductId", new { ProductId = productId });
                if (stockOutUsed > 0) return true;

                return false;
            }
        }

        public bool Delete(int id)
        {
            // Runs on its own connection before the delete's connection is opened.
            if (IsProductUsed(id))
            {
                throw new InvalidOperationException("该商品已被订单或出入库记录引用，无法删除。如需停用，请将使用状态改为停用。");
            }

            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                // Soft delete keeps the row, so GetById still returns it.
                var affected = conn.Execute(@"
                    UPDATE Products SET IsEnabled = 0, UpdatedAt = @Now WHERE Id = @Id", 
                    new { Id = id, Now = now });
                return affected > 0;
            }
        }

        public List<Product> SearchByCodeOrName(string keyword)
        {
            // A null or blank keyword returns every product on sale instead of an empty list.
            if (string.IsNullOrWhiteSpace(keyword))
                return GetAvailableProducts();

            // The trimmed keyword is wrapped in % so it matches anywhere, e.g. " cola " becomes
            // %cola% and is tested against short code, barcode and name; a % or _ in the keyword
            // also acts as a LIKE wildcard.
            var pattern = "%" + keyword.Trim() + "%";

            using (var conn = _db.GetConnection())
            {
                var sql = @"
                    SELECT p.*, pc.Name AS CategoryName 
                    FROM Products p 
                    LEFT JOIN ProductCategories pc ON p.CategoryId = pc.Id 
                    WHERE p.IsEnabled = 1 AND p.Status = 1
                      AND (p.ShortCode LIKE @Pattern OR p.Barcode LIKE @Pattern OR p.Name LIKE @Pattern)
                    ORDER BY p.Id DESC";
                return conn.Query<Product>(sql, new { Pattern = pattern }).ToList();
            }
        }

        /// <summary>
        /// 根据商品名称生成简拼，确保唯一
        /// </summary>
        public string GenerateShortCode(string name)
        {
            // An empty name, or a helper result that is blank, gives an empty code without
            // touching the database.
            if (string.IsNullOrWhiteSpace(name))
                return "";

            // 获取名称的第一个拼音
            var pinyin = PinyinHelper.GetFirstPinyin(name);
            if (string.IsNullOrWhiteSpace(pinyin))
                return "";

            // 检查是否已存在
            var baseCode = pinyin;
            var code = baseCode;
            using (var conn = _db.GetConnection())
            {
                var counter = 1;
                // Tries the base code first, then base1, base2 and so on, e.g. if "kl" and "kl1"
                // belong to enabled products the result is "kl2"; codes of disabled products count
                // as free.
                while (conn.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM Products WHERE ShortCode = @Code AND IsEnabled = 1", new { Code = code }) > 0)
                {
                    code = baseCode + counter;
                    counter++;
                }
            }

            return code;
        }
    }
}
