/*
 * Drives the shared VpnConnection instance through connect, disconnect, cancel, failure and drop
 * scenarios against the test backend. It checks the ordered status events and the ovpn processes
 * or RAS connections left behind. The static constructor initializes VpnConnection once and
 * funnels every status into one queue. Each test's constructor logs in again and drains that
 * queue, so a test sees only its own events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Telsavex.Core.API;
using Telsavex.Core.Constants;
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Xunit;

namespace Telsavex.Core.Tests
{
    /// <summary>
    /// Connect and disconnect through VpnConnection as the program joins it, on the OpenVPN and
    /// RasApi stand-ins and the stand-in backend. Every wait is bounded.
    /// </summary>
    public class VpnConnectionTests
    {
        /// <summary>
        /// Static because the one handler, attached in the static constructor, must feed every test
        /// instance.
        /// </summary>
        private static readonly BlockingCollection<VpnConnectionStatus> events = new BlockingCollection<VpnConnectionStatus>();

        static VpnConnectionTests()
        {
            _ = TestBackend.Server;
            // Runs once per test run, and the entry name given here is the one the L2TP test
            // expects among the active RAS connections.
            VpnConnection.Initialize("TelsavexVPN");
            VpnConnection.Instance.OnStatusChanged += (_, e) => events.Add(e.status);
        }

        public VpnConnectionTests()
        {
            // Constructors cannot await, so the login is waited on synchronously before each test.
            new AuthClient().Login("demo", "demo1234").GetAwaiter().GetResult();
            // Drains statuses left over from an earlier test, such as a late Disconnected, so that
            // WaitFor starts empty.
            while (events.TryTake(out _)) { }
        }

        /// <summary>
        /// The statuses raised until the expected one, or all of them when it never comes.
        /// </summary>
        private static VpnConnectionStatus[] WaitFor(VpnConnectionStatus expected, int seconds = 30)
        {
            var seen = new List<VpnConnectionStatus>();
            var deadline = DateTime.Now.AddSeconds(seconds);
            // The timeout is recomputed from the fixed deadline on every pass and clamped at zero,
            // so the total wait never exceeds seconds: with 30 and an event after 10 s, the next
            // take waits about 20 s.
            while (events.TryTake(out var status, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                seen.Add(status);
                // Stopping at the first match leaves any later events queued for the next WaitFor.
                if (status == expected) break;
            }
            return seen.ToArray();
        }

        /// <summary>
        /// The tests expect exactly one process named ovpn while OpenVPN is connected and none
        /// after it disconnects.
        /// </summary>
        private static int OpenVpnProcesses() => Process.GetProcessesByName("ovpn").Length;

        private static async Task Disconnect()
        {
            await VpnConnection.Instance.DisconnectAsync();
            Assert.Contains(VpnConnectionStatus.Disconnected, WaitFor(VpnConnectionStatus.Disconnected));
        }

        [Fact]
        public async Task OpenVpn_Connects_And_Disconnects()
        {
            Assert.True(await VpnConnection.Instance.ConnectAsync(VPNProtocol.OpenVPN, "SUB0001", SrvTypeCode.Dynamic));
            // Exact arrays pin both the order and that nothing else, such as ReConnecting, was
            // raised in between.
            Assert.Equal(new[] { VpnConnectionStatus.Connecting, VpnConnectionStatus.Connected }, WaitFor(VpnConnectionStatus.Connected));
            Assert.Equal(1, OpenVpnProcesses());

            await VpnConnection.Instance.DisconnectAsync();
            Assert.Equal(new[] { VpnConnectionStatus.Disconnecting, VpnConnectionStatus.Disconnected }, WaitFor(VpnConnectionStatus.Disconnected));
            Assert.Equal(0, OpenVpnProcesses());
        }

        [Fact]
        public async Task L2tp_Connects_And_Disconnects()
        {
            Assert.True(await VpnConnection.Instance.ConnectAsync(VPNProtocol.L2TP, "SUB0002", SrvTypeCode.Static));
            Assert.Equal(new[] { VpnConnectionStatus.Connecting, VpnConnectionStatus.Connected }, WaitFor(VpnConnectionStatus.Connected));
            Assert.Equal("TelsavexVPN", DotRas.RasConnection.GetActiveConnections().Single().EntryName);

            await VpnConnection.Instance.DisconnectAsync();
            Assert.Equal(new[] { VpnConnectionStatus.Disconnecting, VpnConnectionStatus.Disconnected }, WaitFor(VpnConnectionStatus.Disconnected));
            Assert.Empty(DotRas.RasConnection.GetActiveConnections());
        }

        [Fact]
        public async Task Cancel_While_Connecting()
        {
            var connect = VpnConnection.Instance.ConnectAsync(VPNProtocol.OpenVPN, "SUB0007", SrvTypeCode.Dynamic);
            // Waiting only for Connecting places the disconnect in the middle of the attempt.
            Assert.Equal(new[] { VpnConnectionStatus.Connecting }, WaitFor(VpnConnectionStatus.Connecting));

            await VpnConnection.Instance.DisconnectAsync();
            // The pending connect must finish with false once the disconnect cancels it, and
            // Canceled follows.
            Assert.False(await connect);
            Assert.Contains(VpnConnectionStatus.Canceled, WaitFor(VpnConnectionStatus.Canceled));
            Assert.False(VpnConnection.Instance.IsConnected);
        }

        [Fact]
        public async Task Ended_Subscription_Fails_After_The_Retries()
        {
            // Only Connecting then Failed may be raised, however many attempts run inside, and the
            // backend must hold an error report naming the protocol and the subId.
            Assert.False(await VpnConnection.Instance.ConnectAsync(VPNProtocol.OpenVPN, "SUB0004", SrvTypeCode.Dynamic));
            Assert.Equal(new[] { VpnConnectionStatus.Connecting, VpnConnectionStatus.Failed }, WaitFor(VpnConnectionStatus.Failed));
            Assert.Contains(TestBackend.Server.ErrorReports, r => (string)r["errorCode"] == "OpenVPN" && (string)r["subId"] == "SUB0004");
        }

        [Fact]
        public async Task Drop_Reconnects_When_The_Backend_Allows()
        {
            Assert.True(await VpnConnection.Instance.ConnectAsync(VPNProtocol.OpenVPN, "SUB0009", SrvTypeCode.Dynamic));
            Assert.Contains(VpnConnectionStatus.Connected, WaitFor(VpnConnectionStatus.Connected));

            // Killing the client process drops the tunnel, and the reconnect wait below allows 60
            // seconds.
            Process.GetProcessesByName("ovpn").Single().Kill();

            Assert.Equal(new[] { VpnConnectionStatus.ReConnecting, VpnConnectionStatus.Connected }, WaitFor(VpnConnectionStatus.Connected, 60));
            Assert.True(VpnConnection.Instance.IsConnected);
            await Disconnect();
        }

        [Fact]
        public async Task Drop_Is_A_Forced_Disconnect_When_Another_Device_Took_Over()
        {
            Assert.True(await VpnConnection.Instance.ConnectAsync(VPNProtocol.OpenVPN, "SUB0011", SrvTypeCode.Dynamic));
            Assert.Contains(VpnConnectionStatus.Connected, WaitFor(VpnConnectionStatus.Connected));

            using (var http = new HttpClient())
            {
                // Uses the access token saved by the constructor's login and claims the
                // subscription for a different device id.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SecureSettings.Load().AccessToken);
                var body = new StringContent("{\"subId\":\"SUB0011\",\"deviceId\":\"OTHERDEVICE\"}", Encoding.UTF8, "application/json");
                (await http.PostAsync(TestBackend.Server.BaseUrl + "/api/v2/app/terminate", body)).EnsureSuccessStatusCode();
            }
            Process.GetProcessesByName("ovpn").Single().Kill();

            // After the takeover, the drop must raise ForceDisconnected alone, with no
            // ReConnecting.
            Assert.Equal(new[] { VpnConnectionStatus.ForceDisconnected }, WaitFor(VpnConnectionStatus.ForceDisconnected, 60));
            // the session is closed just after the event is raised
            for (var i = 0; i < 20 && VpnConnection.Instance.IsConnected; i++)
                await Task.Delay(100);
            Assert.False(VpnConnection.Instance.IsConnected);
        }
    }
}
