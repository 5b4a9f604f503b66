namespace Lornetia.Shared.Models
{
    /// <summary>
    /// Stored as an integer in Users.Role. New users are employees; their real permissions come
    /// from the role they are given (Users.RoleId).
    /// </summary>
    public enum UserRole
    {
        Employee = 1,
        Admin = 2
    }

    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string DisplayName { get; set; }
        public UserRole Role { get; set; }
        public int? RoleId { get; set; }
        public bool IsEnabled { get; set; }
        public bool CanGift { get; set; }
        public bool AllowEditDiscount { get; set; }
    }

    public class Role
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class RolePermission
    {
        public string PermissionCode { get; set; }
    }
}
