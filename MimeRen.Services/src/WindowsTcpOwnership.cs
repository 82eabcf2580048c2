/*
 * Tells whether a process owns an established IPv4 loopback TCP connection between two given
 * ports, by reading the Windows connection table that includes owning process IDs.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace MimeRen.Services;

internal static class WindowsTcpOwnership {
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table,
        ref int size,
        bool order,
        int family,
        int tableClass,
        uint reserved);

    public static bool Owns(
        int clientPort,
        int serverPort,
        int pid) {
        const int MibTcpStateEstablished = 5;
        const int AfInet = 2;
        const int TcpTableOwnerPidConnections = 5;
        if (!OperatingSystem.IsWindows() || pid <= 0)
            return false;
        // The first call with a null buffer only reports the needed size, and sizes under 4 bytes
        // or over 16 MiB are refused.
        int size = 0;
        GetExtendedTcpTable(
            IntPtr.Zero,
            ref size,
            false,
            AfInet,
            TcpTableOwnerPidConnections,
            0);
        if (size < sizeof(int) || size > 16 * 1024 * 1024)
            return false;
        var table = Marshal.AllocHGlobal(size);
        try {
            // The table can change between the two calls, and any non-zero return yields false
            // rather than a retry.
            if (GetExtendedTcpTable(
                    table,
                    ref size,
                    false,
                    AfInet,
                    TcpTableOwnerPidConnections,
                    0) != 0)
                return false;
            // The buffer holds a row count followed by 24-byte rows of state, local address, local
            // port, remote address, remote port and PID, and the count may not exceed what fits in
            // size.
            int count = Marshal.ReadInt32(table);
            if (count < 0 || count > (size - sizeof(int)) / 24)
                return false;
            for (int i = 0; i < count; i++) {
                var row = IntPtr.Add(table, sizeof(int) + i * 24);
                // Ports sit in the low 16 bits in network byte order and are converted to host
                // order.
                int Port(int offset) => (ushort)IPAddress.NetworkToHostOrder(
                    (short)(Marshal.ReadInt32(row, offset) & 0xFFFF));
                int address(int offset) =>
                    Marshal.ReadInt32(row, offset);
                // A row matches only if it is in state 5, both addresses equal 0x0100007F, the
                // local port is clientPort, the remote port is serverPort and the PID is pid.
                if (Marshal.ReadInt32(row) != MibTcpStateEstablished ||
                    address(4) != 0x0100007F ||
                    address(12) != 0x0100007F ||
                    Port(8) != clientPort ||
                    Port(16) != serverPort ||
                    Marshal.ReadInt32(row, 20) != pid)
                    continue;
                return true;
            }
            return false;
        } finally {
            Marshal.FreeHGlobal(table);
        }
    }
}
