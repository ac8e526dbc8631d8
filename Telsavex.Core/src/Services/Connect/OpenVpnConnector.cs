#region

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Telsavex.Core.API;
using Telsavex.Core.Utils;

#endregion

namespace Telsavex.Core.Services.Connect;

/// <summary>
///     OpenVPN
///     생성 및 접속 종료 클래스
/// </summary>
public class OpenVpnConnector
{
    /// <summary>
    /// Supplies the server address, credentials and config path, and receives the Connected state
    /// once the connection succeeds.
    /// </summary>
    private readonly VpnConnection _parent;
    private OpenVpnManagement openVpnManagement;
    internal const int CTRL_C_EVENT = 0;
    private readonly ConnectClient _connectClient;

    /// <summary>
    ///     ovpn 실행 부모 세션 저장을 위해 생성자에서 부모 클래스 주입
    /// </summary>
    /// <param name="parent"></param>
    public OpenVpnConnector(VpnConnection parent)
    {
        _parent = parent;
        _connectClient = new();
        // The adapter check runs in the constructor. CreateNewAdapter rethrows its errors, so
        // construction fails if the installer cannot be started.
        CreateNewAdapter();
    }

    /// <summary>
    ///     Management 구간 점근 프로퍼티
    /// </summary>
    public OpenVpnManagement Management => openVpnManagement;

    #region Process Ctrl 프로세스 Ctrl+C 처리
    //프로세스 기본핸들러 제어용
    // 콘솔 콘트롤 핸들러 구조체 설정
    [DllImport("kernel32.dll", EntryPoint = "GenerateConsoleCtrlEvent")]
    static internal extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

    /// <summary>
    /// A process can attach to only one console at a time. This pair lets the disconnect path join
    /// the ovpn.exe console so that it can send Ctrl+C there.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
    internal static extern bool AttachConsole(uint dwProcessId);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool FreeConsole();

    /// <summary>
    /// Passing a null handler with Add=true makes this process ignore Ctrl+C. Passing Add=false
    /// restores normal handling.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);
    private delegate bool ConsoleCtrlDelegate(uint CtrlType);
    #endregion


    #region Ovpn Start





    /// <summary>
    /// OpenVpnStart
    /// </summary>
    /// <param name="subid"></param>
    /// <param name="authPath"></param>
    /// <param name="passPath"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    public async Task<bool> OpenVpnStart(string subid,string authPath, string passPath, CancellationToken cancelToken)
    {
        // 10000 ms of waiting at the 200 ms check interval gives at most 50 polls of GetState.
        var maxWaitTime = 10000;
        var result = false;

        // Every failure, including the timeout, kills ovpn, sends an error report and rethrows.
        // False is returned only when the caller cancels.
        try
        {
            //현재 OpenVPN에서는 authType 을 지원하지 않으므로 전달 x

            openVpnManagement = new(_parent.GetAccessInfo("VPNDomain"), 1194,
                _parent.GetOvpnPath(), _parent.GetAccessInfo("VPNID"),
                _parent.GetAccessInfo("VPNPass"), authPath, passPath,
                @"Libs\OpenVpn\ovpn.exe");


            #region 연결 체크
            while (true)
            {
                if (openVpnManagement != null)
                {
                    break;
                }

                await Task.Delay(500);
            }

            // An empty PID means the process did not come up. The throw goes through the catch
            // below, so leftovers are killed and the error is reported.
            if (string.IsNullOrEmpty(openVpnManagement.GetPid()))
            {
                throw new("Failed to get OpenVPN PID.");
            }

            var elapsedTime = 0;
            var checkInterval = 200; // 0.2초마다 체크

            do
            {
                // Cancellation is checked before each poll. It ends with a kill and a false return
                // instead of an exception.
                if (cancelToken.IsCancellationRequested)
                {
                    //연결 취소 ovpn.exe 감지시 강제종료
                    ForceKillovpn();
                    return result;
                }

                var checkState = openVpnManagement.GetState();
                // This is a substring match, so any state text that contains SUCCESS counts as
                // connected.
                if (checkState.Contains("SUCCESS"))
                {
                    //연결 완료

                    _parent.state = DotRas.RasConnectionState.Connected;
                    result = true;
                    return result;
                }

                await Task.Delay(checkInterval); // 비동기 대기
                // Only the delays are counted, so the real wait is 10 s plus the time spent inside
                // the GetState calls.
                elapsedTime += checkInterval;
            } while (elapsedTime < maxWaitTime);

            //연결 완료 루프보다 먼저 종료 시 Exception 호출
            throw new("OpenVPN Connect Check Timeout.");



            #endregion
        }
        catch (Exception e)
        {
            try
            {
                // A kill failure is logged only, so the report and the rethrow still happen.
                ForceKillovpn();//예외 상황에서도 프로세스 종료
            }
            catch (Exception x)
            {
                LogManager.Instance.Log("ForceKillovpn Exception : " + x.Message);
            }
            await _connectClient.SendErrorReport("OpenVpn Connect Error", "", e.Message);
            LogManager.Instance.Log("OpenVpnStart() Error : " + e.Message);
            // Callers receive a plain Exception whose message carries the original message.
            throw new("OpenVpnStart() Error : " + e.Message);
        }
    }
    #endregion

