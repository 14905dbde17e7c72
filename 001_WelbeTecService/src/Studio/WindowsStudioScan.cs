using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service.Studio;

internal sealed record StudioScanProcess(uint Pid, uint Parent, string CreationId, int SessionId, string ImageName, string? Version);

internal sealed record StudioScanEndpoint(string Host, int Port, uint OwnerPid);

/// <summary>
/// One native scan of the machine: every process with its parent, creation id and session, the
/// version of each studio process, and the loopback TCP listeners with their owning process.
/// </summary>
internal sealed record StudioScan(long CheckedAtMs, IReadOnlyList<StudioScanProcess> Processes, IReadOnlyList<StudioScanEndpoint> Endpoints);

/// <summary>
/// The one scan for running studio processes, compiled into both programs: the service answers
/// studio_snapshot from it, the provisioner studio-app-discovery.
/// </summary>
internal static class WindowsStudioScan
{
    internal const string StudioImageName = "WelbeTec.exe";
    // Parent links followed from an endpoint's owner to its studio; a deeper chain is not the
    // studio's.
    private const int MaximumLineage = 64;

    /// <summary>
    /// The studio processes in the user's sessions.
    /// </summary>
    internal static List<StudioScanProcess> Studios(StudioScan scan, Func<int, bool> isUserSession) =>
        scan.Processes
            .Where(process => process.SessionId > 0 && process.ImageName.Equals(StudioImageName, StringComparison.OrdinalIgnoreCase) && isUserSession(process.SessionId))
            .ToList();

    /// <summary>
    /// Each loopback endpoint paired with the studio it belongs to: the studio owns it, or its
    /// owner descends from the studio. Endpoints of no studio are left out.
    /// </summary>
    internal static List<(StudioScanProcess Studio, StudioScanEndpoint Endpoint)> Attribute(StudioScan scan, IReadOnlyCollection<StudioScanProcess> studios)
    {
        Dictionary<uint, StudioScanProcess> byPid = [];
        foreach (StudioScanProcess process in scan.Processes) byPid[process.Pid] = process;
        Dictionary<uint, StudioScanProcess> studioByPid = studios.ToDictionary(studio => studio.Pid);
        List<(StudioScanProcess, StudioScanEndpoint)> attributed = [];
        foreach (StudioScanEndpoint endpoint in scan.Endpoints)
        {
            if (FindStudio(endpoint.OwnerPid, byPid, studioByPid) is uint studio) attributed.Add((studioByPid[studio], endpoint));
        }
        return attributed;
    }

    /// <summary>
    /// Builds the user's snapshot from a scan: the studio processes in the user's sessions, each
    /// with the loopback endpoints whose owner is that studio or descends from it. A studio whose
    /// version could not be read makes the snapshot incomplete.
    /// </summary>
    internal static WindowsStudioSnapshot Assemble(StudioScan scan, Func<int, bool> isUserSession)
    {
        List<StudioScanProcess> studios = Studios(scan, isUserSession);
        if (studios.Any(studio => studio.Version is null))
        {
            return WindowsStudioSnapshot.Unknown("discovery_incomplete") with { CheckedAtMs = scan.CheckedAtMs };
        }
        var attributed = Attribute(scan, studios);
        return new WindowsStudioSnapshot(
            "available",
            true,
            scan.CheckedAtMs,
            null,
            studios.Select(studio => new WindowsStudioProcess((int)studio.Pid, studio.CreationId, studio.SessionId, studio.Version!,
                [.. attributed.Where(item => item.Studio.Pid == studio.Pid).Select(item => new WindowsStudioEndpoint(item.Endpoint.Host, item.Endpoint.Port))])).ToArray());
    }

