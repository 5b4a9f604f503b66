/*
 * Reads and writes product category rows with Dapper, opening a fresh connection from
 * DatabaseService in each method and treating IsEnabled as a soft-delete flag. GetAll lists only
 * enabled categories, while GetById returns a row whatever its flag. Delete refuses to disable a
 * category that still has enabled products, so those products must be disabled or moved first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    public class ProductCategoryService
    {
        /// <summary>
        /// Connection source only; each method opens and disposes its own connection, so no state
        /// carries over between calls.
        /// </summary>
        private readonly DatabaseService _db;

        public ProductCategoryService(DatabaseService db)
        {
            _db = db;
        }

        public List<ProductCategory> GetAll()
        {
            using (var conn = _db.GetConnection())
            {
                // Ordering by SortOrder then Id keeps ties stable, e.g. two categories both at
                // SortOrder 0 come out by ascending Id.
                var sql = "SELECT * FROM ProductCategories WHERE IsEnabled = 1 ORDER BY SortOrder, Id";
                return conn.Query<ProductCategory>(sql).ToList();
            }
        }

        public ProductCategory GetById(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // Returns null when no row matches; disabled categories are still returned here.
                return conn.QueryFirstOrDefault<ProductCategory>(
                    "SELECT * FROM ProductCategories WHERE Id = @Id", new { Id = id });
            }
        }

        public ProductCategory Add(string name, int sortOrder, bool allowSale)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                // AllowSale is written as 1 or 0, and a new category always starts enabled with
                // CreatedAt equal to UpdatedAt.
                conn.Execute(@"
                    INSERT INTO ProductCategories (Name, SortOrder, AllowSale, IsEnabled, CreatedAt, UpdatedAt)
                    VALUES (@Name, @SortOrder, @AllowSale, 1, @Now, @Now)",
                    new { Name = name, SortOrder = sortOrder, AllowSale = allowSale ? 1 : 0, Now = now });

                // last_insert_rowid is per connection, so this read must run on the same
                // connection as the INSERT to find the new row.
                return conn.QueryFirstOrDefault<ProductCategory>(
                    "SELECT * FROM ProductCategories WHERE rowid = last_insert_rowid()");
            }
        }

        public bool Update(int id, string name, int sortOrder, bool allowSale)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                var affected = conn.Execute(@"
                    UPDATE ProductCategories SET Name = @Name, SortOrder = @SortOrder, AllowSale = @AllowSale, UpdatedAt = @Now
                    WHERE Id = @Id",
                    new { Id = id, Name = name, SortOrder = sortOrder, AllowSale = allowSale ? 1 : 0, Now = now });
                // False when no row has this Id; the UPDATE ignores IsEnabled, so disabled
                // categories can still be edited.
                return affected > 0;
            }
        }

        public bool Delete(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // Check if category has active products
                var activeProducts = conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM Products WHERE CategoryId = @Id AND IsEnabled = 1", new { Id = id });

                // Only enabled products block the delete; disabled ones may keep pointing at this
                // category.
                if (activeProducts > 0)
                {
                    throw new InvalidOperationException($"该类别下还有 {activeProducts} 个商品，无法删除。如需停用，请将商品状态改为停用。");
                }

                // Soft delete keeps the row with IsEnabled = 0, so GetById still finds it and
                // CategoryId values in Products stay resolvable.
                var affected = conn.Execute(@"
                    UPDATE ProductCategories SET IsEnabled = 0, UpdatedAt = @Now WHERE Id = @Id", 
                    new { Id = id, Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                return affected > 0;
            }
        }
    }
}
