/*
 * Counts and inserts rows of Tables; each call opens and disposes its own connection from the
 * shared DatabaseService.
 */
using System;
using Dapper;

namespace NordaNex.Services
{
    /// <summary>The older "散台" tables (Tables), which App fills with defaults on first start.</summary>
    public class TableService
    {
        private readonly DatabaseService _db;

        public TableService(DatabaseService db)
        {
            _db = db;
        }

        public bool HasTables()
        {
            using (var conn = _db.GetConnection())
            {
                // Any row counts, enabled or not.
                return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Tables") > 0;
            }
        }

        /// <summary>type 0 normal, 1 VIP; hourlyRate is the price per hour.</summary>
        public void CreateTable(string tableNumber, string name, int type, decimal hourlyRate)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                // A new table starts with Status 0 and IsEnabled 1, and CreatedAt and UpdatedAt
                // share one timestamp.
                conn.Execute(@"
                    INSERT INTO Tables (TableNumber, Name, Type, Status, HourlyRate, IsEnabled, CreatedAt, UpdatedAt)
                    VALUES (@TableNumber, @Name, @Type, 0, @HourlyRate, 1, @Now, @Now)",
                    new { TableNumber = tableNumber, Name = name, Type = type, HourlyRate = hourlyRate, Now = now });
            }
        }
    }
}
