/*
 * Talks to the connection endpoints for one subscription: it requests remote access details,
 * terminates a session, confirms termination, polls restart status and reports client errors. Each
 * method goes through the inherited SendRequestAsync with Domain plus an ApiPaths entry. Each
 * method also catches every exception, logs it through LogManager and returns a fallback instead
 * of throwing. Terminate and restart requests identify the device by the MAC address of the first
 * active network interface. RequestVpnAccess writes the returned certificate text into a Key
 * folder under the application base directory, and SendErrorReport reads the current session from
 * VpnConnection.Instance.
 */
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Telsavex.Core.Constants;
namespace Telsavex.Core.API
{
    /// <summary>
    /// Handles VPN connection remote access info fetching and automatic restart checks.
    /// </summary>
    public class ConnectClient : ApiClient
    {
        public ApiModels.Data? Terminate { get; private set; }

        /// <summary>
        /// Base directory of the application domain. The Key folder for certificate files is
        /// created inside it.
        /// </summary>
        private string basePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Send VPN terminate request using TerminateType and return Data.
        /// </summary>
        public async Task<bool> RequestTerminateVpnV2(string subId, bool retry = false)
        {
            try
            {
                // PhysicalAddress.ToString gives the hex digits without separators. Interfaces
                // with no address, such as loopback, yield an empty string and are dropped. The
                // query is lazy and is only evaluated by First below.
                var macList = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up) // 활성화된 네트워크 인터페이스
                .Select(nic => nic.GetPhysicalAddress().ToString()) // MAC 주소 가져오기
                .Where(mac => !string.IsNullOrEmpty(mac)); // 유효한 MAC 주소만 선택

                // First takes whichever active interface the system lists first. If none has an
                // address it throws InvalidOperationException, which lands in the catch and
                // triggers the retry.
                var response = await SendRequestAsync<ApiModels.ObjectResponse<ApiModels.Data>>(
                                Domain + ApiPaths.Terminate,
                                HttpMethod.Post,
                                new Dictionary<string, object>
                                {
                                    ["subId"] = subId,
                                    ["deviceId"] = macList.First()
                                }
                            );

                // A null reply is turned into an empty failed response, so the pattern below falls
                // through to false without logging.
                response ??= ApiModels.ObjectResponse<ApiModels.Data>.Empty(false);

                if (response is { Status: true, Data: not null })
                {
                    // The string code is parsed to int and cast to the enum. A non-numeric or null
                    // code throws, and the catch then retries the whole request.
                    var code = (TerminateResCode)int.Parse(response.Data.Code!);

                    // Both success codes count as terminated. Any other code is logged with the
                    // server message, and the method returns false without retrying.
                    if (TerminateResCode.Success == code || TerminateResCode.SuccessDisConnect == code)
                        return true;

                    LogManager.Instance.Log("RequestTerminateVpnV2 message: " + response.Data.Message);
                }

                return false;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RequestTerminateVpnV2 error: " + ex.Message);

                // The retry flag limits this to one extra attempt after one second. The second
                // call passes true, so a second failure returns false.
                if (!retry)
                {
                    LogManager.Instance.Log("RequestTerminateVpnV2: retrying once...");
                    await Task.Delay(1000);
                    return await RequestTerminateVpnV2(subId, true);
                }

                return false;
            }
        }

        /// <summary>
        /// Confirm the remote disconnect complete API on full engine shutdown.
        /// </summary>
        public async Task ConfirmTermination(string subId)
        {
            try
            {
                // The reply body is not examined; only an exception is logged, so callers get no
                // signal about whether confirmation went through.
                await SendRequestAsync<ApiModels.Data>(
                    Domain + ApiPaths.Terminated,
                    HttpMethod.Post,
                    new Dictionary<string, object>
                    {
                        ["subId"] = subId
                    }
                );
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("ConfirmTermination error: " + ex.Message);
            }
        }