    #region Ovpn End

    /// <summary>
    /// OpenVpnDisconnect
    /// </summary>
    /// <returns></returns>
    public async Task<bool> OpenVpnDisconnect()
    {

        // If OpenVpnStart never ran, there is no management object, and nothing is stopped.
        if (openVpnManagement == null)
        {
            LogManager.Instance.Log("[실패] openVpnManagement 객체가 null입니다.");
            return false;
        }

        try
        {
            LogManager.Instance.Log("OpenVPN Disconnect 시작");

            // GetPid runs on the thread pool so that an unresponsive management interface costs at
            // most 2 s here.
            Task<string> pidTask = Task.Run(() =>
            {
                return openVpnManagement.GetPid();
            });

            // On timeout ovpn.exe is killed, then the TAP adapter is disabled, removed and
            // reinstalled, and false is returned.
            if (await Task.WhenAny(pidTask, Task.Delay(2000)) != pidTask)
            {
                LogManager.Instance.Log("[실패] PID response timeout. ovpn.exe 강제 종료 시도.");
                //연결 실패시 강제종료 이후 TapAdapter 재 설치
                ForceKillovpn();
                ReinstallTapWindows();
                return false;
            }

            // Only the text before the first comma is parsed. For example, "pid=4321, x" gives
            // "4321" and then 4321.
            var raw = pidTask.Result.Replace("pid=", "").Trim();
            var firstPart = raw.Split(',')[0];

            if (!int.TryParse(firstPart, out var pid))
            {
                LogManager.Instance.Log($"[실패] PID 형식 오류: '{firstPart}'");
                return false;
            }

            Process process = null;
            try
            {
                // GetProcessById throws when no process has this id, which is treated as already
                // exited.
                process = Process.GetProcessById(pid);
            }
            catch
            {
                LogManager.Instance.Log($"[실패] 프로세스가 이미 종료됨 (PID={pid})");
                return false;
            }

            // This process must leave its own console before it can attach to the one that
            // ovpn.exe uses.
            FreeConsole();

            if (!AttachConsole((uint)process.Id))
            {
                LogManager.Instance.Log(
                    $"[실패] AttachConsole 실패 (PID={pid}) / 코드={System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
                return false;
            }

            // Ctrl+C reaches every process on the attached console, including this one. The null
            // handler keeps this process alive.
            SetConsoleCtrlHandler(null, true); // 자기자신이 Ctrl+C 받지 않게 보호

            bool success = false;
            try
            {
                if (!GenerateConsoleCtrlEvent(CTRL_C_EVENT, (uint)process.Id))
                {
                    LogManager.Instance.Log("[실패] GenerateConsoleCtrlEvent 실패");
                    return false;
                }

                // The WaitForExit result is ignored. Success means the event was sent, whether or
                // not ovpn exited within 5 s.
                process.WaitForExit(5000);//프로세스 완료 확인
                success = true;
            }
            finally
            {
                // This runs on every path after the attach, including the failed send, so this
                // process does not stay attached to the ovpn console or deaf to Ctrl+C.
                SetConsoleCtrlHandler(null, false); // 복원
                FreeConsole();
            }

            return success;
        }
        catch (Exception ex)
        {
            LogManager.Instance.Log("[예외 발생] " + ex.Message);
            return false;
        }
    }
    #endregion

    #region Private

    /// <summary>
    /// TAP-Windows 재설치
    /// </summary>
    private void ReinstallTapWindows()
    {
        try
        {
            // The installer and the driver INF are expected under Libs\OpenVpn in the application
            // base directory.
            var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Libs\OpenVpn");
            var tapinstallPath = Path.Combine(baseDir, "tapinstall.exe");
            var oemVistaPath = Path.Combine(baseDir, "OemVista.inf");
            // The same hardware id, tap0901, is used for the disable, remove and install steps.
            var hardwareId = "tap0901";

            if (File.Exists(tapinstallPath) && File.Exists(oemVistaPath))
            {
                try
                {
                    #region Uninstall OldVersion TapWindows
                    // The steps run in the order disable, remove, install. Exit codes and output
                    // are not examined, so each step runs whatever the previous one did.
                    ProcessStartInfo processStartInfo = new()
                    {
                        FileName = tapinstallPath,
                        Verb = "runas",
                        Arguments = "disable " + hardwareId,
                        RedirectStandardOutput = true,//표준 출력 스트림을 실행하는 프로그램 대신 읽을 수 있습니다.
                        RedirectStandardError = true, //표준 오류 스트림을 실행하는 프로그램 대신 읽을 수 있습니다.
                        UseShellExecute = false, //운영 체제 셸을 사용하여 프로세스를 시작할 수 있으므로 UseShellExecute 는 동사 속성을 설정하는 데 필요한 false로 설정해야 합니다. 자세한 내용은 ProcessStartInfo.Verb Property를 참조하세요.
                        CreateNoWindow = true//프로세스를 시작할 때 시스템의 프로세스가 새 창이 표시하지 않도록 하려면 이 속성을 true로 설정합니다. true가 설정 되면 프로세스의 StandardOutput 및 StandardError의 값은 ProcessStartInfo 개체에 리디렉션을 설정 되지 않은 경우 기본값으로 설정 됩니다.
                    };

                    using var runProc = new Process
                    {
                        StartInfo = processStartInfo
                    };

                    runProc.Start();
                    runProc.WaitForExit();//프로세스가 완료 될 때까지 대기
                    var result = runProc.StandardOutput.ReadToEnd();//임시 저장Buffer 사용
                    var error = runProc.StandardError.ReadToEnd();//에러 정보 Buffer 사용
                    #endregion
                    #region Remove OldVersion TapWindows
                    ProcessStartInfo startInfo = new()
                    {
                        FileName = tapinstallPath,
                        Verb = "runas",
                        Arguments = "remove " + hardwareId,
                        RedirectStandardOutput = true,//표준 출력 스트림을 실행하는 프로그램 대신 읽을 수 있습니다.
                        RedirectStandardError = true, //표준 오류 스트림을 실행하는 프로그램 대신 읽을 수 있습니다.
                        UseShellExecute = false, //운영 체제 셸을 사용하여 프로세스를 시작할 수 있으므로 UseShellExecute 는 동사 속성을 설정하는 데 필요한 false로 설정해야 합니다. 자세한 내용은 ProcessStartInfo.Verb Property를 참조하세요.
                        CreateNoWindow = true//프로세스를 시작할 때 시스템의 프로세스가 새 창이 표시하지 않도록 하려면 이 속성을 true로 설정합니다. true가 설정 되면 프로세스의 StandardOutput 및 StandardError의 값은 ProcessStartInfo 개체에 리디렉션을 설정 되지 않은 경우 기본값으로 설정 됩니다.
                    };

                    using var proc = new Process
                    {
                        StartInfo = startInfo
                    };

                    proc.Start();
                    proc.WaitForExit();//프로세스가 완료 될 때까지 대기

                    result = proc.StandardOutput.ReadToEnd();//임시 저장Buffer 사용
                    error = proc.StandardError.ReadToEnd();//에러 정보 Buffer 사용
                    #endregion

                    #region 파일 다시 읽기
                    // The files are checked again before the install because the remove step ran
                    // in between.
                    if (!File.Exists(tapinstallPath))
                    {
                        LogManager.Instance.Log("CreateNewAdapter: " + tapinstallPath + " not found.");
                        return;
                    }

                    if (!File.Exists(oemVistaPath))
                    {
                        LogManager.Instance.Log("CreateNewAdapter: " + oemVistaPath + " not found.");
                        return;
                    }
                    #endregion

                    // The INF path is quoted because the base directory may contain spaces.
                    var arguments = "install \"" + oemVistaPath + "\" " + hardwareId;
                    ProcessStartInfo psi = new()
                    {
                        FileName = tapinstallPath,
                        Verb = "runas",
                        Arguments = arguments,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    //Activates the resource associated with this component instance.
                    using (Process process = new() { StartInfo = psi })//using 블록: 리소스를 사용하는 범위를 지정하며, 블록을 벗어나면 프로세스 리소스가 해제됨.
                    {
                        process.Start();//프로그램 실행
                        var output = process.StandardOutput.ReadToEnd();//임시 저장Buffer 사용
                        var installError = process.StandardError.ReadToEnd();//에러 정보 Buffer 사용
                        process.WaitForExit();//프로세스가 완료될 때 까지 대기
                    }


                }
                catch (Exception ex)
                {
                    // Failures are only logged. This method never throws to its caller.
                    LogManager.Instance.Log("ReinstallTapWindows : " + ex.Message);
                }

            }
            else
            {
                LogManager.Instance.Log("ReinstallTapWindows: tapinstall.exe 또는 OemVista.inf 파일을 찾을 수 없습니다.");
            }
        }
        catch (Exception e)
        {
            LogManager.Instance.Log("ReinstallTapWindows : " + e.Message);
        }
    }


    /// <summary>
    /// OpenVpn 강제 종료
    /// </summary>
    private void ForceKillovpn()
    {
        try
        {
            //관련 프로세스 강제 종료
            var processNames = new[] { "ovpn.exe", "ovpn", "OpenVPN Daemon", "OpenVpn Daemon.exe" };

            // ToList takes a snapshot before any process is killed.
            foreach (var process in processNames.SelectMany(name => Process.GetProcessesByName(name)).ToList())
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                    Task.Delay(1000);

                }
                catch (Exception e)
                {
                    // A failed kill is logged and the loop goes on with the rest of the list.
                    LogManager.Instance.Log($"ForceKillovpn Error ({process.Id}): " + e.Message);
                }
            }


        }
        catch (Exception ex)
        {
            // This method never throws to its caller.
            LogManager.Instance.Log("ForceKillovpn Error: " + ex.Message);
        }
    }



