/*
 * Login tests on a new database built by the base class, starting from its single seeded admin
 * account. Covered cases are wrong credentials, a disabled account, a password change and refused
 * deletion of the admin.
 */
using Lornetia.Shared.Models;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Start and login: App.OnStartup's Initialize, then LoginWindow's UserService.Login.</summary>
    public class LoginTests : NordaNexTest
    {
        [Fact]
        public void NewDatabaseHasTheSchemaAndAdminLogsIn()
        {
            var admin = Users.Login("admin", "admin123");

            // Initialize seeds exactly one user and no orders.
            Assert.Equal(1, Db.GetCount("Users"));
            Assert.Equal(0, Db.GetCount("Orders"));
            Assert.NotNull(admin);
            Assert.Equal(UserRole.Admin, admin!.Role);
            // A wrong password and an unknown name both give null rather than an exception.
            Assert.Null(Users.Login("admin", "wrong"));
            Assert.Null(Users.Login("nobody", "admin123"));
        }

        [Fact]
        public void DisabledUserIsRefused()
        {
            Users.CreateUser("clerk", "1234", "店员", UserRole.Employee);
            var clerk = Users.GetUserByUsername("clerk");
            Assert.NotNull(Users.Login("clerk", "1234"));

            // The final false is the argument this test relies on to make the next login fail.
            Users.UpdateUser(clerk.Id, "店员", "employee", 0, false);

            Assert.Null(Users.Login("clerk", "1234"));
        }

        [Fact]
        public void PasswordChangeTakesEffectAndAdminCannotBeDeleted()
        {
            var admin = Users.GetUserByUsername("admin");
            Users.ChangePassword(admin.Id, "s3cret");

            // After the change the old password must fail, so the new hash replaced the old one.
            Assert.Null(Users.Login("admin", "admin123"));
            Assert.NotNull(Users.Login("admin", "s3cret"));
            // Deleting the admin is refused with InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => Users.DeleteUser(admin.Id));
        }
    }
}
