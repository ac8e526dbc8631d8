/*
 * Backs the settings page. Each setter updates the in-memory copy loaded at construction, saves
 * the same change through SecureSettings.Update, and then raises PropertyChanged. The hotkey
 * setters refuse one key for both actions and raise the property again, so the selector snaps back
 * to the stored value.
 */
using LanleVex.App.Services.Interface;
using Telsavex.Core.Security;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     설정: 자동 로그인, 로그온 시 시작, 연결 / 해제 단축키; 모두 SecureSettings 에 보관
    /// </summary>
    public class SettingViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Loaded once and read by every getter, so each Update below is paired with the same
        /// change to this copy.
        /// </summary>
        private readonly SecureSettingsData _settings = SecureSettings.Load();

        public SettingViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public bool IsAutoLogin
        {
            get => _settings.IsAutoLogin;
            set
            {
                _settings.IsAutoLogin = value;
                SecureSettings.Update(s =>
                {
                    s.IsAutoLogin = value;
                    // AutoLoginId is taken from the saved UserId, which the last manual login
                    // wrote; turning auto login off clears it.
                    s.AutoLoginId = value ? s.UserId : null;
                });
                OnPropertyChanged();
            }
        }

        public bool IsAutoStart
        {
            get => _settings.IsAutoStart;
            set
            {
                // Registration runs before the setting is saved, so if it throws nothing is
                // stored.
                if (value)
                    AutoStartManager.RegisterAutoStart(SecureSettings.Options.BrandName);
                else
                    AutoStartManager.UnregisterAutoStart(SecureSettings.Options.BrandName);

                _settings.IsAutoStart = value;
                SecureSettings.Update(s => s.IsAutoStart = value);
                OnPropertyChanged();
            }
        }

        public string? ConnectKey
        {
            get => _settings.ConnectKey ?? SecureSettings.Options?.DefaultConnectSelected;
            // Passes the other key's current value, default included, for the duplicate check.
            set => SetHotKey(value, DisConnectKey, true);
        }

        public string? DisConnectKey
        {
            get => _settings.DisConnectKey ?? SecureSettings.Options?.DefaultDisConnectSelected;
            set => SetHotKey(value, ConnectKey, false);
        }

        /// <summary>
        ///     연결과 해제에 같은 키는 쓸 수 없음 ("사용 안함" 은 예외)
        /// </summary>
        private void SetHotKey(string? key, string? otherKey, bool isConnectKey)
        {
            // For example, choosing "1" for disconnect while connect is still the default "1" is
            // refused; two NotUsed values are allowed.
            if (key == otherKey && key != Utils.HotKeys.NotUsed)
            {
                _dialogService.ShowAlert("단축키", "연결과 해제에 같은 단축키를 쓸 수 없습니다.");
                // Raising the change without storing anything makes the binding read the old value
                // back.
                OnPropertyChanged(isConnectKey ? nameof(ConnectKey) : nameof(DisConnectKey));
                return;
            }

            if (isConnectKey)
            {
                _settings.ConnectKey = key;
                SecureSettings.Update(s => s.ConnectKey = key);
            }
            else
            {
                _settings.DisConnectKey = key;
                SecureSettings.Update(s => s.DisConnectKey = key);
            }

            OnPropertyChanged(isConnectKey ? nameof(ConnectKey) : nameof(DisConnectKey));
        }
    }
}
