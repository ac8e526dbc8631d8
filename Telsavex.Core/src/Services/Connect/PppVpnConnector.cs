/*
 * Sets up and tears down a PPP-type VPN through a native RasApi.dll Connect and Disconnect pair.
 * The entry name, session protocol, credentials and domain come from a parent VpnConnection, and
 * the outcome is written back to its state. A connect runs on a pool thread: it hangs up a
 * matching RAS connection, deletes old routes, resets adapters with netsh and writes a temporary
 * phonebook file. For IKEv2 it also writes a certificate file and installs it in the LocalMachine
 * Root store, then dials and deletes the temporary files in every case. Failures are reported
 * through ConnectClient, logged with a code-specific message and rethrown, and a static flag
 * registers a single process-exit handler that calls the native Disconnect.
 */
using DotRas;

using Telsavex.Core.API;
using Telsavex.Core.Constants;
using Telsavex.Core.Utils;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Telsavex.Core.Services.Connect
{
    public class PppVpnConnector
    {
        /// <summary>
        /// Supplies EntryName, Session.Protocol and the GetAccessInfo values, and receives the
        /// resulting state. Apart from the two temporary file paths, this class keeps no connection
        /// state of its own.
        /// </summary>
        private readonly VpnConnection _parent;
        private readonly ConnectClient _connectClient;

        /// <summary>
        /// This flag is process-wide, so only the first instance subscribes to ProcessExit. The
        /// handler only calls the static native Disconnect, so which instance subscribed makes no
        /// difference.
        /// </summary>
        private static bool exitHandlerRegistered = false;

        /// <summary>
        /// Both native entry points use cdecl. Strings are marshalled as ANSI (LPStr), so
        /// characters outside the system code page are not passed through unchanged.
        /// </summary>
        [DllImport("Libs\\RasApi.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Disconnect();
        /// <summary>
        /// ConnectVpnAsync treats a return of 0 as success and hands any other value to
        /// HandleRasError as an error code.
        /// </summary>
        [DllImport("Libs\\RasApi.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Connect([MarshalAs(UnmanagedType.LPStr)] string id,
                                  [MarshalAs(UnmanagedType.LPStr)] string password,
                                  [MarshalAs(UnmanagedType.LPStr)] string gateway,
                                  [MarshalAs(UnmanagedType.LPStr)] string site,
                                  [MarshalAs(UnmanagedType.LPStr)] string path);

        /// <summary>
        /// Set during a connect and read by DeletePbkFile. certPath stays empty unless an IKEv2
        /// certificate was written, and neither path is reset after the files are deleted.
        /// </summary>
        private string pbkPath = string.Empty;
        private string certPath = string.Empty;

        public PppVpnConnector(VpnConnection parent)
        {
            _parent = parent;
            _connectClient = new ConnectClient();

            // 프로그램 시작 시 한 번만 실행
            if (!exitHandlerRegistered)
            {
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                exitHandlerRegistered = true;
            }
        }
        /// <summary>
        /// A missing native library at exit is ignored silently, and other failures are only
        /// logged, so shutdown goes on.
        /// </summary>
        private void OnProcessExit(object sender, EventArgs e)
        {
            try
            {
                Disconnect();
            }
            catch (DllNotFoundException)
            {
            }
            catch (Exception ex)
            {
                // 종료 시점 예외처리 (로그만 남기고 넘어감)
                LogManager.Instance.Log("앱 종료 시 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Hangs up only the first active connection whose entry name contains the parent's entry
        /// name or the Tap-Windows text, so an entry X also matches XBackup and any further matches
        /// stay up. Failures, including from HangUp, are logged and not thrown, so ConnectVpnAsync
        /// carries on either way.
        /// </summary>
        public void DisconnectVpnRas()
        {
            try
            {
                foreach (RasConnection connection in RasConnection.GetActiveConnections())
                {
                    if (connection.EntryName.Contains(_parent.EntryName) ||
                         connection.EntryName.Contains("Tap-Windows Adapter"))
                    {
                                LogManager.Instance.Log("Trying to disconnect VPN: " + connection.EntryName);
                        connection.HangUp();
                                LogManager.Instance.Log("VPN disconnection successful: " + connection.EntryName);
                        break;
                    }

                }
            }
            catch (Exception ex)
            {
                        LogManager.Instance.Log("Error disconnecting VPN : " + ex.Message);
            }
        }

        /// <summary>
        /// The phonebook is built from _parent.Session.Protocol, not from the protocol argument.
        /// That argument, like subid, only feeds the error report and the failure log. The steps
        /// run in a fixed order on a pool thread: hang up, clear routes and adapters, write the
        /// phonebook, dial.
        /// </summary>
        public async Task ConnectVpnAsync(string subid, VPNProtocol protocol)
        {
            try
            {
                await Task.Run(() =>
                {
                    DisconnectVpnRas();
                    

                    ClearPreviousVpnData();

                    // The phonebook path is the Key folder under the app base directory, with the
                    // entry name as the file name and no extension. For example, entry Office
                    // gives <base>\Key\Office.
                    pbkPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Key", _parent.EntryName);
                    // CreatePbkFile rethrows on failure, so a failure here skips Connect, while
                    // the finally block below still removes whatever was written.
                    CreatePbkFile(protocol: _parent.Session.Protocol, _parent.GetAccessInfo("VpnPrivateKey"));

                    // The credentials and gateway come from the parent's VPNID, VPNPass and
                    // VPNDomain access values, and the entry name is passed as the site.
                    uint result = Connect(id: _parent.GetAccessInfo("VPNID"), password: _parent.GetAccessInfo("VPNPass"), gateway: _parent.GetAccessInfo("VPNDomain"),
                        _parent.EntryName, path: pbkPath);

                    if (result == 0)
                    {
                        _parent.state = RasConnectionState.Connected;
                    }
                    else
                    {
                        // Wait blocks the pool thread until the report finishes. If the report
                        // throws, its exception replaces the VPN failure and the logging and state
                        // change below do not run.
                        _connectClient.SendErrorReport("PPP Connect Fail", protocol.ToString(), "Core Connect Fail").Wait();

                        HandleRasError(result);
                        _parent.state = RasConnectionState.Disconnected;
                        LogManager.Instance.Log($"[실패] {subid}, {protocol}");
                        // The message carries the raw code. The catch below logs it and rethrows
                        // it to the caller.
                        throw new Exception(message: $"VPN Connecting Fail: {result}");
                    }
                });

            }
            catch (Exception e)
            {
                        LogManager.Instance.Log("ConnectVpnAsync Error: " + e.Message);
                throw;

            }
            finally
            {
                // Also runs on success, so the phonebook and certificate files only exist while
                // the dial is under way. A certificate already installed in the store stays there.
                DeletePbkFile();
            }
        }
        /// <summary>
        /// Uses the native Disconnect rather than a RAS hang-up. It returns false and leaves the
        /// state unchanged if the call throws, for example when the library is missing.
        /// </summary>
        public async Task<bool> DisconnectVpn()
        {
            try
            {
                await Task.Run(() =>
                {
                    Disconnect();
                    _parent.state = RasConnectionState.Disconnected;
                });
            }
            catch (Exception ex)
            {
                        LogManager.Instance.Log("오류 발생: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only writes one log line per code and never changes control flow, because the caller
        /// sets the state and throws whatever the code is. Any code not listed, say 5, goes to the
        /// default branch with the number in the text.
        /// </summary>
        private void HandleRasError(uint result)
        {
            try
            {
                switch (result)
                {
                    case 632:
                                LogManager.Instance.Log("Invalid phone number.");
                        break;
                    case 691:
                                LogManager.Instance.Log("Authentication failed: Incorrect ID or password.");
                        break;
                    case 629:
                                LogManager.Instance.Log("The connection was terminated by the remote computer.");
                        break;
                    case 633:
                                LogManager.Instance.Log("The port is in use by another application, or the device is not functioning properly.");
                        break;
                    case 668:
                                LogManager.Instance.Log("Check the network connection, verify server status, reset the client, or update firmware.");
                        break;
                    case 676:
                                LogManager.Instance.Log("The phone line is busy.");
                        break;
                    case 718:
                                LogManager.Instance.Log("Connection timed out.");
                        break;
                    case 789:
                                LogManager.Instance.Log("IPsec service disabled, incorrect certificate configuration, or firewall issues.");
                        break;
                    case 800:
                                LogManager.Instance.Log("VPN connection failed: Unable to reach the server or tunnel protocol mismatch.");
                        break;
                    case 806:
                                LogManager.Instance.Log("VPN tunnel connection failed: Check firewall or router settings.");
                        break;
                    case 807:
                                LogManager.Instance.Log("The network connection was interrupted.");
                        break;
                    case 809:
                                LogManager.Instance.Log("Cannot start the VPN service: Check network policy or firewall settings.");
                        break;
                    case 868:
                                LogManager.Instance.Log("VPN server not found. Verify the server address.");
                        break;
                    case 13801:
                                LogManager.Instance.Log("IPsec authentication failed: Certificate or pre-shared key issue.");
                        break;
                    case 13806:
                                LogManager.Instance.Log("IKE authentication failed: Check certificate or network configuration.");
                        break;
                    case 13879:
                                LogManager.Instance.Log("IKE protocol failed: Verify network configuration.");
                        break;
                    case 87:
                                LogManager.Instance.Log("Invalid parameter: Verify the configuration.");
                        break;
                    default:
                                LogManager.Instance.Log($"Unknown error occurred. Code: {result}");
                        break;
                }
            }
            catch (Exception ex)
            {
                        LogManager.Instance.Log(ex.Message);
            }

        }
        /// <summary>
        /// Writes the certificate text to Key\cert.crt and removes whatever certificate the lookup
        /// returns for the VPN domain from the LocalMachine Root store. It then installs the
        /// written file there. Any error is logged and swallowed, so CreatePbkFile goes on and the
        /// dial is still attempted.
        /// </summary>
        private void SaveCertificateToFile(string certContent)
        {
            try
            {
                // 인증서 저장할 파일 경로
                certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Key", "cert.crt");
                File.WriteAllText(certPath,certContent);


                // 기존 인증서 삭제 (같은 Subject 찾아서)
                var existingCert = Certification.GetCertificate(_parent.GetAccessInfo("VPNDomain")
                    , StoreLocation.LocalMachine, StoreName.Root);

                if (existingCert != null)
                {
                    Certification.RemoveCertificate(StoreLocation.LocalMachine, StoreName.Root, existingCert);
                }
                Certification.InstallCertificate(StoreLocation.LocalMachine, StoreName.Root, certPath, _parent.GetAccessInfo("VPNDomain"), true);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(ex.Message);
            }
        }
        /// <summary>
        /// For IKEv2, pskOrCert is a certificate body, which is installed and then blanked so that
        /// PreSharedKey stays empty; for the other protocols it is the pre-shared key. pbkPath must
        /// be set before this is called. An unsupported protocol makes GetPbkContent return null,
        /// which becomes the InvalidOperationException here, and every failure is logged and
        /// rethrown.
        /// </summary>
        public void CreatePbkFile(VPNProtocol protocol, string pskOrCert = "")
        {
            try
            {
                if (VPNProtocol.IKEV2 == protocol)
                {
                    SaveCertificateToFile(pskOrCert);
                    pskOrCert = "";
                }
                var pbkContent = GetPbkContent(protocol, pskOrCert);

                if (string.IsNullOrWhiteSpace(pbkContent))
                {
                    throw new InvalidOperationException($"PBK content is empty");
                }

                // The folder is created only when the path has one and it does not exist yet. An
                // existing file at pbkPath is overwritten.
                string directory = Path.GetDirectoryName(pbkPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }


                File.WriteAllText(pbkPath, pbkContent);
            }
            catch (Exception e)
            {
                LogManager.Instance.Log($"CreatePbkFile failed: {e}");
                throw;
            }
        }
        /// <summary>
        /// Fills a phonebook template with string.Format. {0} is VpnStrategy, {1} DataEncryption,
        /// {2} both the preferred and the actual device, {3} PreSharedKey, {4} EapTlsDevice
        /// (certPath for IKEv2 only), and {5} the section name, which is the entry name. On any
        /// failure it returns null instead of throwing.
        /// </summary>
        private string GetPbkContent(VPNProtocol protocol, string pskOrCert)
        {

            try
            {
                // The template text is fixed and only the six placeholders vary. Any brace added
                // to it must be doubled; otherwise string.Format throws a FormatException and the
                // method returns null.
                var pbkBoilerPlate = @"[{5}]
Encoding=1
PBVersion=1
Type=2
AutoLogon=0
UseRasCredentials=1
LowDateTime=983702896
HighDateTime=30384524
DialParamsUID=2460790
Guid=88428C5C701C59439E83F0A9A0DB05CA
VpnStrategy={0}
ExcludedProtocols=8
LcpExtensions=1
DataEncryption={1}
SwCompression=0
NegotiateMultilinkAlways=0
SkipDoubleDialDialog=0
DialMode=0
OverridePref=15
RedialAttempts=0
RedialSeconds=0
IdleDisconnectSeconds=0
RedialOnLinkFailure=0
CallbackMode=0
CustomDialDll=
CustomDialFunc=
CustomRasDialDll=
ForceSecureCompartment=0
DisableIKENameEkuCheck=0
AuthenticateServer=0
ShareMsFilePrint=0
BindMsNetClient=0
SharedPhoneNumbers=0
GlobalDeviceSettings=0
PrerequisiteEntry=
PrerequisitePbk=
PreferredPort=VPN3-0
PreferredDevice={2}
PreferredBps=0
PreferredHwFlow=1
PreferredProtocol=1
PreferredCompression=1
PreferredSpeaker=1
PreferredMdmProtocol=0
PreviewUserPw=1
PreviewDomain=1
PreviewPhoneNumber=0
ShowDialingProgress=0
ShowMonitorIconInTaskBar=1
CustomAuthKey=0
AuthRestrictions=544
IpPrioritizeRemote=1
IpInterfaceMetric=0
IpHeaderCompression=0
IpAddress=0.0.0.0
IpDnsAddress=8.8.8.8
IpDns2Address=8.8.8.8
IpWinsAddress=0.0.0.0
IpWins2Address=0.0.0.0
IpAssign=1
IpNameAssign=1
IpDnsFlags=0
IpNBTFlags=1
TcpWindowSize=0
UseFlags=2
IpSecFlags=0
IpSecProposal=ESP:AES128-SHA1
DhGroup=14
IpDnsSuffix=
Ipv6Assign=1
Ipv6Address=::
Ipv6PrefixLength=0
Ipv6PrioritizeRemote=0
Ipv6InterfaceMetric=0
Ipv6NameAssign=1
Ipv6DnsAddress=::
Ipv6Dns2Address=::
Ipv6Prefix=0000000000000000
Ipv6InterfaceId=0000000000000000
DisableClassBasedDefaultRoute=0
DisableMobility=0
NetworkOutageTime=0
ProvisionType=0
PreSharedKey={3}
EapType=25
EapTlsDevice={4}
NETCOMPONENTS=
ms_msclient=0
ms_server=0
MEDIA=rastapi
Port=VPN3-0
Device={2}
DEVICE=vpn
PhoneNumber=
AreaCode=
CountryCode=0
CountryID=0
UseDialingRules=0
Comment=
FriendlyName=
LastSelectedPhone=0
PromoteAlternates=0
TryNextAlternateOnFail=1
";

                // Each supported protocol picks its own strategy value and WAN Miniport device
                // name, and all three use the same encryption value. Any other protocol throws,
                // and the catch below turns that into null.
                string vpnStrategy, dataEncryption, devicePrefix;
                if (VPNProtocol.PPTP.Equals(protocol))
                {
                    vpnStrategy = "1";
                    dataEncryption = "256";
                    devicePrefix = "WAN Miniport (PPTP)";
                }
                else if (VPNProtocol.L2TP.Equals(protocol))
                {
                    vpnStrategy = "3";
                    dataEncryption = "256";
                    devicePrefix = "WAN Miniport (L2TP)";
                }
                else if (VPNProtocol.IKEV2.Equals(protocol))
                {
                    vpnStrategy = "14";
                    dataEncryption = "256";
                    devicePrefix = "WAN Miniport (IKEv2)";
                }
                else
                {
                    throw new Exception("Unsupported protocol.");
                }
                // The argument order here must match the placeholder numbers in the template.
                return string.Format(pbkBoilerPlate, vpnStrategy, dataEncryption, devicePrefix, pskOrCert, VPNProtocol.IKEV2.Equals(protocol) ? certPath : "", _parent.EntryName);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each file is deleted only if it exists, so calling this twice, or before any connect,
        /// does nothing. An error on the first file skips the second and is only logged.
        /// </summary>
        public void DeletePbkFile()
        {
            try
            {
                if (File.Exists(pbkPath))
                {
                    File.Delete(pbkPath);
                }
                if (File.Exists(certPath))
                {
                    File.Delete(certPath);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Log(e.Message);
            }
        }

        /// <summary>
        /// Acts only when a route to strDomain exists. The route is picked by comparing the text of
        /// its destination with strDomain exactly, and it is deleted. The interface with exactly
        /// the given adapter name is then reset with netsh commands fed to a hidden cmd.exe, and
        /// errors are logged and rethrown.
        /// </summary>
        public void NetworkAdapterClear(string strDomain, string strNetworkAdapterName)
        {
            try
            {
                if (Ip4RouteTable.RouteExists(strDomain))
                {
                    LogManager.Instance.Log($"도메인 {strDomain}에 대한 라우트 항목이 발견됨. 정리 시작.");

                    var existingRoute = Ip4RouteTable.GetRouteTable().Find(x => x.DestinationIP.ToString().Equals(strDomain));

                    if (existingRoute != null)
                    {
                        Ip4RouteTable.DeleteRoute(existingRoute);
                        LogManager.Instance.Log($"라우트 항목 삭제 완료: {existingRoute.DestinationIP}");

                        // 네트워크 인터페이스 리스트에서 어댑터 이름과 매칭되는 index 찾기
                        var networkAdapter = Ip4RouteTable.GetNetworkInterfaces().Where(x => x.Value.Name.Equals(strNetworkAdapterName)).FirstOrDefault();

                        if (networkAdapter.Value != null)
                        {
                            int ifindex = networkAdapter.Key;
                            LogManager.Instance.Log($"PPP 네트워크 어댑터 발견: {strNetworkAdapterName}, Index: {ifindex}");

                            // 명령 프로세스 실행 (cmd.exe)
                            var process = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = "cmd.exe",
                                    RedirectStandardInput = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                    CreateNoWindow = true,
                                    UseShellExecute = false,
                                    Verb = "runas"
                                }
                            };

                            // The commands go in through redirected standard input, so cmd runs
                            // them in the order it reads them.
                            process.Start();
                            LogManager.Instance.Log($"PPP CMD 프로세스 시작. PID = {process.Id}");
                            try
                            {
                                // 1. Destination Cache 초기화
                                process.StandardInput.WriteLine("C:\\Windows\\system32\\netsh interface ip delete destinationcache");
                                process.StandardInput.Flush();
                                LogManager.Instance.Log($"PPP Destination cache 삭제 명령 실행");

                                // 2. WINS 설정 초기화
                                process.StandardInput.WriteLine($"C:\\Windows\\system32\\netsh.exe interface ip delete wins {ifindex} all");
                                process.StandardInput.Flush();
                                LogManager.Instance.Log($"PPP WINS 설정 삭제 명령 실행: Interface {ifindex}");

                                // 3. IP 주소 DHCP로 설정
                                if (strNetworkAdapterName.IndexOfAny(new[] { '"', '%', '\r', '\n' }) < 0)
                                {
                                    // This step is skipped when the name contains a double quote,
                                    // percent sign, CR or LF. The name sits inside a quoted cmd
                                    // argument, where these characters would end the quotes,
                                    // expand as variables or start a new command.
                                    process.StandardInput.WriteLine($"netsh interface ipv4 set address name=\"{strNetworkAdapterName}\" source=dhcp");
                                    process.StandardInput.Flush();
                                    LogManager.Instance.Log($"PPP IP 주소 DHCP 설정 명령 실행: {strNetworkAdapterName}");
                                }

                                // Closing the input gives cmd the end of its input, which lets it
                                // exit after the commands. Without this the wait below would run
                                // to its timeout.
                                process.StandardInput.Close();

                                // 명령 실행 완료 대기
                                if (process.WaitForExit(30000)) // 30초 타임아웃
                                {
                                    // Output is read only after cmd exits, so each stream is
                                    // logged in one piece. On a timeout the process is killed and
                                    // nothing is read.
                                    string output = process.StandardOutput.ReadToEnd();
                                    string error = process.StandardError.ReadToEnd();

                                    if (!string.IsNullOrEmpty(output))
                                        LogManager.Instance.Log($"PPP CMD 출력: {output}");

                                    if (!string.IsNullOrEmpty(error))
                                        LogManager.Instance.Log($"PPP CMD 오류: {error}");

                                    LogManager.Instance.Log($"PPP 네트워크 어댑터 정리 완료");
                                }
                                else
                                {
                                    process.Kill();
                                    LogManager.Instance.Log($"PPP CMD 프로세스 타임아웃으로 강제 종료");
                                }
                            }
                            catch (Exception cmdEx)
                            {
                                LogManager.Instance.Log($"PPP CMD 실행 중 오류: {cmdEx.Message}");
                            }
                            finally
                            {
                                // Kills the process if it is still running after an error in the
                                // block above, then releases it in every case.
                                if (!process.HasExited)
                                {
                                    process.Kill();
                                }
                                process.Dispose();
                            }
                        }
                        else
                        {
                            LogManager.Instance.Log($"PPP 네트워크 어댑터를 찾을 수 없음: {strNetworkAdapterName}");
                        }
                    }
                    else
                    {
                        LogManager.Instance.Log($"도메인 {strDomain}에 대한 라우트 항목을 찾을 수 없음");
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"PPP NetworkAdapterClear 오류: {ex.Message}");
                // Rethrows after logging. ClearPreviousVpnData catches the exception, so a failure
                // for one adapter skips the adapters after it.
                throw;
            }
        }

        /// <summary>
        /// Runs the cleanup for the PPTP, L2TP and IKEv2 miniports, in that order, against the same
        /// VPN domain. Any exception stops the sequence and is logged, never passed on to
        /// ConnectVpnAsync.
        /// </summary>
        public void ClearPreviousVpnData()
        {
            try
            {
                // PPTP 어댑터 정리
                NetworkAdapterClear(_parent.GetAccessInfo("VPNDomain"),"WAN Miniport (PPTP)");

                // L2TP 어댑터 정리
                NetworkAdapterClear(_parent.GetAccessInfo("VPNDomain"), "WAN Miniport (L2TP)");
                NetworkAdapterClear(_parent.GetAccessInfo("VPNDomain"), "WAN Miniport (IKEv2)");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"PPP 이전 VPN 데이터 정리 중 오류: {ex.Message}");
            }
        }
    }
}
