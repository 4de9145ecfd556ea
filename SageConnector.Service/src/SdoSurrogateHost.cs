/*
 * Finds the dllhost.exe surrogate processes on the machine, reads each one's command line and
 * owner SID through native calls, and ends those that SdoSurrogate.Pick selects for a given AppId
 * and this process's own SID. EndOwnSurrogates drives the whole path: OwnSid, then ListDllHosts,
 * then Pick, then a kill for each pick. When the native read leaves any command line missing,
 * ListDllHosts fills the gaps from a PowerShell CIM query. ResolveAppId reads the COM registration
 * from the registry, trying the 32-bit view before the 64-bit one. No state is kept between calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SageConnector.Common.Services;

namespace SageConnector.Service;

/// <summary>
/// Finds and ends the SDO surrogate host (dllhost.exe) that serves a ProgID's
/// AppId and runs under this process's own account. The host is identified
/// by its command line and its owner SID.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SdoSurrogateHost
{
    /// <summary>
    /// Both native readers open the target with only this limited query right. Under that handle
    /// they query the command line and open the token with TOKEN_QUERY.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x0008;
    private const int ProcessCommandLineInformation = 60;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        IntPtr process, int infoClass, IntPtr info, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr token, int infoClass, IntPtr info, int length, out int returnLength);

    /// <summary>
    /// The TOKEN_INFORMATION_CLASS value that makes GetTokenInformation return a TOKEN_USER.
    /// </summary>
    private const int TokenUser = 1;

    /// <summary>
    /// Sequential layout matches the native UNICODE_STRING, including the padding before Buffer on
    /// 64-bit. Length counts bytes and excludes any terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    /// <summary>
    /// The lookup itself lives in SdoSurrogate.ResolveAppId; this class supplies only the two
    /// registry readers below.
    /// </summary>
    public static string? ResolveAppId(string progId) =>
        SdoSurrogate.ResolveAppId(progId, ReadClsidOfProgId, ReadAppIdOfClsid);

    // The 32-bit view first, then the 64-bit one; the first non-empty answer wins.
    private static string? ReadClsidOfProgId(string progId)
    {
        // Classes registered by 32-bit installers sit under WOW6432Node, which only the Registry32
        // view shows. A ProgID registered in just one view is still found.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            using var key = hive.OpenSubKey(progId + @"\CLSID");
            // GetValue(null) reads the key's default value. A missing, non-string or whitespace
            // value counts as absent, and the next view is tried.
            if (key?.GetValue(null) is string clsid && !string.IsNullOrWhiteSpace(clsid))
            {
                return clsid;
            }
        }

        return null;
    }

    private static string? ReadAppIdOfClsid(string clsid)
    {
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            // The CLSID is joined as read from the ProgID's default value, so it keeps whatever
            // braces the registry stored.
            using var key = hive.OpenSubKey(@"CLSID\" + clsid);
            if (key?.GetValue("AppID") is string appId && !string.IsNullOrWhiteSpace(appId))
            {
                return appId;
            }
        }

        return null;
    }

    /// <summary>
    /// Our own process's account as a SID string, or null when it cannot be read.
    /// </summary>
    public static string? OwnSid()
    {
        try
        {
            // Any exception, or a null User, collapses to null; EndOwnSurrogates then logs the SID
            // as "unknown".
            return WindowsIdentity.GetCurrent().User?.Value;
        }
        catch
        {
            return null;
        }
    }

    public static List<SurrogateProcess> ListDllHosts(ILogger? logger)
    {
        var found = new List<SurrogateProcess>();
        // Each process is disposed by the using block. The three reads have separate try blocks,
        // so one failure still records the others, and an entry is added even when all three stay
        // null.
        foreach (var process in Process.GetProcessesByName("dllhost"))
        {
            using (process)
            {
                DateTime? started = null;
                try
                {
                    // StartTime throws for a process that has exited or cannot be queried.
                    started = process.StartTime.ToUniversalTime();
                }
                catch
                {
                    // Exited or not readable; the start time stays unknown.
                }

                string? commandLine = null;
                try
                {
                    commandLine = ReadCommandLine(process.Id);
                }
                catch (Exception ex)
                {
                    logger?.LogDebug(ex, "Could not read dllhost {Pid}'s command line", process.Id);
                }

                string? owner = null;
                try
                {
                    owner = ReadOwnerSid(process.Id);
                }
                catch (Exception ex)
                {
                    logger?.LogDebug(ex, "Could not read dllhost {Pid}'s owner", process.Id);
                }

                found.Add(new SurrogateProcess(process.Id, "dllhost.exe", commandLine, owner, started));
            }
        }

        // Command lines the kernel call could not read are taken from CIM instead;
        // the owner SID stays as it was read.
        if (found.Any(p => p.CommandLine is null))
        {
            // This starts a PowerShell process, so it runs only when at least one command line is
            // still null.
            var byPid = ReadCommandLinesViaCim(logger);
            for (var i = 0; i < found.Count; i++)
            {
                if (found[i].CommandLine is null && byPid.TryGetValue(found[i].Pid, out var cim))
                {
                    // The with-expression builds a new record in place of the old entry. Pids
                    // missing from the CIM output keep a null command line.
                    found[i] = found[i] with { CommandLine = cim };
                }
            }
        }

        return found;
    }

    private static Dictionary<int, string> ReadCommandLinesViaCim(ILogger? logger)
    {
        var result = new Dictionary<int, string>();
        try
        {
            // From a 32-bit process on 64-bit Windows, Sysnative reaches the native System32.
            // Where that path does not exist, plain powershell.exe is resolved through PATH.
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Sysnative", "WindowsPowerShell", "v1.0", "powershell.exe");
            var exe = File.Exists(powershell) ? powershell : "powershell.exe";
            // Each output line is the pid, a tab ([char]9), then the command line. The escaped
            // quotes survive argument parsing as the filter's own quotes.
            var psi = new ProcessStartInfo(exe,
                "-NoProfile -NonInteractive -Command \"Get-CimInstance Win32_Process -Filter \\\"Name='dllhost.exe'\\\" " +
                "| ForEach-Object { [string]$_.ProcessId + [char]9 + $_.CommandLine }\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using var ps = Process.Start(psi);
            if (ps is null)
            {
                return result;
            }

            // Stdout is drained asynchronously before waiting, so a full pipe cannot block the
            // child while WaitForExit runs.
            var output = ps.StandardOutput.ReadToEndAsync();
            // After 30 seconds the child is killed and an empty map is returned, leaving those
            // command lines null.
            if (!ps.WaitForExit(30_000))
            {
                try { ps.Kill(); } catch { /* gone */ }
                return result;
            }

            // Splitting on \n leaves a trailing \r, which Trim removes. For example,
            // "1234\tC:\x.exe /a\r" maps 1234 to "C:\x.exe /a". A line starting with a tab is
            // skipped by tab > 0, and a repeated pid keeps its last line.
            foreach (var line in output.Result.Split('\n'))
            {
                var tab = line.IndexOf('\t');
                if (tab > 0 && int.TryParse(line[..tab].Trim(), out var pid))
                {
                    result[pid] = line[(tab + 1)..].Trim();
                }
            }
        }
        catch (Exception ex)
        {
            // On any exception the map is returned as filled so far, usually empty.
            logger?.LogDebug(ex, "Could not read dllhost command lines through CIM");
        }

        return result;
    }

    /// <summary>
    /// Ends the SDO hosts picked for the given AppId and this process's
    /// account. Returns the processes ended so the caller can log what was
    /// done; when none was ended, a warning is logged.
    /// </summary>
    public static List<SurrogateProcess> EndOwnSurrogates(string appId, ILogger? logger)
    {
        var ended = new List<SurrogateProcess>();
        var own = OwnSid();
        var all = ListDllHosts(logger);
        // Which hosts count as victims, including how a null own SID is treated, is decided
        // entirely by SdoSurrogate.Pick.
        var victims = SdoSurrogate.Pick(all, appId, own);
        foreach (var victim in victims)
        {
            try
            {
                // GetProcessById throws if the pid has exited since it was listed. The catch logs
                // it and moves to the next victim.
                using var process = Process.GetProcessById(victim.Pid);
                process.Kill();
                // The wait's result is ignored, so a victim counts as ended once Kill returns,
                // even if it has not exited within 10 seconds.
                process.WaitForExit(10_000);
                ended.Add(victim);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Could not end Sage's SDO host (dllhost pid {Pid})", victim.Pid);
            }
        }

        // The warning also fires when hosts were picked but every kill failed.
        if (ended.Count == 0)
        {
            logger?.LogWarning(
                "No SDO host (dllhost /Processid:{AppId}) owned by this service's account ({Sid}) was found among {N} dllhost process(es)",
                appId, own ?? "unknown", all.Count);
        }

        return ended;
    }

    private static string? ReadCommandLine(int pid)
    {
        // A zero handle means the process is gone or access was denied.
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
        {
            return null; // the process cannot be opened
        }

        try
        {
            // This first call only probes the required size; its status is ignored. The filled
            // buffer holds the UNICODE_STRING header, and its Buffer pointer points into the same
            // allocation.
            NtQueryInformationProcess(handle, ProcessCommandLineInformation, IntPtr.Zero, 0, out var needed);
            if (needed <= 0)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // Any nonzero NTSTATUS is treated as failure.
                if (NtQueryInformationProcess(handle, ProcessCommandLineInformation, buffer, needed, out _) != 0)
                {
                    return null;
                }

                // For example, a Length of 40 bytes yields 20 characters.
                var us = Marshal.PtrToStructure<UNICODE_STRING>(buffer);
                // Length is bytes; the string uses two of them per char.
                return us.Buffer == IntPtr.Zero ? null : Marshal.PtrToStringUni(us.Buffer, us.Length / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// The process token's user as a SID string, or null when the token
    /// cannot be read.
    /// </summary>
    private static string? ReadOwnerSid(int pid)
    {
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            if (!OpenProcessToken(handle, TOKEN_QUERY, out var token))
            {
                return null;
            }

            try
            {
                // The size probe is expected to fail for lack of a buffer; only needed is used.
                GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out var needed);
                if (needed <= 0)
                {
                    return null;
                }

                var buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!GetTokenInformation(token, TokenUser, buffer, needed, out _))
                    {
                        return null;
                    }

                    // TOKEN_USER begins with SID_AND_ATTRIBUTES, whose first
                    // field is the SID pointer.
                    var sidPtr = Marshal.ReadIntPtr(buffer);
                    // Value is read into a string here, before the finally frees the buffer the
                    // SID pointer points into.
                    return new SecurityIdentifier(sidPtr).Value;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                // The token is closed first, then the process handle, each in its own finally, so
                // both close on every return path.
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
