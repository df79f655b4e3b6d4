using System.Threading.Tasks;
using Xunit;

namespace ProffesionalTrainingManagementApp.Tests
{
    public partial class AppTests : IClassFixture<AppFactory>
    {
        private readonly AppFactory _app;

        public AppTests(AppFactory app)
        {
            _app = app;
        }

        [Fact]
        public async Task AnonymousIsSentToLogin_NewUserAndAdminLogIn()
        {
            var anonymous = await _app.CreateClient().GetAsync("/Training");
            Assert.Equal("/Identity/Account/Login", anonymous.RequestMessage.RequestUri.AbsolutePath);

            var (_, email) = await _app.Register();
            foreach (var user in new[] { email, AppFactory.AdminEmail })
            {
                var client = await _app.LogIn(user);
                Assert.Contains(user, await client.GetStringAsync("/Training"));
            }
        }
    }
}
