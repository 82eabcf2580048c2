using System.Diagnostics;
using System.Globalization;

namespace MimeRen.Services;

/// <summary>
/// Whether process pid holds the loopback connection from clientPort to serverPort. Anything that
/// can't be proven counts as not owned.
/// </summary>
internal static class ProcessSocketOwnership
{
    public static bool Owns(int clientPort, int serverPort, int pid)
    {
        if (pid <= 0) return false;
        if (OperatingSystem.IsWindows()) return WindowsTcpOwnership.Owns(clientPort, serverPort, pid);
        if (OperatingSystem.IsLinux()) return LinuxOwns(clientPort, serverPort, pid);
        if (OperatingSystem.IsMacOS()) return MacOwns(clientPort, serverPort, pid);
        return false;
    }

    static bool LinuxOwns(int clientPort, int serverPort, int pid)
    {
        try
        {
            // /proc/net/tcp lists "local remote state ... inode" with hex ports; the game's side of
            // the connection has the client port locally and the relay's port remotely.
            var inodes = new HashSet<string>();
            foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
            {
                if (!File.Exists(table)) continue;
                foreach (var line in File.ReadLines(table).Skip(1))
                {
                    var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 10 || fields[3] != "01") continue;
                    if (Port(fields[1]) == clientPort && Port(fields[2]) == serverPort && Loopback(fields[1]) && Loopback(fields[2])) inodes.Add(fields[9]);
                }
            }
            if (inodes.Count == 0) return false;
            foreach (var fd in Directory.EnumerateFileSystemEntries($"/proc/{pid}/fd"))
                if (new FileInfo(fd).LinkTarget is { } target && target.StartsWith("socket:[", StringComparison.Ordinal) && inodes.Contains(target[8..^1])) return true;
            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    static int Port(string endpoint) => int.Parse(endpoint[(endpoint.LastIndexOf(':') + 1)..], NumberStyles.HexNumber);

    /// <summary>127.0.0.0/8 in /proc's little-endian hex, as IPv4 or IPv4-mapped IPv6.</summary>
    static bool Loopback(string endpoint)
    {
        var address = endpoint[..endpoint.LastIndexOf(':')];
        if (address.Length == 32) { if (address == "00000000000000000000000001000000") return true; if (!address.StartsWith("0000000000000000FFFF0000", StringComparison.Ordinal)) return false; address = address[24..]; }
        return address.Length == 8 && address.EndsWith("7F", StringComparison.Ordinal);
    }

    static bool MacOwns(int clientPort, int serverPort, int pid)
    {
        try
        {
            // lsof -F n prints one "n<local>-><remote>" line per socket of that process.
            using var lsof = Process.Start(new ProcessStartInfo("/usr/sbin/lsof", ["-nP", "-a", "-p", pid.ToString(CultureInfo.InvariantCulture), "-iTCP", "-sTCP:ESTABLISHED", "-Fn"]) { RedirectStandardOutput = true, UseShellExecute = false });
            if (lsof is null) return false;
            var output = lsof.StandardOutput.ReadToEnd();
            if (!lsof.WaitForExit(3000)) { lsof.Kill(); return false; }
            return output.Split('\n').Any(line => line == $"n127.0.0.1:{clientPort}->127.0.0.1:{serverPort}");
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
    }
}
