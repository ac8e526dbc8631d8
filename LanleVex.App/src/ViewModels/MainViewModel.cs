/*
 * Turns VPN status notices into progress boxes and alerts for the main window, maps Alt-key
 * hotkeys to connect and disconnect, and holds the static connect path shared by hotkeys and the
 * CLI. Status handling runs on the UI thread, and only while this instance is the DataContext of
 * the current main window. ConnectSubscriptionAsync works out which subscription and protocol to
 * use, checks with the server that the subscription is still usable, and then calls
 * VpnConnection.ConnectAsync. ParseProtocol and ParseSrvType are also used by
 * ServiceDetailViewModel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LanleVex.App.Services.Interface;
using Telsavex.Core.API;
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     메인 창: 연결 상태에 맞춰 상자와 알림을 띄우고 단축키를 처리
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogService;

        public MainViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            // With no VPN instance at construction time, this view model never receives status
            // events, so its boxes never open.
            if (VpnConnection.Instance != null)
                VpnConnection.Instance.OnStatusChanged += OnStatusChanged;
        }

        private void OnStatusChanged(object sender, (VpnConnectionStatus status, VpnSessionContext context) e)
        {
            // 상태 알림은 VPN 쪽 스레드에서 오므로, 막지 않도록 UI 스레드에 넘김
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // 로그아웃 뒤 닫힌 메인 창의 view model 은 반응하지 않음
                if (Application.Current.MainWindow?.DataContext != this)
                    return;

                switch (e.status)
                {
                    case VpnConnectionStatus.Connecting:
                    case VpnConnectionStatus.ReConnecting:
                        _dialogService.ShowConnecting();
                        break;
                    // The connecting box is closed first, so a disconnect during a connect never
                    // shows two boxes at once.
                    case VpnConnectionStatus.Disconnecting:
                        _dialogService.CloseConnecting();
                        _dialogService.ShowDisconnecting();
                        break;
                    case VpnConnectionStatus.Connected:
                    // Final outcomes close whichever box is open; each Close call does nothing if
                    // its box is already gone.
                    case VpnConnectionStatus.Disconnected:
                    case VpnConnectionStatus.Canceled:
                        _dialogService.CloseConnecting();
                        _dialogService.CloseDisconnecting();
                        break;
                    // The boxes are closed before the alert because ShowAlert blocks in ShowDialog
                    // until the user dismisses it.
                    case VpnConnectionStatus.Failed:
                        CloseBoxes();
                        _dialogService.ShowAlert("연결 실패", "VPN 연결에 실패했습니다.\r\n잠시 후 다시 시도해주세요.");
                        break;
                    case VpnConnectionStatus.NetworkError:
                        CloseBoxes();
                        _dialogService.ShowAlert("네트워크 오류", "네트워크 통신이 원활하지않습니다.\r\n확인 후 다시 연결해주세요.");
                        break;
                    case VpnConnectionStatus.ForceDisconnected:
                        CloseBoxes();
                        _dialogService.ShowAlert("연결 해제", "다른 기기에서 접속하여 연결이 해제되었습니다.");
                        break;
                }
            }));
        }

        private void CloseBoxes()
        {
            _dialogService.CloseConnecting();
            _dialogService.CloseDisconnecting();
        }

        /// <summary>
        ///     Alt+키가 저장된 연결 / 해제 단축키면 처리하고 true
        /// </summary>
        public bool TryHandleHotKey(Key key)
        {
            // Settings are loaded on every key press, so a hotkey changed on the settings page
            // applies at once.
            var settings = SecureSettings.Load();
            // An unset key falls back to the option default, e.g. "1" for connect, which matches
            // what SettingViewModel displays.
            var connectKey = settings.ConnectKey ?? SecureSettings.Options?.DefaultConnectSelected;
            var disConnectKey = settings.DisConnectKey ?? SecureSettings.Options?.DefaultDisConnectSelected;

            if (StringUtils.IsMatchKey(connectKey, key))
            {
                // Not awaited: true comes back at once, so the key counts as handled while the
                // connect runs.
                _ = ConnectSubscriptionAsync(null, VPNProtocol.EMPTY);
                return true;
            }

            if (StringUtils.IsMatchKey(disConnectKey, key))
            {
                _ = VpnConnection.Instance?.DisconnectAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        ///     단축키와 CLI 의 연결: id 가 없으면 상세 화면의 구독, 그것도 없으면 마지막으로 연결한 구독;
        ///     프로토콜이 없으면 구독의 connectType
        /// </summary>
        public static async Task<bool> ConnectSubscriptionAsync(string? subId, VPNProtocol protocol)
        {
            // The id is chosen in this order. A CLI connect with no id uses the SubId of the open
            // service detail page; with no such page it uses the current session's SubId, then the
            // previous session's.
            if (string.IsNullOrWhiteSpace(subId) && (App.State.CurrentPage as FrameworkElement)?.DataContext is ServiceDetailViewModel detailViewModel)
                subId = detailViewModel.SubId;
            if (string.IsNullOrWhiteSpace(subId))
                subId = VpnConnection.Instance.Session?.SubId ?? VpnConnection.Instance.BeforeSession?.SubId;
            // When no source yields an id, nothing is attempted and false is returned.
            if (string.IsNullOrWhiteSpace(subId))
                return false;

            // The detail is fetched fresh, so a subscription that ended or expired after the list
            // was loaded is refused.
            var service = (await new ServiceClient().GetServiceDetail(subId!)).Data;
            // 종료 / 만료된 구독은 연결하지 않음
            if (service == null || !ServiceViewModel.ToItem(service).IsUsed)
            {
                LogManager.Instance.Log($"Connect refused: {subId} is not usable");
                return false;
            }

            // EMPTY means no protocol was given. For example, a hotkey passes EMPTY, and a service
            // whose connectType is "l2tp" then connects over L2TP.
            if (protocol == VPNProtocol.EMPTY)
                protocol = ParseProtocol(service.ConnectType);

            return await VpnConnection.Instance.ConnectAsync(protocol, subId!, ParseSrvType(service.SrvType));
        }

        /// <summary>
        ///     connectType ("ovpn", "l2tp", "ikev2", "pptp") → 프로토콜; 모르면 OpenVPN
        /// </summary>
        public static VPNProtocol ParseProtocol(string? connectType)
        {
            // "ovpn" does not match the OpenVPN enum name, so it is mapped here by hand.
            if ("ovpn".Equals(connectType, StringComparison.OrdinalIgnoreCase))
                return VPNProtocol.OpenVPN;
            // Other values are parsed case-insensitively by enum name, e.g. "IKEv2" gives IKEV2.
            // Null, unknown text and EMPTY all give OpenVPN.
            return Enum.TryParse(connectType, true, out VPNProtocol protocol) && protocol != VPNProtocol.EMPTY ? protocol : VPNProtocol.OpenVPN;
        }

        public static SrvTypeCode ParseSrvType(string? srvType)
        {
            // Case-insensitive parse by enum name; null or anything unparseable becomes Dynamic.
            return Enum.TryParse(srvType, true, out SrvTypeCode code) ? code : SrvTypeCode.Dynamic;
        }
    }
}
