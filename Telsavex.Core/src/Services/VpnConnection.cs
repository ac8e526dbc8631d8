/*
 * Runs one process-wide VPN session over OpenVPN or the PPP-based L2TP, IKEv2 and PPTP protocols,
 * and reports progress through one status event. Connecting cancels any earlier attempt, calls the
 * termination API and fetches access data. It then sets the firewall rule, starts the matching
 * connector and monitor, and launches the watcher, trying up to five times. Both monitors feed
 * OnVpnStatusChange, which on a drop disconnects, asks the server whether to restart and loops
 * ConnectAsyncProcess in retry mode. These paths share the cancellation source, the sessions and
 * the flag fields, and Instance stays null until Initialize runs.
 */
using DotRas;
using Telsavex.Core.API;
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Services.Connect;
using Telsavex.Core.Utils;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Forms.Application;

namespace Telsavex.Core.Services
{
    public class VpnConnection
    {
        /// <summary>
        /// Set only by Initialize.
        /// </summary>
        private static VpnConnection _instance;
        private static readonly object _lock = new object();

        private VpnSessionContext _currentSession;
        /// <summary>
        /// Snapshot of protocol, SubId and service type taken at each disconnect, before the
        /// current session is disposed, so later events still carry those values.
        /// </summary>
        private VpnSessionContext _beforeCurrentSession;

        private PppVpnConnector _pppConnector;
        private OpenVpnConnector _openVpnConnector;

        private OpenVpnMonitor _openVpnMonitor;
        private PppMonitor _pppMonitor;

        private readonly ConnectClient _connectClient;
        private readonly string _entryName;
        /// <summary>
        /// Holds the config path returned by the access request so that CleanupFiles can delete it.
        /// </summary>
        private string _ovpnPath = string.Empty;
        /// <summary>
        /// Both key files live in a Key folder under the application base directory. pass.txt is
        /// deleted on every cleanup, while auth.txt is deleted only when cleanup is asked to.
        /// </summary>
        private string _authPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key", "auth.txt");
        private string _passPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key", "pass.txt");
        /// <summary>
        /// One delegate is subscribed to both monitors, so every monitor event reaches
        /// OnVpnStatusChange. Being an async lambda assigned to an event handler, it returns to the
        /// monitor at its first await.
        /// </summary>
        private EventHandler<(VpnConnectionStatus status, VpnSessionContext context)> _eventHandler;

        /// <summary>
        /// True while OnVpnStatusChange runs its reconnect loop; ConnectAsync refuses to start
        /// while it is set.
        /// </summary>
        private bool _isReConnecting;
        private DateTime? _lastConnectTime;
        private bool _isConnected;
        /// <summary>
        /// These two flags make repeated connect or disconnect requests return false while one of
        /// that kind is still running.
        /// </summary>
        private bool _isConnectBtnEvent;
        private bool _isDisConnectBtnEvent;

        /// <summary>
        /// Last status raised through RaiseStatusChanged. DisconnectAsync polls it from another
        /// thread, hence volatile.
        /// </summary>
        private volatile VpnConnectionStatus _connectProgress = VpnConnectionStatus.Disconnected;

        public RasConnectionState state;
        public event EventHandler<(VpnConnectionStatus status, VpnSessionContext context)> OnStatusChanged;

        /// <summary>
        /// One source per connect attempt, reused across reconnect retries. Null means no attempt
        /// is live, and OnVpnStatusChange reconnects only while it is non-null and not canceled.
        /// </summary>
        private CancellationTokenSource _cancelCts;
        /// <summary>
        /// Allows one status raise at a time.
        /// </summary>
        private readonly SemaphoreSlim _stateLock = new SemaphoreSlim(1, 1);

        #region Properties
        public static VpnConnection Instance => _instance;
        public string GetOvpnPath()
        {
            return _ovpnPath;
        }
        public VpnSessionContext Session => _currentSession;
        public VpnSessionContext BeforeSession => _beforeCurrentSession;
        public string EntryName=> _entryName;
        public bool IsConnected => _isConnected;
        public DateTime? LastConnectTime => _lastConnectTime;
        public VpnConnectionStatus ConnectProgress => _connectProgress;
        #endregion

