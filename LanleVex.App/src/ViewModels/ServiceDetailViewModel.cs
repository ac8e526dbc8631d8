/*
 * Shows one subscription's details, its live connection state and elapsed connect time, and
 * connects or disconnects it through VpnConnection. LoadService fetches the detail and presets the
 * protocol and service type. SubscribeEvents and UnSubscribeEvents attach and detach the status
 * handler and the one-second timer, and must be called in pairs, because the VpnConnection event
 * and a running timer keep this instance referenced. Status changes for other subscriptions are
 * ignored, and Connect asks before replacing another connected subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LanleVex.App.Services.Interface;
using Telsavex.Core.API;
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     구독 상세: 상태와 접속 시간 표시, 프로토콜을 골라 연결 / 해제
    /// </summary>
    public class ServiceDetailViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogService;
        private readonly ServiceClient _serviceClient = new ServiceClient();
        /// <summary>
        /// Ticks on the UI thread once a second while subscribed, refreshing RealTimes.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Holds the enum's default value until LoadService sets it from the server's SrvType.
        /// </summary>
        private SrvTypeCode _srvType;
        private ServiceItemModel? _service;
        /// <summary>
        /// OpenVPN until LoadService replaces it with the choice derived from the subscription's
        /// connectType.
        /// </summary>
        private VPNProtocol _selectedProtocol = VPNProtocol.OpenVPN;
        /// <summary>
        /// Reads Disconnected until LoadService finds this subscription in the current session or a
        /// status event for it arrives.
        /// </summary>
        private string _state = VpnConnectionStatus.Disconnected.ToString();
        private string _realTimes = "00:00:00";

        public ServiceDetailViewModel(string subId, IDialogService dialogService)
        {
            SubId = subId;
            _dialogService = dialogService;
            ConnectCommand = new RelayCommand(async _ => await Connect());
            DisconnectCommand = new RelayCommand(async _ => await VpnConnection.Instance.DisconnectAsync());
            _timer.Tick += (_, _) => UpdateRealTimes();
        }

        public string SubId { get; }

        public ServiceItemModel? Service
        {
            get => _service;
            private set => Set(ref _service, value);
        }

        /// <summary>
        /// The choices offered in the view; EMPTY is never listed.
        /// </summary>
        public IReadOnlyList<VPNProtocol> Protocols { get; } = new[] { VPNProtocol.OpenVPN, VPNProtocol.IKEV2, VPNProtocol.L2TP, VPNProtocol.PPTP };

        public VPNProtocol SelectedProtocol
        {
            get => _selectedProtocol;
            set => Set(ref _selectedProtocol, value);
        }

        public string State
        {
            get => _state;
            private set => Set(ref _state, value);
        }

        public string RealTimes
        {
            get => _realTimes;
            private set => Set(ref _realTimes, value);
        }

        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }

        /// <summary>
        /// Compares only the session's SubId, so it can be true while the connection is still in
        /// progress.
        /// </summary>
        private bool IsThisSession => VpnConnection.Instance.Session?.SubId == SubId;

        public async Task LoadService()
        {
            var response = await _serviceClient.GetServiceDetail(SubId);
            if (response.Data == null)
                return;

            Service = ServiceViewModel.ToItem(response.Data);
            _srvType = MainViewModel.ParseSrvType(response.Data.SrvType);
            SelectedProtocol = MainViewModel.ParseProtocol(response.Data.ConnectType);
            // Progress is copied only for this subscription; for any other subscription State
            // keeps its initial Disconnected.
            if (IsThisSession)
                State = VpnConnection.Instance.ConnectProgress.ToString();
            // Called once here so the time shows before the first tick.
            UpdateRealTimes();
        }

        public void SubscribeEvents()
        {
            VpnConnection.Instance.OnStatusChanged += OnStatusChanged;
            _timer.Start();
        }

        public void UnSubscribeEvents()
        {
            VpnConnection.Instance.OnStatusChanged -= OnStatusChanged;
            _timer.Stop();
        }

        private void OnStatusChanged(object sender, (VpnConnectionStatus status, VpnSessionContext context) e)
        {
            // Events for another subscription, or events with no context, are ignored.
            if (e.context?.SubId != SubId)
                return;

            // Status events may arrive on another thread, and State is bound, so it is set on the
            // dispatcher.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => State = e.status.ToString()));
        }

        private void UpdateRealTimes()
        {
            var since = VpnConnection.Instance.LastConnectTime;
            // Counts only while connected on this subscription. For example, 1 h 5 min 9 s shows
            // 01:05:09, and 26 hours shows 26:00:00 because TotalHours is used for the hour part.
            var elapsed = VpnConnection.Instance.IsConnected && IsThisSession && since != null ? DateTime.Now - since.Value : TimeSpan.Zero;
            RealTimes = $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }

        /// <summary>
        ///     다른 구독이 연결되어 있으면 바꿀지 먼저 물음
        /// </summary>
        private async Task Connect()
        {
            var current = VpnConnection.Instance.Session?.SubId;
            // Asks only when a different subscription is connected, and declining leaves that
            // connection untouched. When nothing is connected, or the same subscription is, the
            // question is skipped.
            if (VpnConnection.Instance.IsConnected && !string.IsNullOrEmpty(current) && current != SubId &&
                !_dialogService.ShowConfirm("연결 변경", $"{current} 연결을 끊고 {SubId}에 연결할까요?"))
                return;

            await VpnConnection.Instance.ConnectAsync(SelectedProtocol, SubId, _srvType);
        }
    }
}
