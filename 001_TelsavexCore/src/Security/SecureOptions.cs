using System.Security.Cryptography;

namespace Telsavex.Core.Security
{
    public sealed class SecureOptions
    {
        public DataProtectionScope Scope { get; set; } = DataProtectionScope.LocalMachine;
        public byte[] Entropy { get; set; }

        public string BrandName { get; set; }
        public string HomeURL { get; set; }
        public string AdmURL { get; set; }
        public string DefaultConnectSelected { get; set; }
        public string DefaultDisConnectSelected { get; set; }
        public string AppVersion { get; set; }
    }
}