        #region Constructor & Initialization
        private VpnConnection(string entryName)
        {
            _entryName = entryName;
            _connectClient = new ConnectClient();

            // Both connectors receive this instance. Each monitor is created here and wired to the
            // shared handler, so events from either protocol take the same path.
            _pppConnector = new PppVpnConnector(this);
            _openVpnConnector = new OpenVpnConnector(this);

            _eventHandler = async (s, e) => await OnVpnStatusChange(s, e);

            if (_openVpnMonitor == null)
            {
                _openVpnMonitor = new OpenVpnMonitor(_openVpnConnector);
            }
            _openVpnMonitor.OnStatusChanged += _eventHandler;

            if (_pppMonitor == null)
            {
                _pppMonitor = new PppMonitor(_entryName);
            }
            _pppMonitor.OnStatusChanged += _eventHandler;
        }

        /// <summary>
        /// Double-checked lock, so concurrent first calls create a single instance. A later call
        /// logs and keeps the first entry name.
        /// </summary>
        public static void Initialize(string entryName = "VPN")
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new VpnConnection(entryName);
                        _instance._currentSession = new VpnSessionContext();
                    }
                }
            }
            else
            {
                LogManager.Instance.Log("VpnConnection.Initialize already exists.");
            }
        }

        /// <summary>
        /// Maps a trimmed key to one AccessInfo field. Matching is case-sensitive, so " VPNID "
        /// returns Aid but "vpnid" returns empty. A blank key, an unknown key or no AccessInfo also
        /// returns empty, and a null field becomes empty.
        /// </summary>
        public string GetAccessInfo(string key)
        {
            if (_currentSession?.AccessInfo == null || string.IsNullOrWhiteSpace(key))
                return string.Empty;

            switch (key.Trim())
            {
                case "VPNDomain":
                    return _currentSession.AccessInfo.Sip ?? string.Empty;
                case "VPNID":
                    return _currentSession.AccessInfo.Aid ?? string.Empty;
                case "VPNPass":
                    return _currentSession.AccessInfo.Apw ?? string.Empty;
                case "VpnPrivateKey":
                    return _currentSession.AccessInfo.Cert ?? string.Empty;
                case "VPNPubIp":
                    return _currentSession.AccessInfo.Pip ?? string.Empty;
                default:
                    return string.Empty;
            }
        }
        #endregion

        #region connect VPN
        public async Task<bool> ConnectAsync(VPNProtocol protocol, string subId, SrvTypeCode srvType)
        {
            // Refuses while another connect request is running or a reconnect loop owns the
            // session; the flag is cleared only after the attempt returns.
            if (_isConnectBtnEvent || _isReConnecting) return false;
            _isConnectBtnEvent = true;

            await Task.Delay(500);
            bool result = await ConnectAsyncProcess(protocol, subId, srvType);

            _isConnectBtnEvent = false;
            return result;
        }

        /// <summary>
        /// retry is false for user requests and true for calls from the reconnect loop. A retry
        /// reuses the existing cancellation source, so one DisconnectAsync cancels the whole
        /// reconnect chain. Failures come back as false; only the non-retry path raises a final
        /// Failed or NetworkError status.
        /// </summary>
        private async Task<bool> ConnectAsyncProcess(VPNProtocol protocol, string subId, SrvTypeCode srvType, bool retry = false)
        {
            string certPath = string.Empty;
            uint maxRetry = 5;
            uint tryCount = 0;
            bool isAuthPathDelete = false;

            try
            {
                if (!retry)
                {
                    // Cancels the token of any in-flight attempt before the old connection is torn
                    // down.
                    _cancelCts?.Cancel(); // 기존 연결 시도 취소

                    if (_isConnected)
                    {
                        await DisconnectAsyncProcess();
                        // OnVpnStatusChange sees the cancel above when the old link drops, raises
                        // Disconnected, then clears _cancelCts and _isConnected in its finally.
                        // Either change ends this wait.
                        while (_isConnected && _cancelCts != null)
                        {
                            await Task.Delay(1000);
                        }
                    }

                    _cancelCts = new CancellationTokenSource();
                }

                // Covers a retry whose source was already cleared.
                if (_cancelCts == null)
                {
                    _cancelCts = new CancellationTokenSource();
                }

                var token = _cancelCts.Token;

                if(_currentSession == null)
                {
                    _currentSession = new VpnSessionContext();
                }

                _currentSession.Protocol = protocol;
                _currentSession.SubId = subId;
                _currentSession.SrvType = srvType;

                // DisconnectAsync polls for Connecting and ReConnecting, so these must be raised
                // before any slow step.
                await RaiseStatusChanged(retry ? VpnConnectionStatus.ReConnecting : VpnConnectionStatus.Connecting, _currentSession);

                token.ThrowIfCancellationRequested();

                // This call sits outside the retry loop, so a false result or a failure here skips
                // the retries and goes straight to error reporting, cleanup and disconnect.
                bool isTerminateApi = await _connectClient.RequestTerminateVpnV2(_currentSession.SubId, false);

                if(isTerminateApi == false)
                {
                    throw new Exception($"RequestTerminateVpnV2 api 실패 : {isTerminateApi}");
                }

                LogManager.Instance.Log($"[성공] {_currentSession.SubId} - TerminateApi Load");

                // Up to five passes with maxRetry 5. A pass that throws anything except
                // cancellation waits one second and tries again.
                while (tryCount < maxRetry)
                {
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // Dynamic service fetches fresh access data on every pass. Static fetches
                        // it only on pass 0, and later passes reuse that AccessInfo and certPath.
                        if (SrvTypeCode.Dynamic.Equals(_currentSession.SrvType) || (SrvTypeCode.Static.Equals(_currentSession.SrvType) && tryCount == 0))
                        {
                            var (accessInfo, certPathTmp) = await _connectClient.RequestVpnAccess(_currentSession.Protocol, _currentSession.SubId);
                            _currentSession.AccessInfo = accessInfo;
                            certPath = certPathTmp;
                        }

                        token.ThrowIfCancellationRequested();

                        // Missing server, ID or password counts as a failed pass.
                        if (_currentSession.AccessInfo == null || string.IsNullOrEmpty(_currentSession.AccessInfo.Sip) || string.IsNullOrEmpty(_currentSession.AccessInfo.Aid) || string.IsNullOrEmpty(_currentSession.AccessInfo.Apw))
                        {
                            throw new Exception("AccessInfo is incomplete. 필수 VPN 정보가 없습니다.");
                        }

                        if (_currentSession.AccessInfo.Sip != null)
                        {
                            // Removes the old rules named after the product, then adds the allow
                            // rule under the same name, so exactly the new rule is left.
                            Firewall.RemoveApplicationFirewallRule(Application.ProductName);
                            Firewall.CreateApplicationFirewallRule(Application.ProductName, Application.ExecutablePath, $"{_entryName}Module");
                            Ip4RouteTable.RoutePrint();
                            Ip4RouteTable.RouteExists(_currentSession.AccessInfo.Sip);
                        }

                        LogManager.Instance.Log($"[성공] {_currentSession.SubId} - AccessApi Load");

                        // 프로토콜 별 연결 수행
                        if (VPNProtocol.OpenVPN.Equals(_currentSession.Protocol))
                        {
                            // Recorded before the start call so the file is removed by cleanup
                            // whatever the outcome.
                            _ovpnPath = certPath ?? string.Empty;

                            bool isSuccess = await _openVpnConnector.OpenVpnStart(_currentSession.SubId, _authPath, _passPath, token);

                            if (!isSuccess)
                            {
                                // A false start aborts only when cancellation was requested;
                                // otherwise execution goes on to start monitoring.
                                token.ThrowIfCancellationRequested();
                            }

                            _openVpnMonitor.StartMonitoring(1000);
                        }
                        else if (VPNProtocol.L2TP.Equals(_currentSession.Protocol) ||
                                 VPNProtocol.IKEV2.Equals(_currentSession.Protocol) ||
                                 VPNProtocol.PPTP.Equals(_currentSession.Protocol))
                        {
                            await _pppConnector.ConnectVpnAsync(_currentSession.SubId, _currentSession.Protocol);
                            _pppMonitor.StartMonitoring(1000);
                        }

                        // The helper runs on the thread pool with the entry name and the protocol
                        // name.
                        await Task.Run(() => VpnHelper.ExecuteVpnWatcher(_entryName, Session?.Protocol.ToString()));

                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation skips the remaining passes and reaches the outer handler.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        await Task.Delay(1000);

                        // The counter grows before the test: a failure at tryCount 4 makes it 5,
                        // which rethrows to the outer generic handler, so at most five passes run.
                        if (++tryCount == maxRetry)
                        {
                            throw ex;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation deletes auth.txt as well. The Canceled event carries a new context
                // built from the arguments rather than the shared session.
                CleanupFiles(true);
                await RaiseStatusChanged(VpnConnectionStatus.Canceled, new VpnSessionContext
                {
                    SrvType = srvType,
                    SubId = subId,
                    Protocol = protocol
                });

                // The finally below still runs after this return, calling cleanup again without
                // deleting auth.txt.
                _cancelCts?.Dispose();
                _cancelCts = null;

                return false;
            }
            catch (Exception ex)
            {
                await _connectClient.SendErrorReport("VPN Connect Error", protocol.ToString(), ex.Message);
                // A failed attempt also deletes auth.txt in the finally.
                isAuthPathDelete = true;
            }
            finally
            {
                CleanupFiles(isAuthPathDelete);
            }

            try
            {
                // Disconnect returns true only when the session had a SubId and teardown finished.
                // A final status is raised only then, and only for non-retry calls; retry failures
                // are left to the reconnect loop.
                if (await DisconnectAsyncProcess() == true && retry == false)
                {
                    // Failed when the machine still has a network; otherwise NetworkError.
                    VpnConnectionStatus status = NetworkInterface.GetIsNetworkAvailable() ? VpnConnectionStatus.Failed : VpnConnectionStatus.NetworkError;
                    await RaiseStatusChanged(status, new VpnSessionContext
                    {
                        SrvType = srvType,
                        SubId = subId,
                        Protocol = protocol

                    });
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Log($@"[에러] VPN 연결 실패로 연결 해제 실패 ({_currentSession?.SubId}): {e.Message}");
            }
            finally
            {
                // A retry keeps the source so the reconnect loop can continue and still be
                // canceled.
                if (retry == false)
                {
                    _cancelCts?.Dispose();
                    _cancelCts = null;
                }
            }

            return false;
        }
        #endregion

        #region disconnect VPN
        public async Task<bool> DisconnectAsync()
        {
            if (_isDisConnectBtnEvent) return false;
            bool signal = true;

            _isDisConnectBtnEvent = true;

            // Gives a connect request that has not yet raised Connecting half a second to do so,
            // so the cancel below reaches its token.
            if (_isConnectBtnEvent)
            {
                if(!VpnConnectionStatus.Connecting.Equals(_connectProgress))
                {
                    await Task.Delay(500);
                }
            }

            _cancelCts?.Cancel();

            // While a connect or reconnect is in flight, wait for it to raise another status such
            // as Canceled. signal becomes false, so no Disconnecting event follows that attempt's
            // own final status.
            while (VpnConnectionStatus.Connecting.Equals(_connectProgress) || VpnConnectionStatus.ReConnecting.Equals(_connectProgress))
            {
                signal = false;
                await Task.Delay(500);
            }

            await Task.Delay(500);
            bool result = await DisconnectAsyncProcess(signal);

            _isDisConnectBtnEvent = false;
            return result;
        }

        /// <summary>
        /// signal decides whether a Disconnecting event is raised. Without a SubId there is nothing
        /// to tear down, so the method returns false, but the finally still deletes all three
        /// files.
        /// </summary>
        private async Task<bool> DisconnectAsyncProcess(bool signal = false)
        {
            try
            {
                
                if (string.IsNullOrWhiteSpace(_currentSession?.SubId))
                {
                    return false;
                }
                // The snapshot is taken before the session is disposed below, and later events and
                // termination use it.
                _beforeCurrentSession = new VpnSessionContext
                {
                    Protocol = _currentSession.Protocol,
                    SubId = _currentSession.SubId,
                    SrvType = _currentSession.SrvType
                };

                //연결 끊기
                if (_beforeCurrentSession.Protocol == VPNProtocol.OpenVPN)
                {
                    if (signal)
                    {
                        await RaiseStatusChanged(VpnConnectionStatus.Disconnecting, _beforeCurrentSession);
                    }

                    await _openVpnConnector.OpenVpnDisconnect();
                }
                else if (_beforeCurrentSession.Protocol == VPNProtocol.L2TP || _beforeCurrentSession.Protocol == VPNProtocol.PPTP || _beforeCurrentSession.Protocol == VPNProtocol.IKEV2)
                {
                    if (signal)
                    {
                        await RaiseStatusChanged(VpnConnectionStatus.Disconnecting, _beforeCurrentSession);
                    }

                    await _pppConnector.DisconnectVpn();
                }

                //termination api
                if (SrvTypeCode.Dynamic.Equals(_beforeCurrentSession?.SrvType))
                {
                    try
                    {
                        if (_beforeCurrentSession.SubId != null)
                        {
                            await _connectClient.ConfirmTermination(_beforeCurrentSession.SubId);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.Log($"Termination Error: {ex.Message}");
                    }
                }


                // The session object is disposed but stays assigned, and ConnectAsyncProcess
                // replaces it only when it is null.
                await Task.Run(() => VpnHelper.Exit());
                _currentSession?.Dispose();

                return true;
            }
            catch (TimeoutException ex)
            {
                LogManager.Instance.Log($"Timeout error: {ex.Message}");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"DisconnectAsyncProcess error: {ex.Message}");
            }
            finally
            {
                CleanupFiles(true);
            }
            return false;
        }
        #endregion
        /// <summary>
        /// Handles events from both monitors. Connected records the time of first connection only,
        /// not of reconnects, and marks the link up. Disconnected stops the monitor that reported
        /// it and may run the reconnect loop.
        /// </summary>
        private async Task OnVpnStatusChange(object sender, (VpnConnectionStatus status, VpnSessionContext context) status)
        {
            bool retrying = true;

            if (VpnConnectionStatus.Connected.Equals(status.status))
            {
                if(_isReConnecting == false)
                {
                    _lastConnectTime = DateTime.Now;
                }
                _isConnected = true;
                _isReConnecting = false;

                LogManager.Instance.Log($"[{status.context?.Protocol}] {_currentSession?.SubId} 연결됨");

                await RaiseStatusChanged(status.status, status.context);
            }
            else if (VpnConnectionStatus.Disconnected.Equals(status.status))
            {
                LogManager.Instance.Log($"[{status.context?.Protocol}] {_currentSession?.SubId} 연결 끊김");

                // Any sender other than the PPP monitor is treated as the OpenVPN monitor.
                if (sender is PppMonitor)
                {
                    _pppMonitor?.StopMonitoring();
                }
                else
                {
                    _openVpnMonitor?.StopMonitoring();
                }

                // Values are copied before DisconnectAsyncProcess disposes the session, so they
                // can drive the retries.
                VPNProtocol protocol = _currentSession?.Protocol ?? VPNProtocol.EMPTY;
                string subId = _currentSession?.SubId;
                SrvTypeCode? srvType = _currentSession?.SrvType;

                try
                {
                    // A canceled or cleared source means a user disconnect or a new connect caused
                    // the drop, so the event is forwarded without reconnecting.
                    if(_cancelCts != null && !_cancelCts.IsCancellationRequested)
                    {
                        if(VPNProtocol.EMPTY != protocol ||
                                    !string.IsNullOrWhiteSpace(subId) ||
                                    srvType != null)
                        {
                            await DisconnectAsyncProcess();
                            await Task.Delay(2000);

                            // Only a false answer ends with ForceDisconnected. True or null enters
                            // the loop.
                            bool? restart = await _connectClient.RestartStatus(subId);
                            LogManager.Instance.Log($"재연결 시도 여부: {restart}");
                            if (restart != false)
                            {
                                _isReConnecting = true;

                                int retryCount = 0;
                                while (retrying)
                                {
                                    try
                                    {
                                        // A null answer is queried once more after a second. The
                                        // check below uses a lifted comparison, so a second null
                                        // still counts as not false and reconnects.
                                        if(restart == null)
                                        {
                                            await Task.Delay(1000);
                                            restart = await _connectClient.RestartStatus(subId);
                                            LogManager.Instance.Log($"재연결 시도 여부: {restart}");
                                        }

                                        VpnHelper.Exit();

                                        if (retryCount > 0)
                                        {
                                            // Each try after the first waits two seconds, so tries
                                            // are spaced by at least that.
                                            await Task.Delay(2000);
                                        }
                                        retryCount++;

                                        if(_cancelCts != null && !_cancelCts.IsCancellationRequested && restart != false)
                                        {
                                            // The loop ends only when a retry succeeds, the source
                                            // is canceled or cleared, or the server answers false;
                                            // exceptions are logged and the loop goes on.
                                            bool isSuccess = await ConnectAsyncProcess(protocol, subId, (SrvTypeCode)srvType, true);

                                            retrying = !isSuccess;
                                        }
                                        else
                                        {
                                            _isReConnecting = false;
                                            await RaiseStatusChanged(status.status, status.context);
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogManager.Instance.Log($@"재접속 {retryCount}회 오류 : {ex.Message}");
                                    }
                                }
                            }
                            else
                            {
                                await RaiseStatusChanged(VpnConnectionStatus.ForceDisconnected, _beforeCurrentSession);
                            }
                        }
                        else
                        {
                            await RaiseStatusChanged(status.status, status.context);
                        }
                    }
                    else
                    {
                        await RaiseStatusChanged(status.status, status.context);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log("재접속 오류 : " + ex.Message);
                }
                finally
                {
                    // retrying is still true whenever no reconnect succeeded, including paths that
                    // never entered the loop. In that case the source is dropped and the link is
                    // marked down; after a successful retry both stay as they are.
                    if (retrying)
                    {
                        _cancelCts?.Dispose();
                        _cancelCts = null;
                        _isConnected = false;
                    }
                    _isReConnecting = false;
                }
            }
        }

        #region Helper Methods
        /// <summary>
        /// The semaphore delivers events one at a time, and _connectProgress always matches the
        /// last event handed to subscribers. Handlers run while it is held.
        /// </summary>
        private async Task RaiseStatusChanged(VpnConnectionStatus status, VpnSessionContext session)
        {
            try
            {
                await _stateLock.WaitAsync();
                _connectProgress = status;
                OnStatusChanged?.Invoke(this, (status, session));
            }
            finally
            {
                _stateLock.Release();
            }
        }

        /// <summary>
        /// The OpenVPN config and pass.txt are deleted whenever they exist; auth.txt only when the
        /// flag is set. All deletes share one try, so an exception on one skips the rest and is
        /// logged.
        /// </summary>
        private void CleanupFiles(bool isAuthPathDelete = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(_ovpnPath) && File.Exists(_ovpnPath)) File.Delete(_ovpnPath);
                if (File.Exists(_authPath) && isAuthPathDelete) File.Delete(_authPath);
                if (File.Exists(_passPath)) File.Delete(_passPath);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"CleanupFiles: {ex.Message}");
            }
        }
        #endregion
    }
}
