/*
 * Runs the connector's tray icon, whose tooltip, icon and menu reflect the latest connection
 * status, and whose menu also controls the Windows service named by ServiceName. A five-second
 * timer calls UpdateStatus, which reloads ConnectionStatus into _status and then redraws the
 * tooltip, the icon and the menu. The status window opens with that last loaded snapshot. The
 * service items start, stop or restart the service and wait up to 30 seconds for each state
 * change. At startup a setup wizard is queued if no config file or no valid certificate is found,
 * and the status and configuration windows are kept to one instance each.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using SageConnector.Common.Services;

namespace SageConnector.Tray;

/// <summary>
/// Application context for the tray application.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _contextMenu;
    private readonly System.Windows.Forms.Timer _statusTimer;
    /// <summary>
    /// Null while the window isn't open; OnTrackedFormClosed clears it so that the next request
    /// builds a new form.
    /// </summary>
    private StatusForm? _statusForm;
    private ConfigForm? _configForm;
    private const string ServiceName = "SageConnectorService";

    /// <summary>
    /// Holds an empty status until the first successful load; a failed load leaves the previous
    /// value in place.
    /// </summary>
    private ConnectionStatus _status = new();

    public TrayApplicationContext()
    {
        _contextMenu = new ContextMenuStrip();
        BuildContextMenu();

        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            ContextMenuStrip = _contextMenu,
            Text = "Sage Connector - Loading...",
            Visible = true
        };

        _notifyIcon.DoubleClick += OnShowStatus;

        // Set up timer to refresh status every 5 seconds
        _statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _statusTimer.Tick += OnStatusTimerTick;
        _statusTimer.Start();
        // The check runs once here, and the wizard is queued so that it opens only after the
        // message loop starts pumping.
        if (NeedsSetupWizard())
        {
            // Delay showing wizard until message loop is running
            BeginInvoke(ShowSetupWizard);
        }

        // This immediate update replaces the "Loading..." tooltip without waiting five seconds for
        // the first tick.
        UpdateStatus();
    }
    /// <summary>
    /// Returns true when config.ini is missing from both the application folder and the common
    /// application data folder, when the loaded config reports no valid certificate, or when
    /// loading throws. The application folder copy takes precedence whenever it exists.
    /// </summary>
    private bool NeedsSetupWizard()
    {
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
            if (!File.Exists(configPath))
            {
                configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SageConnector", "config.ini");
            }
            if (!File.Exists(configPath)) return true;

            var config = Common.Config.ConnectorConfig.Load(configPath);

            // No cert → need setup
            if (!config.HasValidCertificate()) return true;

            return false;
        }
        catch
        {
            return true;
        }
    }
    private void ShowSetupWizard()
    {
        using var wizard = new SetupWizardForm();
        wizard.ShowDialog();

        if (wizard.PairingSuccessful)
        {
            _notifyIcon.ShowBalloonTip(5000, "Sage Connector",
                "Setup complete! The connector is now paired.", ToolTipIcon.Info);
        }
    }
    /// <summary>
    /// A deferral helper, not Control.BeginInvoke: a WinForms timer only ticks from a running
    /// message loop, so action runs about 100 ms after the loop starts. The tick stops and disposes
    /// the timer before calling action, so the action runs once.
    /// </summary>
    private void BeginInvoke(Action action)
    {
        var invokeTimer = new System.Windows.Forms.Timer { Interval = 100 };
        invokeTimer.Tick += (s, e) => { invokeTimer.Stop(); invokeTimer.Dispose(); action(); };
        invokeTimer.Start();
    }

    private void BuildContextMenu()
    {
        // The Name values set here are the keys UpdateContextMenu uses to find items, so renaming
        // one quietly stops that item from being updated.
        _contextMenu.Items.Clear();

        var statusItem = new ToolStripMenuItem("Status: Unknown")
        {
            Name = "statusItem",
            Enabled = false
        };
        _contextMenu.Items.Add(statusItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        var startServiceItem = new ToolStripMenuItem("Start Service", null, OnStartService)
        {
            Name = "startServiceItem"
        };
        _contextMenu.Items.Add(startServiceItem);

        var stopServiceItem = new ToolStripMenuItem("Stop Service", null, OnStopService)
        {
            Name = "stopServiceItem"
        };
        _contextMenu.Items.Add(stopServiceItem);

        var restartServiceItem = new ToolStripMenuItem("Restart Service", null, OnRestartService)
        {
            Name = "restartServiceItem"
        };
        _contextMenu.Items.Add(restartServiceItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        _contextMenu.Items.Add(new ToolStripMenuItem("Show Status...", null, OnShowStatus));
        _contextMenu.Items.Add(new ToolStripMenuItem("Configuration...", null, OnShowConfig));
        _contextMenu.Items.Add(new ToolStripMenuItem("Run Setup Wizard...", null, OnRunSetupWizard));
        _contextMenu.Items.Add(new ToolStripMenuItem("View Logs...", null, OnViewLogs));

        _contextMenu.Items.Add(new ToolStripSeparator());

        _contextMenu.Items.Add(new ToolStripMenuItem("Exit", null, OnExit));
    }

    private void OnStatusTimerTick(object? sender, EventArgs e)
    {
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        try
        {
            _status = ConnectionStatus.Load();

            // Update tooltip
            var tooltip = "Sage Connector\n";
            tooltip += $"Server: {(_status.IsConnected ? "Connected" : "Disconnected")}\n";
            tooltip += $"Sage: {(_status.IsSageConnected ? "Connected" : "Disconnected")}";

            if (_status.LastSyncAt.HasValue)
            {
                // LastSyncAt is subtracted from UtcNow, so it is treated as a UTC time.
                var ago = DateTime.UtcNow - _status.LastSyncAt.Value;
                tooltip += $"\nLast sync: {FormatTimeAgo(ago)}";
            }

            // Truncate tooltip to NotifyIcon limit (63 chars)
            if (tooltip.Length > 63)
                tooltip = tooltip.Substring(0, 60) + "...";

            // Example: "Sage Connector\nServer: Connected\nSage: Connected" is 48 characters;
            // adding "\nLast sync: 5m ago" makes 66, so it is cut to the first 60 plus "...",
            // exactly 63.
            _notifyIcon.Text = tooltip;

            // Update icon based on status
            UpdateIcon();

            // Update context menu
            UpdateContextMenu();
        }
        catch (Exception ex)
        {
            // When loading fails, only the tooltip changes; the icon and the menu keep their
            // previous state.
            var errorText = $"Sage Connector - Error: {ex.Message}";
            if (errorText.Length > 63)
                errorText = errorText.Substring(0, 60) + "...";
            _notifyIcon.Text = errorText;
        }
    }

    private void UpdateIcon()
    {
        // Both links up gives the normal icon, exactly one up gives the warning icon, and neither
        // gives the error icon.
        if (_status.IsConnected && _status.IsSageConnected)
        {
            _notifyIcon.Icon = SystemIcons.Application;
        }
        else if (_status.IsConnected || _status.IsSageConnected)
        {
            _notifyIcon.Icon = SystemIcons.Warning;
        }
        else
        {
            _notifyIcon.Icon = SystemIcons.Error;
        }
    }

    private void UpdateContextMenu()
    {
        if (_contextMenu.Items["statusItem"] is ToolStripMenuItem statusItem)
        {
            var statusText = "Status: ";
            if (_status.IsConnected && _status.IsSageConnected)
                statusText += "Connected";
            else if (_status.IsConnected)
                statusText += "Server OK, Sage Disconnected";
            else if (_status.IsSageConnected)
                statusText += "Sage OK, Server Disconnected";
            else
                statusText += "Disconnected";

            statusItem.Text = statusText;
        }

        // Update service control items based on service state
        var isServiceRunning = IsServiceRunning();
        // The service state is queried on every refresh: Start is enabled only when the service
        // isn't running, and Stop and Restart only when it is.
        if (_contextMenu.Items["startServiceItem"] is ToolStripMenuItem startItem)
            startItem.Enabled = !isServiceRunning;
        if (_contextMenu.Items["stopServiceItem"] is ToolStripMenuItem stopItem)
            stopItem.Enabled = isServiceRunning;
        if (_contextMenu.Items["restartServiceItem"] is ToolStripMenuItem restartItem)
            restartItem.Enabled = isServiceRunning;
    }

    /// <summary>
    /// Any exception while creating or querying the controller, for example when the service can't
    /// be found, counts as not running.
    /// </summary>
    private bool IsServiceRunning()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    private void OnStartService(object? sender, EventArgs e)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Start is skipped when the service is already running, so no balloon appears in that
            // case.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                // If the state isn't reached within 30 seconds, WaitForStatus throws, and the
                // catch below shows the message box.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                _notifyIcon.ShowBalloonTip(3000, "Sage Connector", "Service started successfully.", ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to start service: {ex.Message}\n\nYou may need to run as administrator.",
                "Sage Connector", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnStopService(object? sender, EventArgs e)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                _notifyIcon.ShowBalloonTip(3000, "Sage Connector", "Service stopped.", ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to stop service: {ex.Message}\n\nYou may need to run as administrator.",
                "Sage Connector", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnRestartService(object? sender, EventArgs e)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Only a running service is stopped first; the service is then started in every case,
            // so a stopped service is simply started.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            _notifyIcon.ShowBalloonTip(3000, "Sage Connector", "Service restarted successfully.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to restart service: {ex.Message}\n\nYou may need to run as administrator.",
                "Sage Connector", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// If <paramref name="tracked"/> is open, brings it forward; otherwise constructs a new
    /// instance via the supplied factory, registers it for cleanup, and shows it.
    /// </summary>
    private T ShowOrFocus<T>(ref T? tracked, Func<T> create) where T : Form
    {
        // The IsDisposed check covers a form that has closed but is still referenced.
        if (tracked is not null && !tracked.IsDisposed)
        {
            tracked.WindowState = FormWindowState.Normal;
            tracked.BringToFront();
            tracked.Activate();
            return tracked;
        }

        var form = create();
        tracked = form;
        // The handler captures the local form rather than the ref field, which lets
        // OnTrackedFormClosed match it by reference to the right field.
        form.FormClosed += (_, _) => OnTrackedFormClosed(form);
        form.Show();
        return form;
    }

    private void OnTrackedFormClosed(Form form)
    {
        if (ReferenceEquals(_statusForm, form)) _statusForm = null;
        else if (ReferenceEquals(_configForm, form)) _configForm = null;
    }

    private void OnShowStatus(object? sender, EventArgs e)
        => ShowOrFocus(ref _statusForm, () => new StatusForm(_status));

    private void OnShowConfig(object? sender, EventArgs e)
        => ShowOrFocus(ref _configForm, () => new ConfigForm());

    private void OnRunSetupWizard(object? sender, EventArgs e)
    {
        // The menu runs the wizard modally whether or not NeedsSetupWizard would ask for it.
        ShowSetupWizard();
    }

    private void OnViewLogs(object? sender, EventArgs e)
    {
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SageConnector",
            "logs");

        if (Directory.Exists(logDir))
        {
            // Quoting the folder keeps a path that contains spaces as one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{logDir}\"",
                UseShellExecute = true
            });
        }
        else
        {
            MessageBox.Show("Log folder not found.", "Sage Connector", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnExit(object? sender, EventArgs e)
    {
        _statusTimer.Stop();
        // Hiding the icon before exiting removes it from the notification area at once.
        _notifyIcon.Visible = false;
        System.Windows.Forms.Application.Exit();
    }

    /// <summary>
    /// Truncates to whole units below each threshold: 90 seconds gives "1m ago", 90 minutes gives
    /// TotalHours 1.5 and so "1h ago", and 30 hours gives "1d ago". Any span under 60 seconds,
    /// negative spans included, gives "just now".
    /// </summary>
    private static string FormatTimeAgo(TimeSpan timeSpan)
    {
        if (timeSpan.TotalSeconds < 60)
            return "just now";
        if (timeSpan.TotalMinutes < 60)
            return $"{(int)timeSpan.TotalMinutes}m ago";
        if (timeSpan.TotalHours < 24)
            return $"{(int)timeSpan.TotalHours}h ago";
        return $"{(int)timeSpan.TotalDays}d ago";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the timer, the tray icon and the menu created in the constructor.
            _statusTimer.Dispose();
            _notifyIcon.Dispose();
            _contextMenu.Dispose();
        }
        base.Dispose(disposing);
    }
}