    /// <summary>
    /// Walks parent links from the owner to the first studio. A parent created after its child
    /// is a reused process id, which ends the walk.
    /// </summary>
    private static uint? FindStudio(uint owner, Dictionary<uint, StudioScanProcess> byPid, Dictionary<uint, StudioScanProcess> studios)
    {
        uint current = owner;
        for (int step = 0; step < MaximumLineage && byPid.TryGetValue(current, out StudioScanProcess? process); step++)
        {
            if (studios.ContainsKey(current)) return current;
            if (!byPid.TryGetValue(process.Parent, out StudioScanProcess? parent) || parent.Pid == current ||
                ulong.Parse(parent.CreationId) > ulong.Parse(process.CreationId))
            {
                return null;
            }
            current = parent.Pid;
        }
        return null;
    }

    /// <summary>
    /// Reads the process table (Toolhelp), each process's creation time and session, the studio
    /// images' versions, and the IPv4 and IPv6 loopback TCP listeners.
    /// </summary>
    internal static StudioScan Scan()
    {
        long checkedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<StudioScanProcess> processes = [];
        using (SafeFileHandle snapshot = CreateToolhelp32Snapshot(0x2, 0))
        {
            if (snapshot.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            ProcessEntry entry = new() { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            for (bool more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
            {
                if (entry.ProcessId == 0 || !NativeProcesses.ProcessIdToSessionId(entry.ProcessId, out uint session)) continue;
                // A process that cannot be opened has no creation id to bind it, so it is not a
                // link in any studio's lineage.
                SafeProcessHandle handle;
                string creationId;
                try
                {
                    handle = NativeProcesses.Open(entry.ProcessId);
                    creationId = NativeProcesses.CreationId(handle);
                }
                catch (Win32Exception)
                {
                    continue;
                }
                using (handle)
                {
                    string? version = entry.ExeFile.Equals(StudioImageName, StringComparison.OrdinalIgnoreCase) ? ReadVersion(handle) : null;
                    processes.Add(new StudioScanProcess(entry.ProcessId, entry.ParentProcessId, creationId, (int)session, entry.ExeFile, version));
                }
            }
        }
        List<StudioScanEndpoint> endpoints = [.. ReadListeners(2), .. ReadListeners(23)];
        return new StudioScan(checkedAt, processes, endpoints);
    }

    private static string? ReadVersion(SafeProcessHandle handle)
    {
        FileVersionInfo info;
        try { info = FileVersionInfo.GetVersionInfo(NativeProcesses.ImagePath(handle)); }
        catch (Exception exception) when (exception is Win32Exception or FileNotFoundException) { return null; }
        return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
    }

    /// <summary>
    /// The listening rows of one address family's owner-pid TCP table that are bound to the
    /// loopback address.
    /// </summary>
    private static IEnumerable<StudioScanEndpoint> ReadListeners(int family)
    {
        int size = 0;
        _ = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 3, 0);
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            int status = GetExtendedTcpTable(table, ref size, false, family, 3, 0);
            if (status != 0) throw new Win32Exception(status);
            int rows = Marshal.ReadInt32(table);
            List<StudioScanEndpoint> endpoints = [];
            for (int index = 0; index < rows; index++)
            {
                if (family == 2)
                {
                    IntPtr row = table + 4 + index * 24;
                    IPAddress address = new((uint)Marshal.ReadInt32(row, 4));
                    if (address.Equals(IPAddress.Loopback))
                        endpoints.Add(new StudioScanEndpoint("127.0.0.1", Port(Marshal.ReadInt32(row, 8)), (uint)Marshal.ReadInt32(row, 20)));
                }
                else
                {
                    IntPtr row = table + 4 + index * 56;
                    byte[] bytes = new byte[16];
                    Marshal.Copy(row, bytes, 0, 16);
                    if (new IPAddress(bytes).Equals(IPAddress.IPv6Loopback))
                        endpoints.Add(new StudioScanEndpoint("::1", Port(Marshal.ReadInt32(row, 20)), (uint)Marshal.ReadInt32(row, 52)));
                }
            }
            return endpoints;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    // The port is kept in network byte order in the low 16 bits.
    private static int Port(int value) => (ushort)IPAddress.NetworkToHostOrder((short)(value & 0xffff));

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
    private static extern bool Process32First(SafeFileHandle snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
    private static extern bool Process32Next(SafeFileHandle snapshot, ref ProcessEntry entry);

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);
}
