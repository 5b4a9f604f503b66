/*
 * Role and permission tests. A role is created with a list of permission codes, a user is tied to
 * it by role id, and HasPermission answers only for those codes. Updating a role replaces its
 * whole code list and its name, and a role name already in use cannot be added again.
 */
using System.Collections.Generic;
using Lornetia.Shared.Models;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Roles and permissions as EditRoleWindow, EditUserWindow and the controls' CheckPerm use them.</summary>
    public class UsersAndRolesTests : NordaNexTest
    {
        [Fact]
        public void UserHoldsTheCodesOfItsRole()
        {
            SystemSettingService.AddRole("收银", "", new List<string> { "desk_open", "retail" });
            var role = SystemSettingService.GetAllRoles().Find(r => r.Name == "收银");
            // The user starts as a plain employee; the role is attached afterwards through
            // UpdateUser's role id, with the account left enabled.
            Users.CreateUser("cashier", "1234", "收银员", UserRole.Employee);
            var user = Users.GetAllUsers().Find(u => u.Username == "cashier");
            Users.UpdateUser(user.Id, "收银员", "employee", role.Id, true);

            // A code given to the role is granted, and a code the role never had is refused.
            Assert.True(SystemSettingService.HasPermission(user.Id, "desk_open"));
            Assert.False(SystemSettingService.HasPermission(user.Id, "stock_in"));
            Assert.Equal(role.Id, Users.GetUserById(user.Id).RoleId);
        }

        [Fact]
        public void UpdateRoleReplacesItsCodesAndNamesStayUnique()
        {
            SystemSettingService.AddRole("库管", "", new List<string> { "stock_view", "stock_in" });
            var role = SystemSettingService.GetAllRoles().Find(r => r.Name == "库管");

            // The new list replaces the old one, so the earlier codes must be gone rather than
            // merged with it.
            SystemSettingService.UpdateRole(role.Id, "库管员", "", new List<string> { "stock_out" });

            Assert.Equal(new[] { "stock_out" }, SystemSettingService.GetRolePermissions(role.Id).ConvertAll(p => p.PermissionCode));
            Assert.Equal("库管员", SystemSettingService.GetRoleById(role.Id).Name);
            // Any exception type is accepted; only the refusal of the name that the update took
            // over is checked.
            Assert.ThrowsAny<System.Exception>(() => SystemSettingService.AddRole("库管员", "", new List<string>()));
        }
    }
}
