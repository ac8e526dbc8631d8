/*
 * Holds plain settable properties with no checks: a DataProtectionScope that defaults to
 * LocalMachine, optional entropy bytes, and brand, address and version strings.
 */
using System.Security.Cryptography;

namespace Telsavex.Core.Security
{
    public sealed class SecureOptions
    {
        public DataProtectionScope Scope { get; set; } = DataProtectionScope.LocalMachine;
        /// <summary>
        /// Entropy has no default and stays null until it is assigned.
        /// </summary>
        public byte[] Entropy { get; set; }

        public string BrandName { get; set; }
        public string HomeURL { get; set; }
        public string AdmURL { get; set; }
        public string DefaultConnectSelected { get; set; }
        public string DefaultDisConnectSelected { get; set; }
        public string AppVersion { get; set; }
        /// <summary>
        /// 모니터가 외부망 확인에 쓰는 ping 대상과 204 응답 주소
        /// </summary>
        public string PingTarget { get; set; } = "8.8.8.8";
        public string InternetCheckURL { get; set; } = "https://www.gstatic.com/generate_204";
    }
}
