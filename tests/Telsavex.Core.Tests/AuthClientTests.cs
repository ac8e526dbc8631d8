/*
 * Checks that a login made through one AuthClient is seen by each AuthClient created later, and
 * that logging out clears it for new instances.
 */
using System.Threading.Tasks;
using Telsavex.Core.API;
using Xunit;

namespace Telsavex.Core.Tests
{
    public class AuthClientTests
    {
        /// <summary>
        /// Reading Server starts the shared backend and sets the client options before any
        /// AuthClient is built.
        /// </summary>
        public AuthClientTests() => _ = TestBackend.Server;

        [Fact]
        public async Task Login_Succeeds_And_Is_Kept_Until_Logout()
        {
            var client = new AuthClient();
            await client.Login("demo", "demo1234");
            Assert.True(client.IsLoggedIn);

            var restored = new AuthClient();
            Assert.True(restored.IsLoggedIn);

            restored.Logout();
            Assert.False(new AuthClient().IsLoggedIn);
        }
    }
}
