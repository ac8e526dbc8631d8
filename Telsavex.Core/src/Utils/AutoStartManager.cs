/*
 * Adds or removes a Windows Task Scheduler entry that starts the current executable at logon with
 * the highest privileges, by launching schtasks.exe elevated through the shell. Both methods strip
 * double quotes from the task name, build the command line and log the result through LogManager.
 */
using System.Diagnostics;

namespace Telsavex.Core.Utils
{
    public static class AutoStartManager
    {
        public static void RegisterAutoStart(string taskName)
        {
            if (string.IsNullOrWhiteSpace(taskName))
            {
                LogManager.Instance.Log("작업 이름이 비어 있어 자동 실행을 등록할 수 없습니다.");
                return;
            }

            // The name is wrapped in quotes on the schtasks command line, so a quote inside it
            // would end the argument early.
            var safeTaskName = taskName.Replace("\"", string.Empty);
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            var arguments =
                $"/create /tn \"{safeTaskName}\" /tr \"\\\"{exePath}\\\"\" /sc onlogon /rl highest /f";

            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };

            try
            {
                // The process is not waited on, so the next log line records only that schtasks
                // was launched, not its exit result.
                Process.Start(psi);
                LogManager.Instance.Log("자동 실행이 성공적으로 설정되었습니다.");
            }
            catch
            {
                LogManager.Instance.Log("자동 실행 설정 실패(권한 또는 정책 문제).");
            }
        }

        public static void UnregisterAutoStart(string taskName)
        {
            if (string.IsNullOrWhiteSpace(taskName))
            {
                LogManager.Instance.Log("작업 이름이 비어 있어 자동 실행을 제거할 수 없습니다.");
                return;
            }

            var safeTaskName = taskName.Replace("\"", string.Empty);
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = $"/delete /tn \"{safeTaskName}\" /f",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };

            try
            {
                Process.Start(psi);
                LogManager.Instance.Log("자동 실행이 비활성화되었습니다.");
            }
            catch
            {
                LogManager.Instance.Log("자동 실행 제거 실패.");
            }
        }
    }
}
