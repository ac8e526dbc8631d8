/*
 * Checks the id and password, calls AuthClient.Login, saves the login choices and sets App.State.
 * Each outcome is reported through the Ui event instead of being returned, and the view decides
 * what to show for each LoginEvents value.
 */
using System;
using System.Threading.Tasks;
using Telsavex.Core.API;
using Telsavex.Core.Security;
using Telsavex.Core.UiActions;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    /// Only Exception carries a payload, which is the exception message; the other values are
    /// raised with null.
    /// </summary>
    public enum LoginEvents
    {
        LoginSucced,
        IdEmpty,
        PasswordEmpty,
        Unauthorized,
        Exception
    }

    /// <summary>
    ///     로그인 처리; 결과는 Ui 이벤트로 알림
    /// </summary>
    public class LoginViewModel
    {
        private readonly AuthClient _authClient = new AuthClient();

        public event EventHandler<UiSignal<LoginEvents, object>>? Ui;

        /// <summary>
        ///     isAutoLogin 은 저장된 자동 로그인으로 시도한 경우로, 자동 로그인 선택을 다시 저장하지 않음
        /// </summary>
        public async Task Login(string id, string password, bool isAutoLogin, bool autoLogin)
        {
            // The id is checked first, so when both fields are blank only IdEmpty is raised.
            if (string.IsNullOrWhiteSpace(id))
            {
                Raise(LoginEvents.IdEmpty);
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                Raise(LoginEvents.PasswordEmpty);
                return;
            }

            try
            {
                // If this throws, no setting is saved and App.State stays logged out.
                await _authClient.Login(id, password);

                if (!isAutoLogin)
                    SecureSettings.Update(s =>
                    {
                        s.UserId = id;
                        s.IsAutoLogin = autoLogin;
                        // AutoLoginId is stored only when auto login is chosen; with autoLogin
                        // false, UserId is still saved and AutoLoginId is cleared.
                        s.AutoLoginId = autoLogin ? id : null;
                    });

                // State is set before LoginSucced is raised, so a handler that opens the main
                // window already sees IsLogin true.
                SetLoginState(id);
                Raise(LoginEvents.LoginSucced);
            }
            catch (UnauthorizedAccessException)
            {
                Raise(LoginEvents.Unauthorized);
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("Login Error: " + e.Message);
                Raise(LoginEvents.Exception, e.Message);
            }
        }

        private static void SetLoginState(string id)
        {
            App.State.IsLogin = true;
            App.State.CurrentUserId = id;
        }

        private void Raise(LoginEvents loginEvent, object? payload = null)
        {
            Ui?.Invoke(this, new UiSignal<LoginEvents, object>(loginEvent, payload));
        }
    }
}
