/*
 * Reads and deletes IPv4 routes through the Windows IP helper calls GetIpForwardTable and
 * DeleteIpForwardEntry, converting between the native MIB_IPFORWARDROW rows and Ip4RouteEntry
 * objects. GetRouteTable is the only reader: RoutePrint and RouteExists build on it, and
 * DeleteRoute takes an entry in the shape it returns and rebuilds the native row from it.
 * GetNetworkInterfaces maps a route's InterfaceIndex to its adapter. Every method logs and
 * swallows errors, returning an empty list or dictionary, or doing nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Telsavex.Core.Utils;

namespace Telsavex.Core.Services.Connect
{
    /// <summary>
    /// IPv4 라우트 테이블 항목
    /// </summary>
    public class Ip4RouteEntry
    {
        public IPAddress DestinationIP { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress GatewayIP { get; set; }
        public int InterfaceIndex { get; set; }
        /// <summary>
        /// These raw numbers from the native row are kept so DeleteRoute can hand them back
        /// unchanged.
        /// </summary>
        public int ForwardType { get; set; }
        public int ForwardProtocol { get; set; }
        public int ForwardAge { get; set; }
        public int Metric { get; set; }
    }

    /// <summary>
    /// Windows IP 도우미 API 로 IPv4 라우트 테이블 조회 / 삭제; API 가 없으면 로그만 남기고 빈 테이블
    /// </summary>
    public static class Ip4RouteTable
    {
        /// <summary>
        /// Field order and sizes must match the native row exactly. Fourteen 32-bit fields in
        /// sequential layout give the 56-byte stride used to walk the table.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public uint dwForwardMetric1;
            public uint dwForwardMetric2;
            public uint dwForwardMetric3;
            public uint dwForwardMetric4;
            public uint dwForwardMetric5;
        }

        /// <summary>
        /// bOrder set to true asks Windows to return the table sorted.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// 라우트 테이블을 로그로 출력
        /// </summary>
        public static void RoutePrint()
        {
            foreach (var route in GetRouteTable())
                LogManager.Instance.Log($"Route {route.DestinationIP} {route.SubnetMask} {route.GatewayIP} if={route.InterfaceIndex} metric={route.Metric}");
        }

        public static bool RouteExists(string destinationIP)
        {
            return GetRouteTable().Any(x => x.DestinationIP.ToString().Equals(destinationIP));
        }

        public static List<Ip4RouteEntry> GetRouteTable()
        {
            var routes = new List<Ip4RouteEntry>();
            var buffer = IntPtr.Zero;
            try
            {
                var size = 0;
                // The first call has no buffer, so it is expected to fail with
                // ERROR_INSUFFICIENT_BUFFER and write the needed byte count into size.
                var result = GetIpForwardTable(IntPtr.Zero, ref size, true);
                if (result != ERROR_INSUFFICIENT_BUFFER && result != 0)
                    throw new Exception($"GetIpForwardTable: {result}");

                // If routes are added between the two calls, the buffer is too small. The second
                // call then returns a nonzero code, and the method ends with an empty list.
                buffer = Marshal.AllocHGlobal(size);
                result = GetIpForwardTable(buffer, ref size, true);
                if (result != 0)
                    throw new Exception($"GetIpForwardTable: {result}");

                // 테이블 앞 4바이트가 항목 수, 그 뒤로 항목이 이어짐
                var count = Marshal.ReadInt32(buffer);
                // rowSize is 56, so row i starts at buffer + 4 + 56 × i. For example, row 2 starts
                // at offset 116, and the 4 skips the count.
                var rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
                for (var i = 0; i < count; i++)
                {
                    var row = (MIB_IPFORWARDROW)Marshal.PtrToStructure(buffer + 4 + i * rowSize, typeof(MIB_IPFORWARDROW));
                    routes.Add(new Ip4RouteEntry
                    {
                        DestinationIP = new IPAddress(row.dwForwardDest),
                        SubnetMask = new IPAddress(row.dwForwardMask),
                        GatewayIP = new IPAddress(row.dwForwardNextHop),
                        InterfaceIndex = (int)row.dwForwardIfIndex,
                        ForwardType = (int)row.dwForwardType,
                        ForwardProtocol = (int)row.dwForwardProto,
                        ForwardAge = (int)row.dwForwardAge,
                        Metric = (int)row.dwForwardMetric1
                    });
                }
            }
            catch (Exception ex)
            {
                // The list is not cleared here, so a failure partway through the loop returns the
                // rows read before it.
                LogManager.Instance.Log("GetRouteTable Error: " + ex.Message);
            }
            finally
            {
                // The buffer is freed in finally so native memory does not leak when a call or a
                // row read throws.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }

            return routes;
        }

        public static void DeleteRoute(Ip4RouteEntry routeEntry)
        {
            try
            {
                // Only the fields that Ip4RouteEntry carries are filled. Policy, next-hop AS and
                // metrics 2 to 5 stay 0.
                var row = new MIB_IPFORWARDROW
                {
                    dwForwardDest = BitConverter.ToUInt32(routeEntry.DestinationIP.GetAddressBytes(), 0),
                    dwForwardMask = BitConverter.ToUInt32(routeEntry.SubnetMask.GetAddressBytes(), 0),
                    dwForwardNextHop = BitConverter.ToUInt32(routeEntry.GatewayIP.GetAddressBytes(), 0),
                    dwForwardIfIndex = (uint)routeEntry.InterfaceIndex,
                    dwForwardType = (uint)routeEntry.ForwardType,
                    dwForwardProto = (uint)routeEntry.ForwardProtocol,
                    dwForwardAge = (uint)routeEntry.ForwardAge,
                    dwForwardMetric1 = (uint)routeEntry.Metric
                };
                // A nonzero return is a Win32 error code. It is only logged, and the caller gets
                // no sign of the failure.
                var result = DeleteIpForwardEntry(ref row);
                if (result != 0)
                    LogManager.Instance.Log($"DeleteRoute {routeEntry.DestinationIP}: {result}");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("DeleteRoute Error: " + ex.Message);
            }
        }

        /// <summary>
        /// IPv4 인터페이스 번호 → 네트워크 인터페이스
        /// </summary>
        public static Dictionary<int, NetworkInterface> GetNetworkInterfaces()
        {
            var interfaces = new Dictionary<int, NetworkInterface>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters without IPv4 are skipped. GetIPv4Properties can still give null, so
                    // only real indexes are added, and if an index repeats, the last adapter wins.
                    if (!nic.Supports(NetworkInterfaceComponent.IPv4)) continue;
                    var index = nic.GetIPProperties().GetIPv4Properties()?.Index;
                    if (index != null) interfaces[index.Value] = nic;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("GetNetworkInterfaces Error: " + ex.Message);
            }

            return interfaces;
        }
    }
}
