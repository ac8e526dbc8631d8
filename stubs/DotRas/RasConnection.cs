// Stand-in for DotRas (RasConnection, RasConnectionState): only the members Telsavex.Core calls.
// The active connection is the one the RasApi stand-in (stubs/native) recorded on Connect.
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DotRas
{
    public enum RasConnectionState
    {
        Connected,
        Disconnected
    }

    public sealed class RasConnection
    {
        [DllImport("Libs\\RasApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ActiveEntry(StringBuilder entryName, int size);

        [DllImport("Libs\\RasApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Disconnect();

        public string EntryName { get; private set; } = string.Empty;

        /// <summary>
        /// Gives at most one connection, the entry the native library reports, whereas DotRas lists
        /// every active RAS connection on the system.
        /// </summary>
        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            var name = new StringBuilder(256);
            var connections = new RasConnection[0];
            if (ActiveEntry(name, name.Capacity) > 0)
                connections = new[] { new RasConnection { EntryName = name.ToString() } };
            return new ReadOnlyCollection<RasConnection>(connections);
        }

        public void HangUp()
        {
            Disconnect();
        }
    }
}
