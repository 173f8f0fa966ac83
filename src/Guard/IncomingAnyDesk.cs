/*
 * Detects an AnyDesk process in the user's session that was started by an AnyDesk process in the
 * service session, the pattern IsOpen treats as an incoming connection. SystemProcessList.Read
 * takes a Toolhelp snapshot filtered by executable name, then pairs each hit with its session ID
 * from System.Diagnostics.Process. IncomingAnyDeskRule.IsOpen works only on the resulting
 * ProcessEntry list, so it can be tested without real processes. Failures return an empty list or
 * false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ElreRo.Desktop.Guard;

/// <summary>
/// Id and ParentId come from the snapshot, SessionId from the separate session lookup.
/// </summary>
public readonly record struct ProcessEntry(int Id, int ParentId, int SessionId, string Name);

public static class IncomingAnyDeskRule
{
    public const string ProgramName = "AnyDesk.exe";

    public const int ServiceSession = 0;

    public static bool IsProgram(string name)
        => string.Equals(name, ProgramName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two passes: first collect IDs of AnyDesk processes in session 0, then look for an AnyDesk
    /// process in appSession whose parent is one of them. Example: a service process 1200 in
    /// session 0 and a process 4800 with ParentId 1200 in session 1 give true for appSession 1; an
    /// AnyDesk whose parent is not a session-0 AnyDesk does not count. An app running in session 0
    /// itself always gets false.
    /// </summary>
    public static bool IsOpen(IReadOnlyCollection<ProcessEntry>? processes, int appSession)
    {
        if (processes is null || appSession == ServiceSession)
            return false;

        var service = new HashSet<int>();
        foreach (var process in processes)
        {
            if (process.SessionId != ServiceSession)
                continue;
            if (!IsProgram(process.Name))
                continue;
            service.Add(process.Id);
        }

        foreach (var process in processes)
        {
            if (process.SessionId != appSession)
                continue;
            if (!IsProgram(process.Name))
                continue;
            if (service.Contains(process.ParentId))
                return true;
        }

        return false;
    }
}

public static class SystemProcessList
{
    /// <summary>
    /// Sequential Unicode layout mirrors PROCESSENTRY32W, which the W entry points below fill; the
    /// 260-character name buffer matches MAX_PATH.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    /// <summary>
    /// TH32CS_SNAPPROCESS takes a snapshot of all processes; the process ID argument 0 is ignored
    /// in this mode.
    /// </summary>
    private const uint Th32csSnapProcess = 0x00000002;
    private static readonly nint InvalidHandle = new IntPtr(-1);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// A null exeName keeps every process in the snapshot.
    /// </summary>
    public static IReadOnlyList<ProcessEntry> Read(string exeName)
    {
        var listed = new List<(int id, int parent, string name)>();

        try
        {
            var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
            if (snapshot == InvalidHandle || snapshot == IntPtr.Zero)
                return Array.Empty<ProcessEntry>();

            try
            {
                // dwSize must be set before the first call or Process32First fails.
                var entry = new ProcessEntry32
                {
                    dwSize = (uint)Marshal.SizeOf<ProcessEntry32>()
                };

                var ok = Process32First(snapshot, ref entry);
                while (ok)
                {
                    if (exeName is null || string.Equals(entry.szExeFile, exeName, StringComparison.OrdinalIgnoreCase))
                        listed.Add(((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile));

                    ok = Process32Next(snapshot, ref entry);
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }

            // Avoids enumerating every process a second time when nothing matched.
            if (listed.Count == 0)
                return Array.Empty<ProcessEntry>();

            var sessions = Sessions();
            var result = new List<ProcessEntry>(listed.Count);
            foreach (var (id, parent, name) in listed)
            {
                // Processes that exited between the snapshot and the session scan, or whose
                // session could not be read, are dropped rather than given a guessed session.
                if (sessions.TryGetValue(id, out var session))
                    result.Add(new ProcessEntry(id, parent, session, name));
            }

            return result;
        }
        catch (Exception)
        {
            return Array.Empty<ProcessEntry>();
        }
    }

    private static Dictionary<int, int> Sessions()
    {
        var result = new Dictionary<int, int>();

        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // Reading SessionId can throw for some processes; those are left out of the map
                // and later dropped by Read.
                result[process.Id] = process.SessionId;
            }
            catch (Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return result;
    }
}
