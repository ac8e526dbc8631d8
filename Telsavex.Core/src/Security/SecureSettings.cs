/*
 * Stores the settings as UTF-8 JSON in settings.dat beside the program, encrypted with Windows
 * data protection. Load decrypts and parses the file, and Update loads the settings, lets the
 * caller change the object, then serializes and encrypts it back. Both methods run under one lock,
 * so one thread's read, change and write cannot interleave with another's. Update calls Load while
 * holding the lock, which works because C# locks are reentrant. Errors are logged and not thrown,
 * so callers get empty settings or an unsaved change instead of an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Telsavex.Core.Utils;

namespace Telsavex.Core.Security
{
    /// <summary>
    /// 사용자 설정과 토큰을 프로그램 폴더의 파일에 ProtectedData 로 암호화해 보관
    /// </summary>
    public static class SecureSettings
    {
        private static readonly object lockObject = new object();
        private static readonly string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.dat");

        /// <summary>
        /// 프로그램 시작 시 설정
        /// </summary>
        public static SecureOptions Options { get; set; }

        /// <summary>
        /// 저장된 설정 읽기; 파일이 없거나 읽을 수 없으면 빈 설정
        /// </summary>
        public static SecureSettingsData Load()
        {
            lock (lockObject)
            {
                try
                {
                    if (!File.Exists(settingsPath))
                        return new SecureSettingsData();

                    // Options is read on every call, so it must be set before the first Load.
                    // Without it, no entropy and the LocalMachine scope are used. A file written
                    // with other options fails to decrypt and gives empty settings.
                    var bytes = ProtectedData.Unprotect(File.ReadAllBytes(settingsPath), Options?.Entropy, Options?.Scope ?? DataProtectionScope.LocalMachine);
                    return JsonConvert.DeserializeObject<SecureSettingsData>(Encoding.UTF8.GetString(bytes)) ?? new SecureSettingsData();
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log("SecureSettings Load Error: " + ex.Message);
                    return new SecureSettingsData();
                }
            }
        }

        /// <summary>
        /// 설정을 읽어 바꾼 뒤 다시 저장
        /// </summary>
        public static void Update(Action<SecureSettingsData> update)
        {
            lock (lockObject)
            {
                try
                {
                    // Any load failure gives empty data, so an unreadable file is replaced by the
                    // caller's change applied to defaults.
                    var data = Load();
                    update(data);
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                    File.WriteAllBytes(settingsPath, ProtectedData.Protect(bytes, Options?.Entropy, Options?.Scope ?? DataProtectionScope.LocalMachine));
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log("SecureSettings Update Error: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// 암호화해 보관하는 설정 값
    /// </summary>
    public sealed class SecureSettingsData
    {
        public string? UserId { get; set; }
        public bool IsAutoLogin { get; set; }
        public string? AutoLoginId { get; set; }
        public int UpdateCount { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? ConnectKey { get; set; }
        public string? DisConnectKey { get; set; }
        public bool IsAutoStart { get; set; }
    }
}
