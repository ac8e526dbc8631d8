#region

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telsavex.Core.Utils;

#endregion

namespace Telsavex.Core.Services.Connect;

/// <summary>
///     ovpn.exe 를 loopback 관리 인터페이스와 함께 실행하고 pid / state 명령으로 조회
/// </summary>
public class OpenVpnManagement
{
    private const string ManagementHost = "127.0.0.1";
    private readonly object _lock = new();
    private readonly int _managementPort;
    private readonly string _managementPassword = Guid.NewGuid().ToString("N");

    /// <summary>
    ///     인증 파일(아이디, 비밀번호)과 관리 비밀번호 파일을 쓰고 OpenVPN 실행
    /// </summary>
    public OpenVpnManagement(string server, int port, string configPath, string id, string password,
        string authPath, string passPath, string exePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(authPath)!);
            File.WriteAllText(authPath, id + "\n" + password + "\n");
            File.WriteAllText(passPath, _managementPassword + "\n");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _managementPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exePath),
                Arguments = $"--config \"{configPath}\" --remote {server} {port} --auth-user-pass \"{authPath}\" " +
                            $"--management {ManagementHost} {_managementPort} \"{passPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psi);

            // 관리 인터페이스가 열릴 때까지 최대 5초 대기
            for (var i = 0; i < 50 && string.IsNullOrEmpty(GetPid()); i++)
                Thread.Sleep(100);
        }
        catch (Exception e)
        {
            LogManager.Instance.Log("OpenVpnManagement Error: " + e.Message);
        }
    }

    /// <summary>
    ///     "pid=1234" 형식, 실패 시 빈 문자열
    /// </summary>
    public string GetPid()
    {
        return SendCommand("pid").Replace("SUCCESS:", "").Trim();
    }

    /// <summary>
    ///     state 응답의 첫 줄 (예: "1700000000,CONNECTED,SUCCESS,10.8.0.2,..."), 실패 시 빈 문자열
    /// </summary>
    public string GetState()
    {
        return SendCommand("state");
    }

    /// <summary>
    ///     관리 인터페이스에 접속해 명령 하나를 보내고 첫 응답 줄을 돌려줌
    /// </summary>
    private string SendCommand(string command)
    {
        lock (_lock)
        {
            try
            {
                using var client = new TcpClient();
                if (!client.ConnectAsync(ManagementHost, _managementPort).Wait(1000))
                    return string.Empty;

                using var stream = client.GetStream();
                stream.ReadTimeout = 2000;
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };

                // "ENTER PASSWORD:" 은 줄바꿈 없이 옴
                var prompt = new char[15];
                reader.ReadBlock(prompt, 0, prompt.Length);
                writer.WriteLine(_managementPassword);

                writer.WriteLine(command);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    // 비밀번호 확인과 실시간 알림(>INFO 등)은 건너뜀
                    if (line.StartsWith(">") || line.StartsWith("SUCCESS: password")) continue;
                    if (line.StartsWith("ERROR")) return string.Empty;
                    writer.WriteLine("quit");
                    return line.Trim();
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("OpenVpnManagement " + command + " Error: " + e.Message);
            }

            return string.Empty;
        }
    }
}
