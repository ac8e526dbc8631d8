using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
namespace Telsavex.Core.API
{
    /// <summary>
    /// Handles user authentication and session token management.
    /// </summary>
    public class AuthClient : ApiClient
    {
        public bool IsLoggedIn { get; private set; }

        /// <summary>
        /// Login state is restored only when both tokens are present; either one missing starts
        /// logged out.
        /// </summary>
        public AuthClient()
        {
            // 기존 토큰이 있으면 자동으로 로그인 상태로 복원
            IsLoggedIn = !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken);
        }

        /// <summary>
        /// Perform login with userId & password.
        /// </summary>
        public async Task Login(string userId, string password)
        {
            var body = new Dictionary<string, object>
            {
                ["mberId"] = userId,
                ["mberPw"] = password
            };

            await SendRequestAsync<object>(
                Domain + ApiPaths.Login,
                HttpMethod.Post,
                body
            );

            IsLoggedIn = true;
        }

        /// <summary>
        /// Clear current session info.
        /// </summary>
        public void Logout()
        {
            AccessToken = string.Empty;
            RefreshToken = string.Empty;
            IsLoggedIn = false;
        }
    }
}
