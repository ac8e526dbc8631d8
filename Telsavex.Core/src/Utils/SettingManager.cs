/*
 * Checks the server for a different app version, hands off to a separate updater executable, and
 * deletes leftover files beside the executable. CheckForUpdatesAsync reads the version from
 * UpdateClient and compares it with the stored AppVersion. On a mismatch, RunUpdater starts the
 * updater with the download URL, increments a persisted attempt counter and shuts the app down. On
 * a later start, once the counter reaches the limit, no update is tried: a waiting
 * "<name>.exe_new" replaces the updater and the counter returns to zero, which stops each restart
 * from launching the updater again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Telsavex.Core.API;
using Telsavex.Core.Security;

namespace Telsavex.Core.Utils
{
    public class SettingManager : ApiClient
    {
        private readonly UpdateClient _updateClient;
        private readonly string _appName;
        /// <summary>
        /// Passed as the first updater argument, ahead of the app name and the URL.
        /// </summary>
        private readonly string _unique = "telsavex";
        public SettingManager(string appName)
        {
            _updateClient = new UpdateClient();
            _appName = appName;
        }

        /// <summary>
        ///     서버 버전과 현재 버전을 비교하여 다르면 업데이터를 실행합니다.
        ///     업데이트 시도 횟수에 도달하면 새 업데이터 exe로 교체하고 횟수를 초기화합니다.
        /// </summary>
        public async Task CheckForUpdatesAsync(string updaterExeName, int updateTryCount = 1)
        {
            try
            {
                //무한 업데이트 방지
                if (SecureSettings.Load().UpdateCount >= updateTryCount)
                {
                    var currentPath = AppDomain.CurrentDomain.BaseDirectory;
                    // 원본 exe 경로 계산
                    var srcPath = Path.Combine(currentPath, updaterExeName + ".exe_new");
                    var targetPath = Path.Combine(currentPath, updaterExeName + ".exe");

                    if (File.Exists(srcPath))
                        try
                        {
                            // File.Delete does not throw for a missing target, so a first install
                            // still receives the new file. An IOException is logged and the
                            // counter is still reset. Other exceptions go to the outer catch and
                            // skip the reset.
                            File.Delete(targetPath);
                            File.Move(srcPath, targetPath);
                        }
                        catch (IOException e)
                        {
                            LogManager.Instance.Log("업데이트 exe 변경 중 오류 " + e.Message);
                        }

                    SecureSettings.Update(s => s.UpdateCount = 0);
                    return;
                }

                // API에서 버전 정보 가져오기
                var versionData = await _updateClient.GetVersion();
                // A null response ends the check quietly. Exceptions are logged by the outer
                // catch.
                if (versionData == null) return;

                // 현재 버전과 비교
                var myVersion = SecureSettings.Options.AppVersion ?? string.Empty;
                var latest = versionData.Version ?? string.Empty;
                // Any difference counts, not only a newer version. Both sides default to empty, so
                // a missing server version compared with a stored one also starts an update when a
                // file path is given.
                if (latest != myVersion && !string.IsNullOrWhiteSpace(versionData.FilePath))
                    RunUpdater(updaterExeName, versionData.FilePath);
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("업데이트 체크 중 오류 " + e.Message);
            }
        }

        private void RunUpdater(string updaterExeName, string downloadUrl)
        {
            try
            {
                // The lookup matches by process name, which is the executable name without its
                // extension.
                if (IsUpdaterRunning(updaterExeName))
                {
                    LogManager.Instance.Log("업데이터가 이미 실행 중입니다.");
                    return;
                }

                // 자기 dll이 있는 곳을 기준으로
                var dllPath = AppDomain.CurrentDomain.BaseDirectory;
                var updaterPath = Path.Combine(dllPath, updaterExeName + ".exe");

                if (!File.Exists(updaterPath))
                {
                    LogManager.Instance.Log("업데이터 파일을 찾을 수 없습니다: " + updaterPath);
                    return;
                }

                // The arguments are joined with spaces and not quoted, so the app name and the URL
                // must not contain spaces to arrive as one argument each.
                Process.Start(updaterPath, $"{_unique} {_appName} {downloadUrl}");
                // The counter rises only after Process.Start returns without throwing. Shutdown
                // then ends the application.
                SecureSettings.Update(s => s.UpdateCount += 1);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("업데이터 실행 실패: " + ex.Message);
            }
        }

        private bool IsUpdaterRunning(string updaterExeName)
        {
            try
            {
                return Process.GetProcessesByName(updaterExeName ?? "").Any();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("Error checking updater process: " + ex.Message);
                // A failed lookup counts as not running, so the update goes ahead.
                return false;
            }
        }

        /// <summary>
        ///     안전하게 현재 디렉토리의 파일 또는 폴더 삭제
        /// </summary>
        /// <param name="targetName">파일 또는 폴더 이름</param>
        /// <param name="isDirectory">폴더일 경우 true</param>
        public void DeleteCurrentDirectoryFilesSafe(string targetName, bool isDirectory = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(targetName)) return;

                // 현재 실행 경로
                var currentPath = AppDomain.CurrentDomain.BaseDirectory;
                var targetPath = Path.Combine(currentPath, targetName);

                // A file name with isDirectory false deletes that file.
                if (!isDirectory && File.Exists(targetPath))
                {
                    // DeleteFiles resolves the name against the same base directory and clears its
                    // attributes before deleting it.
                    DeleteFiles(new[] { targetName });
                    return;
                }

                // This point is reached when isDirectory is true, or when it is false and no file
                // by that name exists. In the second case, a folder with that name has all its
                // files deleted but its folder tree is kept.
                if (!Directory.Exists(targetPath)) return;
                foreach (var file in Directory.GetFiles(targetPath, "*", SearchOption.AllDirectories))
                {
                    // Clearing the attributes first lets read-only files be deleted. The first
                    // failure stops the remaining deletes and is logged once.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                if (isDirectory) Directory.Delete(targetPath, true);
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("구 버전 파일 삭제 실패 " + e.Message);
            }
        }


        public void DeleteFiles(string[] targetFiles)
        {
            if (targetFiles == null || targetFiles.Length == 0) return;

            // 현재 실행 경로 기준
            var currentPath = AppDomain.CurrentDomain.BaseDirectory;

            foreach (var fileName in targetFiles)
            {
                if (string.IsNullOrWhiteSpace(fileName)) continue;

                // Each file is tried on its own, so one failure is logged and the rest are still
                // deleted. Because the name is combined with the base path, it may include
                // subfolders, and an absolute name replaces the base entirely.
                try
                {
                    var filePath = Path.Combine(currentPath, fileName);

                    if (File.Exists(filePath))
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.Log("구 버전 파일 삭제 실패 " + e.Message);
                }
            }
        }

        /// <summary>
        ///     폴더 전체 복사 (재귀)
        /// </summary>
        private void CopyDirectory(string source, string dest)
        {
            // Files are copied with overwrite, then each subfolder is copied recursively.
            // CreateDirectory does nothing when the destination already exists.
            Directory.CreateDirectory(dest);

            foreach (var file in Directory.GetFiles(source))
            {
                var fileName = Path.GetFileName(file);
                File.Copy(file, Path.Combine(dest, fileName), true);
            }

            foreach (var dir in Directory.GetDirectories(source))
            {
                var dirName = Path.GetFileName(dir);
                CopyDirectory(dir, Path.Combine(dest, dirName));
            }
        }
    }
}