    /// <summary>
    /// OpenVPN 이 실행되기 이전 기존 TAP 어댑터가 있는지 확인 후 실행
    /// </summary>
    private void CreateNewAdapter()
    {

        try
        {
            // The install runs only when no adapter name contains this text. The check itself also
            // tries to enable a disabled adapter.
            if (!IsNetworkAdapterExists("TAP-Windows Adapter V9"))
            {
                var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Libs\OpenVpn");

                //tapinstall.exe 실행 경로
                var tapinstallPath = Path.Combine(baseDir, "tapinstall.exe");
                //OemVista,inf
                var oemVistaPath = Path.Combine(baseDir, "OemVista.inf");

                // If a file is missing, the method logs and returns without throwing, so the
                // constructor still completes.
                if (!File.Exists(tapinstallPath) || !File.Exists(oemVistaPath))
                {
                    LogManager.Instance.Log("파일 없음");
                    return;
                }

                var arguments = "install \"" + oemVistaPath + "\" tap0901";

                ProcessStartInfo psi = new()
                {
                    FileName = tapinstallPath,
                    Verb = "runas",
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = new() { StartInfo = psi })
                {
                    process.Start();
                    var output = process.StandardOutput.ReadToEnd();
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
            }
        }
        catch (Exception e)
        {
            LogManager.Instance.Log("CreateNewAdapter Error " + e.Message);
            // The error is rethrown to the constructor.
            throw e;
        }
    }

    private bool IsNetworkAdapterExists(string adapterName)
    {
        try
        {
            // 특정 네트워크 어댑터를 WMI 쿼리로 검색
            var escapedName = adapterName.Replace("\\", "\\\\").Replace("'", "\\'");
            var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapter WHERE Name LIKE '%{escapedName}%'");

            // 검색 결과 확인
            foreach (ManagementObject adapter in searcher.Get())
            {
                // The first adapter whose name contains the text decides the result.
                if (adapter["Name"].ToString().Contains(adapterName))
                {
                    // A null NetEnabled maps to -1, which is treated as present and left
                    // unchanged.
                    int netEnable = adapter["NetEnabled"] != null ? Convert.ToInt32(adapter["NetEnabled"]) : -1;


                    if (netEnable == 0)
                    {
                        // 어댑터가 비활성화된 경우, 활성화 시도
                        try
                        {
                            adapter.InvokeMethod("Enable", null); // `Enable` 메서드 호출
                        }
                        catch (Exception er)
                        {
                            LogManager.Instance.Log("IsNetworkAdapterExists : Failed to enable adapter - " + er.ToString());
                            // Reporting a failed enable as "not found" makes CreateNewAdapter
                            // install a new adapter.
                            return false;
                        }

                    }

                    return true; // 어댑터 이름이 포함된 경우 존재하는 것으로 간주
                }   
            }
        }
        catch (Exception e)
        {
            // 예외 발생 시 로깅
            LogManager.Instance.Log("IsNetworkAdapterExists : " + e.ToString());
        }

        // 어댑터 이름을 포함한 항목이 없거나 예외 발생 시 false 반환
        return false;
    }


    #endregion
}
