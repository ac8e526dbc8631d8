/*
 * Polls the connector's management state on a background task and raises OnStatusChanged only when
 * the computed up/down state flips. Each tick treats a state containing "CONNECTED" as up, and on
 * every fifth tick while up it runs CheckInternetAsync; the second failed check in a row marks
 * that tick down. StartMonitoring and StopMonitoring share _cts: a start is ignored while one
 * exists, and a stop cancels, disposes and clears it. Each event carries a session context copied
 * from VpnConnection.Instance.
 */
#region

using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Security;
using Telsavex.Core.Utils;

#endregion

namespace Telsavex.Core.Services.Connect;

/// <summary>
///     OpenVPN 연결 모니터링 클래스
///     OpenVpnConnector 객체 주입
/// </summary>
public class OpenVpnMonitor
{
    /// <summary>
    /// Read only through Management inside the loop; a null connector or null Management yields an
    /// empty state string, which counts as disconnected.
    /// </summary>
    private readonly OpenVpnConnector _ovpnConnector;
    /// <summary>
    /// Non-null while a monitoring loop is running, so StartMonitoring returns early and the
    /// intervalMs of that second call is ignored.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    ///     상태 변경 시 발생하는 이벤트
    /// </summary>
    public event EventHandler<(VpnConnectionStatus, VpnSessionContext)> OnStatusChanged;
    /// <summary>
    /// Reset by StartMonitoring, so each monitoring run counts its failed checks from zero.
    /// </summary>
    private int netFailCount = 0;

    /// <summary>
    ///     외부망 체크 타임아웃 시간
    /// </summary>
    int httpTimeoutSecond = 2;

    /// <summary>
    ///     물리 핑 체크 시간
    /// </summary>
    int pingTimeoutMs = 1000;

    /// <summary>
    ///     OpenVPN 모니터 객체 생성
    /// </summary>
    /// <param name="ovpnConnector"></param>
    public OpenVpnMonitor(OpenVpnConnector ovpnConnector)
    {
        _ovpnConnector = ovpnConnector;
    }

    /// <summary>
    ///     모니터링 시작
    /// </summary>
    /// <param name="intervalMs">모니터링 주기 (기본값 1000ms)</param>
    public void StartMonitoring(int intervalMs = 1000)
    {

        if (_cts != null) return;

        _cts = new();
        var token = _cts.Token;
        netFailCount = 0;

        Task.Run(async () =>
        {
            // Starts false, so a first tick that reads connected raises Connected, while a first
            // tick that reads disconnected raises nothing.
            var lastState = false;
            // Grows on every tick, even while disconnected, so the first connected tick after five
            // or more ticks runs the network check at once.
            var netCheckCounter = 0;


            // One client serves the whole loop and is disposed in the finally once the loop ends.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(httpTimeoutSecond) };

            try
            {
                while (!token.IsCancellationRequested)
                {
                    var currentState = false;
                    try
                    {
                        var state = _ovpnConnector?.Management?.GetState() ?? "";
                        currentState = state.Contains("CONNECTED");

                        netCheckCounter++;
                        if (currentState && netCheckCounter >= 5)
                        {
                            netCheckCounter = 0;
                            if (await CheckInternetAsync(http, token)) netFailCount = 0;
                            else
                            {
                                netFailCount++;
                                // A single failed check is tolerated; at a count of 2 only this
                                // checking tick is forced down, since ticks between checks take
                                // their state from the state string again.
                                if(netFailCount > 1)
                                    currentState = false;
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        //연결 해제 중 http 통신 에러 회피
                        currentState = false;
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Log("OpenVPN Monitor Message: " + e.Message);
                        currentState = false;
                    }

                    // Events fire only on a change, so a steady state raises nothing however long
                    // it lasts.
                    if (currentState != lastState)
                    {
                        lastState = currentState;
                        if (currentState)
                        {
                            // The Connected payload copies AccessInfo; the Disconnected payload
                            // built below leaves it unset.
                            var session = new VpnSessionContext
                            {
                                Protocol = VpnConnection.Instance?.Session?.Protocol ?? VPNProtocol.EMPTY,
                                SubId = VpnConnection.Instance?.Session?.SubId,
                                SrvType = VpnConnection.Instance?.Session?.SrvType,
                                AccessInfo = VpnConnection.Instance?.Session?.AccessInfo
                            };
                            OnStatusChanged?.Invoke(this, (VpnConnectionStatus.Connected, session));
                            }
                        else if (!string.IsNullOrWhiteSpace(VpnConnection.Instance?.Session?.SubId))
                        {
                            var session = new VpnSessionContext
                            {
                                Protocol = VpnConnection.Instance?.Session?.Protocol ?? VPNProtocol.EMPTY,
                                SubId = VpnConnection.Instance?.Session?.SubId,
                                SrvType = VpnConnection.Instance?.Session?.SrvType,
                            };
                            OnStatusChanged?.Invoke(this, (VpnConnectionStatus.Disconnected, session));
                        }
                        else
                        {
                            // With no current SubId, BeforeSession is sent as is, which can be
                            // null.
                            OnStatusChanged?.Invoke(this, (VpnConnectionStatus.Disconnected, VpnConnection.Instance?.BeforeSession));
                        }                        
                    }

                    try
                    {
                        // StopMonitoring's cancel ends this wait and breaks the loop; a cancel
                        // during other work is seen at the next while check.
                        await Task.Delay(intervalMs, token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }
            finally
            {
                http?.Dispose();
            }
        });
    }

    /// <summary>
    ///     모니터링 중지
    /// </summary>
    public void StopMonitoring()
    {
        // Clearing _cts lets StartMonitoring start a new loop even before the old task has
        // finished its current tick.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    ///     외부망 상태 체크
    /// </summary>
    /// <param name="http"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    private async Task<bool> CheckInternetAsync(HttpClient http, CancellationToken token)
    {
        try
        {
            //외부 Http가 차단된 환경 대비
            //ICMP Echo 1회 시도 
            using (var ping = new Ping())
            {
                // Any non-success status, or an exception, falls through to the HTTP check, so
                // either path passing counts as online.
                var reply = await ping.SendPingAsync(SecureSettings.Options.PingTarget, pingTimeoutMs);//최대 1초 대기
                if (reply.Status == IPStatus.Success)
                {
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            LogManager.Instance.Log("Ping Error " + e.Message);
        }

        try
        {
            //HTTP 응답으로 인터넷 연결 확인
            var response = await http.GetAsync(SecureSettings.Options.InternetCheckURL, token);
            // Only a 204 No Content counts as online; any other status returns false, and a
            // request past the 2-second timeout throws into the catch below.
            return response.StatusCode == System.Net.HttpStatusCode.NoContent;
        }
        catch (Exception e)
        {
            LogManager.Instance.Log("Http Error " + e.Message);
            return false;
        }
    }
}
