/*
 * Builds one backend server for the whole test run on first use, then points
 * SecureSettings.Options at it so the clients under test talk to it over loopback. Test classes
 * read Server to trigger that setup, and parallel runs are turned off because they all share this
 * server and these global options.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Telsavex.Core.Security;
using VendorBackend;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telsavex.Core.Tests
{
    /// <summary>
    /// One stand-in backend on a free loopback port for the whole run, and the options the program
    /// sets at start pointed at it.
    /// </summary>
    public static class TestBackend
    {
        private static readonly Lazy<VendorBackendServer> server = new Lazy<VendorBackendServer>(() =>
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released so
            // the backend can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var backend = new VendorBackendServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-data.json"));
            backend.Start();
            SecureSettings.Options = new SecureOptions
            {
                Scope = DataProtectionScope.CurrentUser,
                Entropy = new byte[] { 1, 2, 3, 4 },
                BrandName = "LanleVex",
                AdmURL = backend.BaseUrl,
                AppVersion = "1.0.0.0",
                PingTarget = "127.0.0.1",
                InternetCheckURL = backend.BaseUrl + "/generate_204"
            };
            return backend;
        });

        public static VendorBackendServer Server => server.Value;
    }
}
