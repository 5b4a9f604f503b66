using Lornetia.Shared.Models;
using Xunit;

namespace Lornetia.Tests
{
    public class LoginTests : NordaNexTest
    {
        [Fact]
        public void NewDatabaseLetsAdminLogIn()
        {
            var admin = Users.Login("admin", "admin123");

            Assert.NotNull(admin);
            Assert.Equal(UserRole.Admin, admin.Role);
            Assert.Null(Users.Login("admin", "wrong"));
        }
    }
}
