/*
 * Installs, looks up and removes certificates in a Windows X509 store chosen by store location and
 * store name. Installing first looks for an existing certificate whose issuer contains the given
 * text. Depending on the result it adds the certificate from the file, refuses, or, with
 * overwrite, removes the found certificate before adding. Lookup and removal each open their own
 * store handle, so the install method closes its handle around the removal and reopens it
 * afterwards.
 */
namespace Telsavex.Core.Services.Connect
{
    using System.Security.Cryptography.X509Certificates;

    public static class Certification
    {
        /// <summary>
        /// CA인증서 설치
        /// </summary>
        /// <param name="storeLocation">LocalMachine, CurrentUser</param>
        /// <param name="storeName">TrustedPublisher, Root</param>
        public static bool InstallCertificate(StoreLocation storeLocation, StoreName storeName, string certFilePath, string IssuerName = "", bool isOverWrite = false)
        {
            bool isSuccessed = false;

            // A null or empty path returns false before any store is opened.
            if (string.IsNullOrEmpty(certFilePath)) return isSuccessed;

            X509Store certificateStore = new X509Store(storeName, storeLocation);
            certificateStore.Open(OpenFlags.ReadWrite);

            // An empty IssuerName matches every issuer, because every string contains the empty
            // string, so the first certificate in the store counts as existing. With an empty
            // issuer, a plain install therefore adds only into an empty store, and an overwrite is
            // refused below.
            X509Certificate2 existingCert = GetCertificate(IssuerName, storeLocation, storeName);

            if (isOverWrite && existingCert != null)
            {
                if (string.IsNullOrEmpty(IssuerName))
                {
                    isSuccessed = false;
                }
                else
                {
                    certificateStore.Close();
                    RemoveCertificate(storeLocation, storeName, existingCert);
                    certificateStore.Open(OpenFlags.ReadWrite);
                    // CreateFromCertFile reads the certificate from the file, and nothing in this
                    // method catches, so a missing or unreadable file throws to the caller after
                    // the old certificate is already removed.
                    certificateStore.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(certFilePath))); // 새 인증서 설치
                    certificateStore.Close();
                    isSuccessed = true;
                }
            }
            else if (existingCert == null)
            {
                certificateStore.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(certFilePath)));
                certificateStore.Close();
                isSuccessed = true;
            }
            else if (existingCert != null)
            {
                // A match without overwrite leaves the store unchanged and reports false.
                isSuccessed = false;
            }

            return isSuccessed;
        }

        /// <summary>
        /// 로컬 인증서 저장소에서 인증서를 가져옴
        /// </summary>
        public static X509Certificate2 GetCertificate(string IssuerName, StoreLocation storeLocation = StoreLocation.LocalMachine, StoreName storeName = StoreName.Root)
        {
            X509Store x509Store = new X509Store(storeName, storeLocation);

            x509Store.Open(OpenFlags.ReadOnly);
            X509Certificate2Enumerator x509Certificate2Enumerator = x509Store.Certificates.GetEnumerator();

            while (x509Certificate2Enumerator.MoveNext())
            {
                X509Certificate2 current = x509Certificate2Enumerator.Current;

                // The issuer is matched as a substring of the issuer name, so the first
                // certificate in enumeration order that contains the text wins, and null comes
                // back when none does.
                if (current.Issuer.Contains(IssuerName))
                    return current;
            }
            return null;
        }

        /// <summary>
        /// 인증서 삭제
        /// </summary>
        /// <param name="storeLocation">LocalMachine, CurrentUser</param>
        /// <param name="storeName">TrustedPublisher, Root</param>
        public static void RemoveCertificate(StoreLocation storeLocation, StoreName storeName, X509Certificate2 certificate)
        {
            X509Store x509Store = new X509Store(storeName, storeLocation);
            x509Store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);

            // A null certificate leaves the store contents unchanged, but the store is still
            // opened and closed.
            if (certificate != null)
            {
                x509Store.Remove(certificate);
            }
            x509Store.Close();
        }
    }
}
