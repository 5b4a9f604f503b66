/*
 * Stores and checks user accounts in the Users table, and every method opens and disposes its own
 * connection from DatabaseService. CreateUser and UpdatePassword hash passwords with
 * SecurityHelper and the shared PasswordSalt, and Login verifies against that same salt, so all
 * three must keep using it or stored hashes stop matching. Timestamps are written as local-time
 * text in one fixed format. Login reuses GetUserByUsername, then records the login time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Models;

namespace NordaNex.Services
{
    /// <summary>
    /// Accounts in the Users table. Passwords are stored as SecurityHelper hashes with the salt
    /// DatabaseService seeds the admin account with.
    /// </summary>
    public class UserService
    {
        /// <summary>
        /// Shared by CreateUser, Login and UpdatePassword; changing it makes existing stored hashes
        /// fail verification.
        /// </summary>
        public const string PasswordSalt = "lornetia2025";
        private readonly DatabaseService _db;

        public UserService(DatabaseService db)
        {
            _db = db;
        }

        public bool HasUsers()
        {
            using (var conn = _db.GetConnection())
            {
                // True as soon as one row exists, whether that account is enabled or not.
                return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Users") > 0;
            }
        }

        /// <summary>A username that already exists throws (Username is unique).</summary>
        public void CreateUser(string username, string password, string displayName, UserRole role)
        {
            // One local-time string feeds both CreatedAt and UpdatedAt, so a new row starts with
            // them equal.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = _db.GetConnection())
            {
                // IsEnabled is fixed to 1, Role is stored as the enum's integer value, and the
                // password is hashed before the insert.
                conn.Execute(@"
                    INSERT INTO Users (Username, PasswordHash, DisplayName, Role, IsEnabled, CreatedAt, UpdatedAt)
                    VALUES (@Username, @Hash, @DisplayName, @Role, 1, @Now, @Now)",
                    new { Username = username, Hash = SecurityHelper.HashPassword(password, PasswordSalt), DisplayName = displayName, Role = (int)role, Now = now });
            }
        }

        /// <summary>Null for an unknown user, a wrong password or a disabled account.</summary>
        public User Login(string username, string password)
        {
            var user = GetUserByUsername(username);
            // All three failures return the same null, so a caller cannot tell which check failed;
            // the password is only verified for an existing, enabled account.
            if (user == null || !user.IsEnabled || !SecurityHelper.VerifyPassword(password, user.PasswordHash, PasswordSalt))
                return null;
            using (var conn = _db.GetConnection())
            {
                // Reached only after a successful check; the returned user is the row as read
                // before this update.
                conn.Execute("UPDATE Users SET LastLoginTime = @Now WHERE Id = @Id",
                    new { Id = user.Id, Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            }
            return user;
        }

        public List<User> GetAllUsers()
        {
            using (var conn = _db.GetConnection())
            {
                // Ordered by Id; an empty table gives an empty list.
                return conn.Query<User>("SELECT * FROM Users ORDER BY Id").ToList();
            }
        }

        public User GetUserById(int id)
        {
            using (var conn = _db.GetConnection())
            {
                // Returns null when no row has this Id, which callers here test for.
                return conn.QueryFirstOrDefault<User>("SELECT * FROM Users WHERE Id = @Id", new { Id = id });
            }
        }

        public User GetUserByUsername(string username)
        {
            using (var conn = _db.GetConnection())
            {
                // Returns null when no row matches; Login relies on that to reject unknown names.
                return conn.QueryFirstOrDefault<User>("SELECT * FROM Users WHERE Username = @Username", new { Username = username });
            }
        }

        /// <summary>role is "admin" for an administrator; any other value makes an employee.</summary>
        public void UpdateUser(int userId, string displayName, string role, int roleId, bool isEnabled)
        {
            using (var conn = _db.GetConnection())
            {
                // The role text is compared with C# equality, which is case-sensitive, so "Admin"
                // becomes Employee; RoleId is written as given and is not reconciled with Role.
                conn.Execute(@"
                    UPDATE Users SET DisplayName = @DisplayName, Role = @Role, RoleId = @RoleId, IsEnabled = @IsEnabled, UpdatedAt = @Now
                    WHERE Id = @Id",
                    new
                    {
                        Id = userId,
                        DisplayName = displayName,
                        Role = role == "admin" ? (int)UserRole.Admin : (int)UserRole.Employee,
                        RoleId = roleId,
                        IsEnabled = isEnabled ? 1 : 0,
                        Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
            }
        }

        public void UpdateUserCanGift(int userId, bool canGift)
        {
            SetFlag(userId, "CanGift", canGift);
        }

        public void UpdateUserAllowEditDiscount(int userId, bool allow)
        {
            SetFlag(userId, "AllowEditDiscount", allow);
        }

        private void SetFlag(int userId, string column, bool value)
        {
            using (var conn = _db.GetConnection())
            {
                // column is one of the two names above, never caller text.
                conn.Execute($"UPDATE Users SET {column} = @Value, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = userId, Value = value ? 1 : 0, Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            }
        }

        /// <summary>Sets a new password without asking for the old one (an administrator's edit).</summary>
        public void UpdatePassword(int userId, string newPassword)
        {
            using (var conn = _db.GetConnection())
            {
                // There is no check that the row exists; an unknown id updates nothing and raises
                // no error.
                conn.Execute("UPDATE Users SET PasswordHash = @Hash, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = userId, Hash = SecurityHelper.HashPassword(newPassword, PasswordSalt), Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            }
        }

        /// <summary>The user's own change of password.</summary>
        public void ChangePassword(int userId, string newPassword)
        {
            // Behaves exactly like the administrator reset, so no old password is checked here.
            UpdatePassword(userId, newPassword);
        }

        /// <summary>The built-in admin account can't be deleted (InvalidOperationException).</summary>
        public void DeleteUser(int id)
        {
            var user = GetUserById(id);
            // The guard is by username, not Id; an unknown id passes it and the DELETE then
            // removes nothing.
            if (user != null && user.Username == "admin")
                throw new InvalidOperationException("默认管理员账号不允许删除");
            using (var conn = _db.GetConnection())
            {
                conn.Execute("DELETE FROM Users WHERE Id = @Id", new { Id = id });
            }
        }
    }
}
