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
    /// Reads the system process table, which gives every process's id, parent, session, creation
    /// time and image name without opening it (LocalService cannot open another user's processes
    /// unimpersonated); opens only the studio processes, for their version; and reads the IPv4 and
    /// IPv6 loopback TCP listeners. A studio that cannot be opened stays in the scan without a
    /// version.
    /// </summary>
    internal static StudioScan Scan()
    {
        long checkedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<StudioScanProcess> processes = [];
        for (int length = 1 << 20; ; length *= 2)
        {
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                int status = NtQuerySystemInformation(SystemProcessInformationClass, buffer, length, out _);
                // The table grew past the buffer: read it again into a larger one.
                if (status == StatusInfoLengthMismatch) continue;
                if (status < 0) throw new Win32Exception(RtlNtStatusToDosError(status));
                for (IntPtr entry = buffer; ;)
                {
                    SystemProcessInformation process = Marshal.PtrToStructure<SystemProcessInformation>(entry);
                    uint pid = (uint)process.UniqueProcessId;
                    if (pid != 0)
                    {
                        // An entry without a name buffer (such as a pico process) is read as nameless.
                        string image = process.ImageNameBuffer == IntPtr.Zero ? "" : Marshal.PtrToStringUni(process.ImageNameBuffer, process.ImageNameLength / 2);
                        // The creation time is the same FILETIME that NativeProcesses.CreationId reads.
                        string creationId = ((ulong)process.CreateTime).ToString();
                        string? version = image.Equals(StudioImageName, StringComparison.OrdinalIgnoreCase) ? ReadVersion(pid, creationId) : null;
                        processes.Add(new StudioScanProcess(pid, (uint)process.InheritedFromUniqueProcessId, creationId, (int)process.SessionId, image, version));
                    }
                    if (process.NextEntryOffset == 0) break;
                    entry += (int)process.NextEntryOffset;
                }
                break;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        List<StudioScanEndpoint> endpoints = [.. ReadListeners(2), .. ReadListeners(23)];
        return new StudioScan(checkedAt, processes, endpoints);
    }

    /// <summary>
    /// The file version of the process's image, or null when the process cannot be opened, is no
    /// longer the generation that the table listed, or its image has no readable version.
    /// </summary>
    private static string? ReadVersion(uint processId, string creationId)
    {
        try
        {
            using SafeProcessHandle handle = NativeProcesses.Open(processId);
            if (NativeProcesses.CreationId(handle) != creationId) return null;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(NativeProcesses.ImagePath(handle));
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        catch (Exception exception) when (exception is Win32Exception or FileNotFoundException) { return null; }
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

    private const int SystemProcessInformationClass = 5;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    // One entry of the SystemProcessInformation table, up to the session id; the three reserved
    // LARGE_INTEGERs come before CreateTime.
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemProcessInformation
    {
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long Reserved1;
        public long Reserved2;
        public long Reserved3;
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public ushort ImageNameLength;
        public ushort ImageNameMaximumLength;
        public IntPtr ImageNameBuffer;
        public int BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, IntPtr information, int length, out int returnLength);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);
}
