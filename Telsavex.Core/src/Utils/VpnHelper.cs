/*
 * Runs VpnWatcher.bat from the Libs folder beside the executable through cmd.exe, passing an app
 * name and a protocol, and keeps one static handle to that process. Starting the watcher again
 * kills the previous one first, and Exit kills the current one. Kill ends only the tracked cmd.exe
 * process, not any process the script started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Telsavex.Core.Utils
{
    public static class VpnHelper
    {
        /// <summary>
        /// Shared by both methods, and no lock guards it.
        /// </summary>
        static private Process _watcherProcess = null;

        /// <summary>
        ///     ObnoRel.Core VpnWatcher.bat 실행
        /// </summary>
        public static void ExecuteVpnWatcher(string appName, string protocol)
        {
            try
            {
                if (_watcherProcess != null && !_watcherProcess.HasExited)
                    try
                    {
                        _watcherProcess.Kill();
                        // Waits up to 3 seconds. If the old process is still ending, the new
                        // watcher is started anyway.
                        _watcherProcess.WaitForExit(3000);
                        LogManager.Instance.Log("기존 VPN 감시 BAT 종료 완료.");
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Log("기존 BAT 종료 오류: " + e.Message);
                    }

                var batPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Libs", "VpnWatcher.bat");

                // The values are sanitized but not quoted, so a value containing spaces reaches
                // the script as several arguments.
                var arguments = $"/c \"{batPath}\" {SanitizeArgument(appName)} {SanitizeArgument(protocol)}";

                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = arguments,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // The previous watcher's handle is released before it is replaced.
                _watcherProcess?.Dispose();
                _watcherProcess = new Process { StartInfo = psi };
                _watcherProcess.Start();
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("VpnCleanup 독립 실행 오류: " + e.Message);
            }
        }

        /// <summary>
        ///     감시 BAT만 강제 종료 (VPN 연결은 유지)
        /// </summary>
        public static void Exit()
        {
            try
            {
                // The handle is kept after the kill and is only disposed when the next
                // ExecuteVpnWatcher call replaces it.
                if (_watcherProcess != null && !_watcherProcess.HasExited)
                {
                    _watcherProcess.Kill();
                    _watcherProcess.WaitForExit(3000);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("VPN 감시 BAT 종료 오류: " + e.Message);
            }
        }

        private static string SanitizeArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Removes the cmd metacharacters & | < > ^ " % so a value cannot chain commands or
            // expand variables on the command line, so "a&b" becomes "ab". Null or empty is
            // returned unchanged, and null then adds nothing to the argument string.
            return new string(value.Where(ch => "&|<>^\"%".IndexOf(ch) < 0).ToArray());
        }
    }
}
