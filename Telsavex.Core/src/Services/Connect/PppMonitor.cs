/*
 * Watches one RAS entry in a background loop and raises OnStatusChanged only when the combined
 * state flips between connected and disconnected. Each tick looks for an active RAS connection
 * with the exact entry name and ignores short absences. It then tests outside reachability with a
 * ping and, if that fails, an HTTP request that must answer 204, with a few retries.
 * StartMonitoring and StopMonitoring share one cancellation source, so each instance runs at most
 * one loop at a time.
 */
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Security;
using Telsavex.Core.Utils;
using DotRas;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Telsavex.Core.Services.Connect
{
    public class PppMonitor
    {
        private readonly string _entryName;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Raised on the thread-pool loop, not on the caller's thread. The session is a new
        /// snapshot built from VpnConnection.Instance at the moment of the change.
        /// </summary>
        public event EventHandler<(VpnConnectionStatus Status, VpnSessionContext Session)> OnStatusChanged;
        /// <summary>
        /// In the worst case one failed attempt costs about 2 s of ping, 3 s of HTTP and the 1 s
        /// retry pause. Three failed attempts therefore hold a tick for roughly 18 s before the
        /// interval delay.
        /// </summary>
        int httpTimeoutSecond = 3;
        int pingTimeoutMs = 2000;
        int connectTestRetryCount = 3;

        public PppMonitor(string entryName)
        {
            _entryName = entryName;
        }

        public void StartMonitoring(int intervalMs = 1000)
        {
            // A second start is ignored while a source exists, and only StopMonitoring clears it.
            if (_cts != null)
                return;

            _cts = new CancellationTokenSource();
            var token = _cts.Token;


            Task.Run(async () =>
            {
                // Starts false, so nothing is raised while the link stays down at startup, and the
                // first event raised is always Connected.
                bool lastConnected = false;

                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(httpTimeoutSecond);
                int offCount = 0;

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var hasRasConnection = RasConnection.GetActiveConnections()
                            .FirstOrDefault(c => c.EntryName == _entryName) != null;

                        if (hasRasConnection)
                        {
                            offCount = 0;
                        }
                        else
                        {
                            // With no connection, ticks 1 to 4 only wait. The fifth resets the
                            // count and falls through, and any tick that finds the entry in
                            // between restarts the count.
                            if (++offCount < 5)  // 5초간 연속으로 꺼져있으면 실제 off 처리
                            {
                                await Task.Delay(intervalMs, token);
                                continue;
                            }

                            offCount = 0;  // 카운트 초기화
                        }
                        // Also reached on the fifth absent tick. There the checks still run, but
                        // isConnected stays false whatever they return.
                        var isInternetOk = false;

                        for (int i = 0; i < connectTestRetryCount; i++)
                        {
                            isInternetOk = await CheckInternetAsync(http, token);
                            if (isInternetOk)
                                break;

                            // 잠깐 대기 후 재시도
                            await Task.Delay(1000, token);  // 1초 대기
                        }

                        // 연결됨 결합 조건
                        bool isConnected = hasRasConnection && isInternetOk;

                        if (isConnected != lastConnected)
                        {
                            lastConnected = isConnected;

                            if (isConnected)
                            {
                                // Values are read from the shared singleton session. If the
                                // instance or session is missing, they are left null and Protocol
                                // gets its default.
                                var session = new VpnSessionContext
                                {
                                    Protocol = VpnConnection.Instance?.Session?.Protocol ?? default,
                                    SubId = VpnConnection.Instance?.Session?.SubId,
                                    SrvType = VpnConnection.Instance?.Session?.SrvType,
                                    AccessInfo = VpnConnection.Instance?.Session?.AccessInfo,
                                };
                                OnStatusChanged?.Invoke(this, (VpnConnectionStatus.Connected, session));
                            }
                            else
                            {
                                // The disconnect snapshot leaves out AccessInfo. If the current
                                // session has no SubId, the previous session object is passed as
                                // it is and may be null.
                                if (!string.IsNullOrWhiteSpace(VpnConnection.Instance?.Session?.SubId))
                                {
                                    var session = new VpnSessionContext
                                    {
                                        Protocol = VpnConnection.Instance?.Session?.Protocol ?? default,
                                        SubId = VpnConnection.Instance?.Session?.SubId,
                                        SrvType = VpnConnection.Instance?.Session?.SrvType
                                    };
                                    OnStatusChanged?.Invoke(this, (VpnConnectionStatus.Disconnected, session));
                                }
                                else
                                    OnStatusChanged?.Invoke(this, (VpnConnectionStatus.Disconnected, VpnConnection.Instance?.BeforeSession));
                            }
                        }

                        await Task.Delay(intervalMs, token);
                    }
                    catch (TaskCanceledException)
                    {
                        // Here cancellation surfaces from Task.Delay and ends the loop. A
                        // cancelled HTTP call never gets here, because CheckInternetAsync catches
                        // it.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the next tick tries again, so monitoring
                        // does not end while the field stays set.
                        LogManager.Instance.Log("PPP Monitor Message: " + ex.Message);
                        // This pause takes no token, so a stop requested during it is only noticed
                        // after the full interval.
                        await Task.Delay(intervalMs);
                    }

                }

            });
        }
        public void StopMonitoring()
        {
            // The running loop holds its own copy of the token, so it still sees the cancellation.
            // Clearing the field lets a later StartMonitoring create a new source and a new loop.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Returns true on the first check that passes. A successful ping returns at once, and a
        /// failed or throwing ping falls through to HTTP. There only 204 No Content counts, so a
        /// 200 or a redirect reads as offline.
        /// </summary>
        private async Task<bool> CheckInternetAsync(HttpClient http, CancellationToken token)
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(SecureSettings.Options.PingTarget, pingTimeoutMs);
                if (reply.Status == IPStatus.Success) return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("Ping Error " + ex.Message);
            }

            try
            {
                // If the token is cancelled during the request, the error is logged and false is
                // returned. The caller's next Task.Delay then ends the loop.
                var resp = await http.GetAsync(SecureSettings.Options.InternetCheckURL, token);
                return resp.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {LogManager.Instance.Log("Http Error " + ex.Message);
                return false;
            }
        }


    }
}