        /// <summary>
        /// Check if the VPN connection is disconnected entirely and confirm immediate restart needed.
        /// </summary>
        public async Task<bool?> RestartStatus(string subId)
        {
            try
            {
                // Same device lookup as in RequestTerminateVpnV2. An empty list throws inside the
                // try and yields null.
                var macList = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .Where(mac => !string.IsNullOrEmpty(mac));

                var result = await SendRequestAsync<ApiModels.ResponseBody>(Domain + ApiPaths.RestartStatus, HttpMethod.Get, new Dictionary<string, object>()
                {
                    ["subId"] = subId,
                    ["deviceId"] = macList.First()
                });

                // There are three outcomes: the server's Status; true when the reply deserializes
                // to null; and null from the catch when the request fails. This lets callers tell
                // an error apart from a false answer.
                return result?.Status ?? true; // null 방어
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RestartStatus error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Request VPN connection (configuration, certificates, etc.).
        /// </summary>
        public async Task<(ApiModels.AccessInfo? accessInfo, string certPath)> RequestVpnAccess(
            VPNProtocol protocol,
            string subId)
        {
            var certPath = string.Empty;
            ApiModels.AccessInfo? accessInfo = null;

            try
            {
                var response = await SendRequestAsync<ApiModels.ObjectResponse<ApiModels.AccessInfo>>(
                    Domain + ApiPaths.Connect,
                    HttpMethod.Post,
                    new Dictionary<string, object>
                    {
                        ["subId"] = subId, // 구독 ID
                        ["type"] = protocol == VPNProtocol.OpenVPN ? "ovpn" : protocol.ToString().ToLower(), // QUIC, IKEV2, OPENVPN
                        ["appType"] = "window" // 윈도우 클라이언트
                    }
                );

                // 정상 응답인 경우에만 처리
                if (response is { Status: true, Data: not null })
                {
                    // accessInfo is assigned before any file work. If writing the certificate
                    // throws, the catch still returns it, paired with an empty path.
                    accessInfo = response.Data;

                    // Only OpenVPN and IKEV2 write a file. For other protocols, or a null Cert,
                    // certPath stays empty while accessInfo is still returned.
                    if (accessInfo.Cert != null)
                    {
                        if (VPNProtocol.OpenVPN.Equals(protocol))
                        {
                            // Split on '\n' and each line's trailing '\r' dropped, so CRLF and LF
                            // text are both written once per line.
                            var lines = accessInfo.Cert.Split('\n').Select(l => l.TrimEnd('\r'));

                            certPath = Path.Combine(basePath, "Key", "ovpn.ovpn");

                            // This must run before CreateText, which needs the folder to exist; it
                            // does nothing when Key already exists. CreateText then truncates any
                            // earlier ovpn.ovpn, so each request replaces the previous profile.
                            Directory.CreateDirectory(Path.Combine(basePath, "Key"));

                            using StreamWriter sw = File.CreateText(certPath);

                            // WriteLine ends each line with Environment.NewLine, so a trailing
                            // newline in Cert adds one empty line. For example, "a\r\nb\n" splits
                            // into "a", "b" and "", which writes three lines. sw is disposed,
                            // flushing its buffer, when this branch block ends.
                            foreach (var line in lines)
                            {
                                sw.WriteLine(line);
                            }
                        }
                        else if (VPNProtocol.IKEV2.Equals(protocol))
                        {
                            // Same line normalization as the OpenVPN branch, written to cert.crt
                            // instead.
                            var lines = accessInfo.Cert.Split('\n').Select(l => l.TrimEnd('\r'));

                            certPath = Path.Combine(basePath, "Key", "cert.crt");

                            Directory.CreateDirectory(Path.Combine(basePath, "Key"));

                            using StreamWriter sw = File.CreateText(certPath);
                            foreach (var line in lines)
                            {
                                sw.WriteLine(line);
                            }
                        }
                    }
                }

                return (accessInfo, certPath);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RequestVpnAccess error: " + ex.Message);
                return (accessInfo, string.Empty);
            }
        }

        /// <summary>
        /// 클라이언트 연결 문제 발생 시 서버로 오류 보고 전송
        /// </summary>
        public async Task<bool> SendErrorReport(string errorType, string errorCode, string errorMessage)
        {
            try
            {
                // Every value is coalesced to an empty string, so the dictionary holds no null.
                // Session fields are read through VpnConnection.Instance, so with no session,
                // subId, protocol, srvType and pubIp are all sent empty.
                var requestData = new Dictionary<string, object>
                {
                    ["errorType"] = errorType ?? string.Empty,
                    ["errorCode"] = errorCode ?? string.Empty,
                    ["errorMessage"] = errorMessage ?? string.Empty,
                    ["subId"] = VpnConnection.Instance?.Session?.SubId ?? string.Empty,
                    ["os"] = "windows",
                    ["osVersion"] = Environment.OSVersion.ToString() ?? string.Empty,
                    ["protocol"] = VpnConnection.Instance?.Session?.Protocol.ToString() ?? string.Empty,
                    ["deviceName"] = Environment.MachineName ?? string.Empty,
                    ["srvType"] = VpnConnection.Instance?.Session?.SrvType
                        .ToString()?.ToLowerInvariant() ?? string.Empty,
                    ["pubIp"] = VpnConnection.Instance?.Session?.AccessInfo?.Pip ?? string.Empty
                };

                var response = await SendRequestAsync<ApiModels.ResponseBody>(
                    Domain + ApiPaths.SendErrorReport,
                    HttpMethod.Post,
                    requestData
                );

                // A null reply counts as failure here, whereas RestartStatus treats it as true.
                return response?.Status ?? false;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SendErrorReport error: " + ex.Message);
                return false;
            }
        }
    }
}
