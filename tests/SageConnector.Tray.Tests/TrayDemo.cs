using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SageConnector.Tray.Tests;

/// <summary>
/// The tray as its user runs it under Mono: the built program (copied beside these tests, with the
/// stand-in engine) against a demo company made by stubs/sage/make-company.sh, whose config.ini
/// the modes are given with --config; and the backend stand-in (stubs/backend) on a free port.
/// </summary>
public sealed class TrayDemo : IDisposable
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string? name);

    public const string Dsn = "SageLine50v34";

    private Process? _backend;
    private Process? _xvfb;

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "traydemo-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string ConfigPath => Path.Combine(Dir, "program", "config.ini");

    public TrayDemo()
    {
        Run("bash", Path.Combine(RepoRoot, "stubs", "sage", "make-company.sh"), Path.Combine(Dir, "company"), Path.Combine(Dir, "program"), Dsn);
        // unixODBC reads the process environment, which Environment.SetEnvironmentVariable leaves alone.
        setenv("ODBCINI", Path.Combine(Dir, "company", "odbc.ini"), 1);
    }

    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>Runs the tray program with a mode and this company's config; its exit code and console output.</summary>
    public (int Exit, string Output) Tray(string mode)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SageConnector.Tray.exe");
        using var p = Process.Start(Info("mono", exe, mode, "--config", ConfigPath))!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>The backend stand-in's address, started on first use.</summary>
    public string Backend()
    {
        if (_backend != null) return BackendUrl!;
        _backend = Process.Start(Info("node", Path.Combine(RepoRoot, "stubs", "backend", "server.js"), "--port=0", "--data=" + Path.Combine(Dir, "backend")))!;
        var ready = new TaskCompletionSource<string>();
        _backend.OutputDataReceived += (_, e) =>
        {
            var m = e.Data == null ? null : Regex.Match(e.Data, @"http://127\.0\.0\.1:\d+");
            if (m is { Success: true }) ready.TrySetResult(m.Value);
        };
        _backend.BeginOutputReadLine();
        return BackendUrl = ready.Task.Wait(TimeSpan.FromSeconds(20)) ? ready.Task.Result : throw new InvalidOperationException("backend stand-in did not start");
    }

    private string? BackendUrl { get; set; }

    /// <summary>An X display for the tray's windows: DISPLAY when set, else an Xvfb started on first use.</summary>
    public void Display()
    {
        if (_xvfb != null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        _xvfb = Process.Start(Info("Xvfb", "-displayfd", "1", "-screen", "0", "1024x768x24"))!;
        setenv("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine(), 1);
        // A client held open from the start: without it, Mono's first window on a loaded machine at times can't open the display.
        while (XOpenDisplay(null) == IntPtr.Zero && !_xvfb.HasExited) { }
    }

    public static string Run(string file, params string[] args)
    {
        using var p = Process.Start(Info(file, args))!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error}{output}");
        return output;
    }

    private static ProcessStartInfo Info(string file, params string[] args) => new(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
    {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true
    };

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "SageConnector.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("SageConnector.sln not found above the test folder");
    }

    public void Dispose()
    {
        try { _backend?.Kill(); } catch (Exception) { }
        // SIGTERM, not Kill's SIGKILL: Xvfb then removes its socket, which a next run's Xvfb would take over and fail on.
        if (_xvfb != null) try { Run("kill", _xvfb.Id.ToString()); _xvfb.WaitForExit(10000); } catch (Exception) { }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
