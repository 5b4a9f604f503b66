using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    /// <summary>
    /// Settings (SystemSettings), roles and their permission codes (Roles, RolePermissions,
    /// Users.RoleId). The members are static because static services and the views call them
    /// through the type; App creates one instance, which hands over its DatabaseService. A call
    /// made before that uses the same database file through a DatabaseService of its own.
    /// </summary>
    public class SystemSettingService
    {
        private static DatabaseService _db;

        public SystemSettingService(DatabaseService db)
        {
            _db = db;
        }

        private static DatabaseService Db
        {
            get { return _db ?? (_db = new DatabaseService()); }
        }

        /// <summary>
        /// The stored value, or defaultValue when the key is missing or the database isn't ready.
        /// </summary>
        public static string GetSetting(string key, string defaultValue = "")
        {
            try
            {
                using (var conn = Db.GetConnection())
                {
                    return conn.QueryFirstOrDefault<string>(
                        "SELECT Value FROM SystemSettings WHERE Key = @Key", new { Key = key }) ?? defaultValue;
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>Inserts or updates the key; an empty description keeps the stored one.</summary>
        public static void SetSetting(string key, string value, string description = "")
        {
            using (var conn = Db.GetConnection())
            {
                conn.Execute(@"
                    INSERT INTO SystemSettings (Key, Value, Description, UpdatedAt) VALUES (@Key, @Value, @Description, @Now)
                    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt,
                        Description = CASE WHEN excluded.Description = '' THEN Description ELSE excluded.Description END",
                    new { Key = key, Value = value ?? "", Description = description ?? "", Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            }
        }

        /// <summary>Cash payment is offered unless the setting is "false".</summary>
        public static bool ShowCashOption()
        {
            return GetSetting("ShowCashOption", "") != "false";
        }

        /// <summary>Revenue is shown on the front desk unless the setting is "false".</summary>
        public static bool ShowRevenueInfo()
        {
            return GetSetting("ShowRevenueInfo", "") != "false";
        }

        // ==================== 角色与权限 ====================

        public static List<Role> GetAllRoles()
        {
            using (var conn = Db.GetConnection())
            {
                return conn.Query<Role>("SELECT * FROM Roles ORDER BY Id").ToList();
            }
        }

        public static Role GetRoleById(int roleId)
        {
            using (var conn = Db.GetConnection())
            {
                return conn.QueryFirstOrDefault<Role>("SELECT * FROM Roles WHERE Id = @Id", new { Id = roleId });
            }
        }

        public static List<RolePermission> GetRolePermissions(int roleId)
        {
            using (var conn = Db.GetConnection())
            {
                return conn.Query<RolePermission>(
                    "SELECT PermissionCode FROM RolePermissions WHERE RoleId = @RoleId", new { RoleId = roleId }).ToList();
            }
        }

        /// <summary>Role names are unique, so a second role of the same name throws.</summary>
        public static void AddRole(string name, string description, List<string> permissionCodes)
        {
            using (var conn = Db.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("INSERT INTO Roles (Name, Description, CreatedAt) VALUES (@Name, @Description, @Now)",
                    new { Name = name, Description = description ?? "", Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, tx);
                int roleId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()", transaction: tx);
                InsertPermissions(conn, tx, roleId, permissionCodes);
                tx.Commit();
            }
        }

        /// <summary>Renames the role and replaces its permission codes with the given ones.</summary>
        public static void UpdateRole(int roleId, string name, string description, List<string> permissionCodes)
        {
            using (var conn = Db.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("UPDATE Roles SET Name = @Name, Description = @Description WHERE Id = @Id",
                    new { Id = roleId, Name = name, Description = description ?? "" }, tx);
                conn.Execute("DELETE FROM RolePermissions WHERE RoleId = @RoleId", new { RoleId = roleId }, tx);
                InsertPermissions(conn, tx, roleId, permissionCodes);
                tx.Commit();
            }
        }

        private static void InsertPermissions(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int roleId, List<string> permissionCodes)
        {
            foreach (var code in (permissionCodes ?? new List<string>()).Distinct())
            {
                conn.Execute("INSERT INTO RolePermissions (RoleId, PermissionCode) VALUES (@RoleId, @Code)",
                    new { RoleId = roleId, Code = code }, tx);
            }
        }

        /// <summary>Whether the user's role holds the permission code.</summary>
        public static bool HasPermission(int userId, string permissionCode)
        {
            using (var conn = Db.GetConnection())
            {
                return conn.ExecuteScalar<int>(@"
                    SELECT COUNT(*) FROM Users u JOIN RolePermissions rp ON rp.RoleId = u.RoleId
                    WHERE u.Id = @UserId AND rp.PermissionCode = @Code",
                    new { UserId = userId, Code = permissionCode }) > 0;
            }
        }
    }
}
