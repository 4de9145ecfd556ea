/*
 * Shows one ConnectionStatus snapshot as a grid of title and value labels, and keeps it current by
 * reloading status every five seconds while the form is open. The constructor builds the labels
 * first and then fills them from the status the caller passed in. Later refreshes come from the
 * timer or the Refresh button; both call ConnectionStatus.Load and pass the result to the same
 * UpdateDisplay method. The timer is stopped and disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SageConnector.Common.Services;

namespace SageConnector.Tray;

/// <summary>
/// Form displaying detailed connection status.
/// </summary>
public class StatusForm : Form
{
    /// <summary>
    /// Snapshot from the caller; UpdateDisplay falls back to it only when called without a status,
    /// which happens once in the constructor.
    /// </summary>
    private readonly ConnectionStatus _status;
    private readonly System.Windows.Forms.Timer _refreshTimer;
    /// <summary>
    /// The value labels start as null! and are assigned through ref by AddLabelRow inside
    /// InitializeComponent, so UpdateDisplay must not run before InitializeComponent.
    /// </summary>
    private Label _lblServerStatus = null!;
    private Label _lblSageStatus = null!;
    private Label _lblServerUrl = null!;
    private Label _lblConnectorId = null!;
    private Label _lblLastConnected = null!;
    private Label _lblLastSync = null!;
    private Label _lblSyncType = null!;
    private Label _lblSuccessCount = null!;
    private Label _lblFailureCount = null!;
    private Label _lblLastError = null!;
    private Label _lblUpdatedAt = null!;

    public StatusForm(ConnectionStatus status)
    {
        _status = status;
        InitializeComponent();
        UpdateDisplay(null);

        // Set up refresh timer
        _refreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        // Each tick loads fresh status instead of reusing _status, so the window follows changes
        // while it stays open.
        _refreshTimer.Tick += (s, e) => UpdateDisplay(ConnectionStatus.Load());
        _refreshTimer.Start();
    }

    private void InitializeComponent()
    {
        Text = "Sage Connector Status";
        Size = new Size(450, 480);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        int padding = 20;
        int labelWidth = 120;
        int valueWidth = 280;
        int rowHeight = 25;
        int y = padding;

        // Status section
        AddLabelRow("Server:", ref _lblServerStatus, ref y, padding, labelWidth, valueWidth, rowHeight);
        AddLabelRow("Sage:", ref _lblSageStatus, ref y, padding, labelWidth, valueWidth, rowHeight);

        y += 10; // Spacer

        // Configuration
        AddLabelRow("Server URL:", ref _lblServerUrl, ref y, padding, labelWidth, valueWidth, rowHeight);
        AddLabelRow("Connector ID:", ref _lblConnectorId, ref y, padding, labelWidth, valueWidth, rowHeight);

        y += 10; // Spacer

        // Timing
        AddLabelRow("Last Connected:", ref _lblLastConnected, ref y, padding, labelWidth, valueWidth, rowHeight);
        AddLabelRow("Last Sync:", ref _lblLastSync, ref y, padding, labelWidth, valueWidth, rowHeight);
        AddLabelRow("Sync Type:", ref _lblSyncType, ref y, padding, labelWidth, valueWidth, rowHeight);

        y += 10; // Spacer

        // Counts
        AddLabelRow("Syncs Succeeded:", ref _lblSuccessCount, ref y, padding, labelWidth, valueWidth, rowHeight);
        AddLabelRow("Syncs Failed:", ref _lblFailureCount, ref y, padding, labelWidth, valueWidth, rowHeight);

        y += 10; // Spacer

        // Error
        var lblErrorTitle = new Label
        {
            Text = "Last Error:",
            Location = new Point(padding, y),
            Size = new Size(labelWidth, rowHeight),
            TextAlign = ContentAlignment.TopLeft
        };
        Controls.Add(lblErrorTitle);

        _lblLastError = new Label
        {
            Location = new Point(padding + labelWidth, y),
            Size = new Size(valueWidth, rowHeight * 2),
            AutoEllipsis = true
        };
        Controls.Add(_lblLastError);
        y += rowHeight * 2 + 5;

        // Updated
        AddLabelRow("Status Updated:", ref _lblUpdatedAt, ref y, padding, labelWidth, valueWidth, rowHeight);

        // Buttons
        y += 20;
        var btnClose = new Button
        {
            Text = "Close",
            Location = new Point(Width - 100 - padding, y),
            Size = new Size(80, 30),
        };
        btnClose.Click += (s, e) => Close();
        Controls.Add(btnClose);

        var btnRefresh = new Button
        {
            Text = "Refresh",
            Location = new Point(Width - 190 - padding, y),
            Size = new Size(80, 30),
        };
        btnRefresh.Click += (s, e) => UpdateDisplay(ConnectionStatus.Load());
        Controls.Add(btnRefresh);
    }

    /// <summary>
    /// Places a title label and a value label at the same y, returns the value label through the
    /// ref field and moves y down one row. With padding 20 and rowHeight 25, the first two rows sit
    /// at y 20 and 45, which leaves y at 70.
    /// </summary>
    private void AddLabelRow(string title, ref Label valueLabel, ref int y, int padding, int labelWidth, int valueWidth, int rowHeight)
    {
        var lblTitle = new Label
        {
            Text = title,
            Location = new Point(padding, y),
            Size = new Size(labelWidth, rowHeight),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(lblTitle);

        valueLabel = new Label
        {
            Location = new Point(padding + labelWidth, y),
            Size = new Size(valueWidth, rowHeight),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(valueLabel);

        y += rowHeight;
    }

    private void UpdateDisplay(ConnectionStatus? status = null)
    {
        // A null argument means no fresh load was passed, so the constructor snapshot is used.
        status ??= _status;

        // Status
        _lblServerStatus.Text = status.IsConnected ? "✓ Connected" : "✗ Disconnected";
        _lblServerStatus.ForeColor = status.IsConnected ? Color.Green : Color.Red;

        _lblSageStatus.Text = status.IsSageConnected ? "✓ Connected" : "✗ Disconnected";
        _lblSageStatus.ForeColor = status.IsSageConnected ? Color.Green : Color.Red;

        // Config
        _lblServerUrl.Text = string.IsNullOrEmpty(status.ServerUrl) ? "-" : status.ServerUrl;
        _lblConnectorId.Text = string.IsNullOrEmpty(status.ConnectorId) ? "-" : status.ConnectorId;

        // Timing
        _lblLastConnected.Text = status.LastConnectedAt?.ToLocalTime().ToString("g") ?? "-";
        _lblLastSync.Text = status.LastSyncAt?.ToLocalTime().ToString("g") ?? "-";
        _lblSyncType.Text = string.IsNullOrEmpty(status.LastSyncType) ? "-" : status.LastSyncType;

        // Counts
        _lblSuccessCount.Text = status.SyncSuccessCount.ToString();
        _lblSuccessCount.ForeColor = status.SyncSuccessCount > 0 ? Color.Green : Color.Black;

        _lblFailureCount.Text = status.SyncFailureCount.ToString();
        _lblFailureCount.ForeColor = status.SyncFailureCount > 0 ? Color.Red : Color.Black;

        // Error
        if (!string.IsNullOrEmpty(status.LastError))
        {
            // When LastErrorAt is null, the text starts with ": " and is followed by the message.
            _lblLastError.Text = $"{status.LastErrorAt?.ToLocalTime().ToString("g") ?? ""}: {status.LastError}";
            _lblLastError.ForeColor = Color.Red;
        }
        else
        {
            _lblLastError.Text = "None";
            _lblLastError.ForeColor = Color.Green;
        }

        // Updated
        _lblUpdatedAt.Text = status.UpdatedAt.ToLocalTime().ToString("g");
        // Past the two-minute window the age note is appended and the text turns orange. Otherwise
        // the colour is reset to black so that an earlier stale state doesn't linger.
        if (status.IsStale(TimeSpan.FromMinutes(2)))
        {
            _lblUpdatedAt.Text += " (stale - service may not be running)";
            _lblUpdatedAt.ForeColor = Color.Orange;
        }
        else
        {
            _lblUpdatedAt.ForeColor = Color.Black;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer on close keeps later ticks from writing to the labels of a closed
        // form.
        _refreshTimer.Stop();
        _refreshTimer.Dispose();
        base.OnFormClosed(e);
    }
}
