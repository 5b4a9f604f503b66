/*
 * Reads and maintains room categories through Dapper, opening a fresh connection from
 * DatabaseService for each call and disposing it before returning. Categories are soft-deleted by
 * clearing IsEnabled, so GetAll hides them while GetById still returns them. Add and Update stamp
 * times as local "yyyy-MM-dd HH:mm:ss" text. Delete refuses while any enabled room still points at
 * the category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    public class RoomCategoryService
    {
        /// <summary>
        /// Connection source only; the service keeps no connection open between calls.
        /// </summary>
        private readonly DatabaseService _db;

        public RoomCategoryService(DatabaseService db)
        {
            _db = db;
        }

        public List<RoomCategory> GetAll()
        {
            using (var conn = _db.GetConnection())
            {
                // Ordered by SortOrder, with ties broken by Id.
                return conn.Query<RoomCategory>(
                    "SELECT * FROM RoomCategories WHERE IsEnabled = 1 ORDER BY SortOrder, Id").ToList();
            }
        }

        public RoomCategory GetById(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // No IsEnabled filter, so a soft-deleted category is still found; null comes back
                // only when no row has that id.
                return conn.QueryFirstOrDefault<RoomCategory>(
                    "SELECT * FROM RoomCategories WHERE Id = @Id", new { Id = id });
            }
        }

        public RoomCategory Add(string name, string code, int sortOrder)
        {
            // CreatedAt and UpdatedAt get the same local timestamp.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                conn.Execute(@"
                    INSERT INTO RoomCategories (Name, Code, SortOrder, IsEnabled, CreatedAt, UpdatedAt)
                    VALUES (@Name, @Code, @SortOrder, 1, @Now, @Now)",
                    new { Name = name, Code = code, SortOrder = sortOrder, Now = now });
                // last_insert_rowid() is per connection, so this read-back must run on the same
                // connection as the insert.
                return conn.QueryFirstOrDefault<RoomCategory>(
                    "SELECT * FROM RoomCategories WHERE rowid = last_insert_rowid()");
            }
        }

        public bool Update(int id, string name, string code, int sortOrder)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                var affected = conn.Execute(@"
                    UPDATE RoomCategories SET Name = @Name, Code = @Code, SortOrder = @SortOrder, UpdatedAt = @Now
                    WHERE Id = @Id",
                    new { Id = id, Name = name, Code = code, SortOrder = sortOrder, Now = now });
                // False means no row had that id; disabled categories are updated as well.
                return affected > 0;
            }
        }

        public bool Delete(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // Only enabled rooms block deletion; rooms that are already soft-deleted do not
                // count.
                var count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Rooms WHERE CategoryId = @Id AND IsEnabled = 1", new { Id = id });
                if (count > 0)
                    throw new InvalidOperationException($"该类别下还有 {count} 个包间，无法删除。如需停用，请将包间状态改为维修中。");

                // Soft delete keeps the row, so rooms that reference it still get a CategoryName
                // from the join; calling it again still returns true because the row still
                // matches.
                var affected = conn.Execute(@"
                    UPDATE RoomCategories SET IsEnabled = 0, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = id, Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                return affected > 0;
            }
        }
    }
}
