/*
 * Reads and maintains the room list and attaches each occupied room's current order. GetAllActive
 * loads enabled rooms with their category name. For rooms whose Status is 1, it looks up the
 * latest order with status 0 or 1 on the same open connection. Add and Update call
 * IsRoomNumberExists first and throw before any write if the number is taken. Delete is a soft
 * delete, allowed only for rooms with no orders at all; UpdateStatus writes the status value as
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    public class RoomService
    {
        private readonly DatabaseService _db;

        public RoomService(DatabaseService db)
        {
            _db = db;
        }

        public List<Room> GetAll()
        {
            using (var conn = _db.GetConnection())
            {
                // LEFT JOIN keeps rooms whose category is missing, and their CategoryName comes
                // back null; disabled categories still match, since the join does not check their
                // IsEnabled.
                return conn.Query<Room>(@"
                    SELECT r.*, rc.Name AS CategoryName 
                    FROM Rooms r 
                    LEFT JOIN RoomCategories rc ON r.CategoryId = rc.Id 
                    WHERE r.IsEnabled = 1 
                    ORDER BY r.Id").ToList();
            }
        }

        public List<Room> GetAllActive()
        {
            using (var conn = _db.GetConnection())
            {
                // Room numbers sort as integers, so "8" comes before "10", where text order would
                // put "10" first; SQLite casts a non-numeric number such as "A1" to 0, which puts
                // it at the front.
                var rooms = conn.Query<Room>(@"
                    SELECT r.*, rc.Name AS CategoryName 
                    FROM Rooms r 
                    LEFT JOIN RoomCategories rc ON r.CategoryId = rc.Id 
                    WHERE r.IsEnabled = 1 
                    ORDER BY CAST(r.RoomNumber AS INTEGER)").ToList();
                
                foreach (var room in rooms)
                {
                    // Only rooms in status 1 get an order lookup; the others are returned without
                    // ActiveOrder being set here.
                    if (room.Status == 1)
                    {
                        FillRuntimeInfo(conn, room);
                    }
                }
                return rooms;
            }
        }

        /// <summary>
        /// Takes the caller's open connection, so the lookups for all rooms reuse one connection
        /// instead of opening one per room.
        /// </summary>
        private void FillRuntimeInfo(System.Data.SQLite.SQLiteConnection conn, Room room)
        {
            // An order matches either by RoomId or, for orders keyed by table number, by the
            // RoomNumber text. The guards stop null, zero or empty values from matching. When
            // several open orders match, the highest Id wins.
            var order = conn.QueryFirstOrDefault<Order>(@"
                SELECT * FROM Orders 
                WHERE ((RoomId = @RoomId AND RoomId IS NOT NULL AND RoomId > 0) 
                    OR (TableNumber = @RoomNumber AND TableNumber IS NOT NULL AND TableNumber != ''))
                    AND Status IN (0, 1)
                ORDER BY Id DESC LIMIT 1",
                new { RoomId = room.Id, RoomNumber = room.RoomNumber });
            // When nothing matches, ActiveOrder is left untouched rather than set to null.
            if (order != null)
            {
                room.ActiveOrder = order;
            }
        }

        public Room GetById(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // No IsEnabled filter, so a soft-deleted room is still returned; null comes back
                // only for an unknown id.
                return conn.QueryFirstOrDefault<Room>(@"
                    SELECT r.*, rc.Name AS CategoryName 
                    FROM Rooms r 
                    LEFT JOIN RoomCategories rc ON r.CategoryId = rc.Id 
                    WHERE r.Id = @Id", new { Id = id });
            }
        }

        public bool IsRoomNumberExists(string roomNumber, int excludeId = 0)
        {
            using (var conn = _db.GetConnection())
            {
                // Disabled rooms are counted too, so a soft-deleted room's number cannot be
                // reused.
                string sql = "SELECT COUNT(1) FROM Rooms WHERE RoomNumber = @RoomNumber";
                // An excludeId of 0 or less checks every row, while a positive id leaves that room
                // out so an update can keep its own number; ExcludeId is passed either way and
                // goes unused without the clause.
                if (excludeId > 0)
                {
                    sql += " AND Id != @ExcludeId";
                }
                var count = conn.QueryFirstOrDefault<int>(sql, new { RoomNumber = roomNumber, ExcludeId = excludeId });
                return count > 0;
            }
        }

        public Room Add(string name, string roomNumber, int categoryId, decimal pricePerHalfHour, decimal deposit)
        {
            // The check uses its own connection, before the insert opens another one.
            if (IsRoomNumberExists(roomNumber, 0))
            {
                throw new InvalidOperationException($"包间号 \"{roomNumber}\" 已存在，请使用其他编号！");
            }
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                conn.Execute(@"
                    INSERT INTO Rooms (Name, RoomNumber, CategoryId, PricePerHalfHour, Deposit, Status, IsEnabled, CreatedAt, UpdatedAt)
                    VALUES (@Name, @RoomNumber, @CategoryId, @PricePerHalfHour, @Deposit, 0, 1, @Now, @Now)",
                    new { Name = name, RoomNumber = roomNumber, CategoryId = categoryId, PricePerHalfHour = pricePerHalfHour, Deposit = deposit, Now = now });
                // Read back on the insert's connection because last_insert_rowid() is per
                // connection; this SELECT has no join, so CategoryName is not filled.
                return conn.QueryFirstOrDefault<Room>("SELECT * FROM Rooms WHERE rowid = last_insert_rowid()");
            }
        }

        public bool Update(int id, string name, string roomNumber, int categoryId, decimal pricePerHalfHour, decimal deposit)
        {
            // Excluding the room's own id lets it keep its current number while any other room
            // holding that number still causes a throw.
            if (IsRoomNumberExists(roomNumber, id))
            {
                throw new InvalidOperationException($"包间号 \"{roomNumber}\" 已存在，请使用其他编号！");
            }
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                var affected = conn.Execute(@"
                    UPDATE Rooms SET Name = @Name, RoomNumber = @RoomNumber, CategoryId = @CategoryId,
                        PricePerHalfHour = @PricePerHalfHour, Deposit = @Deposit, UpdatedAt = @Now
                    WHERE Id = @Id",
                    new { Id = id, Name = name, RoomNumber = roomNumber, CategoryId = categoryId, PricePerHalfHour = pricePerHalfHour, Deposit = deposit, Now = now });
                return affected > 0;
            }
        }

        public bool IsRoomUsed(int roomId)
        {
            using (var conn = _db.GetConnection())
            {
                // Every order counts whatever its status, and only the RoomId link is checked, not
                // TableNumber.
                var count = conn.QueryFirstOrDefault<int>(
                    "SELECT COUNT(1) FROM Orders WHERE RoomId = @RoomId", new { RoomId = roomId });
                return count > 0;
            }
        }

        public bool Delete(int id)
        {
            // A room with any order history cannot be soft-deleted here; the message points the
            // user to the maintenance status instead.
            if (IsRoomUsed(id))
            {
                throw new InvalidOperationException("该包间已有订单记录，无法删除。如需停用，请将包间状态改为维修中。");
            }
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                var affected = conn.Execute(@"
                    UPDATE Rooms SET IsEnabled = 0, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = id, Now = now });
                return affected > 0;
            }
        }

        public bool UpdateStatus(int id, int status)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                // The status is written without checking; GetAllActive treats 1 as occupied.
                var affected = conn.Execute(@"
                    UPDATE Rooms SET Status = @Status, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = id, Status = status, Now = now });
                return affected > 0;
            }
        }
    }
}
