/*
 * Shows a four-tab dialog for editing the connector's settings file and writes the edited values
 * back to that same file. The constructor first chooses one config path, loads it into _config,
 * builds every control, and only then copies _config into the controls. The Sage and printer test
 * handlers each build their own ConnectorConfig from the current field values, so they can check
 * unsaved input without touching _config. Only OnSave copies the controls back into _config and
 * writes it to disk. All handlers run on the UI thread, including the code after each await in the
 * async printer handlers.
 */
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Tray;

/// <summary>
/// Configuration dialog for the Sage Connector.
/// </summary>
public class ConfigForm : Form
{
    // Cloud Connection
    private TextBox _txtWebSocketUrl = null!;
    private TextBox _txtConnectorId = null!;
    /// <summary>
    /// Read-only, so its text is set only by LoadConfig or by the Browse dialog.
    /// UpdateCertificateStatus reads its text back whenever either one changes it.
    /// </summary>
    private TextBox _txtCertificatePath = null!;
    /// <summary>
    /// Masked input. OnSave stores it exactly as typed, without Trim.
    /// </summary>
    private TextBox _txtPin = null!;

    // Sage Settings
    private TextBox _txtSageDataPath = null!;
    private TextBox _txtSageUsername = null!;
    /// <summary>
    /// Masked like the PIN and also saved without Trim, while the other Sage text fields are
    /// trimmed on save.
    /// </summary>
    private TextBox _txtSagePassword = null!;
    private TextBox _txtSageOdbcDsn = null!;

    // Sync Settings
    private NumericUpDown _numIdPollInterval = null!;
    /// <summary>
    /// The Minimum/Maximum ranges of these three spinners are repeated in the Math.Clamp calls in
    /// LoadConfig. The two places must be changed together, or loading a stored value could land
    /// outside a spinner's range.
    /// </summary>
    private NumericUpDown _numModifiedPollInterval = null!;
    private NumericUpDown _numReconnectDelay = null!;
    private CheckBox _chkSyncProducts = null!;
    private CheckBox _chkSyncPurchaseOrders = null!;
    private CheckBox _chkSyncSalesOrders = null!;
    private CheckBox _chkSyncSuppliers = null!;
    private CheckBox _chkSyncCustomers = null!;
    private CheckBox _chkSyncNominalAccounts = null!;
    private CheckBox _chkSyncInvoices = null!;
    private CheckBox _chkSyncTransactions = null!;
    private CheckBox _chkSyncCustomerPrices = null!;

    // Certificate status
    private Label _lblCertStatus = null!;

    // Printer Settings
    private CheckBox _chkPrinterEnabled = null!;
    /// <summary>
    /// Both printer test handlers read this box directly, so they use whatever IP is typed, even if
    /// it is unsaved.
    /// </summary>
    private TextBox _txtPrinterIp = null!;
    private NumericUpDown _numPrinterPort = null!;
    private Label _lblPrinterTestStatus = null!;
    /// <summary>
    /// Holds the four status labels that OnQueryPrinterStatus resets at the start of each query and
    /// then fills.
    /// </summary>
    private GroupBox _grpPrinterStatus = null!;
    private Label _lblStatusOnline = null!;
    private Label _lblStatusMedia = null!;
    private Label _lblStatusModel = null!;
    private Label _lblStatusErrors = null!;
    /// <summary>
    /// Disabled for the length of a query and re-enabled in its finally block, so clicks cannot
    /// start overlapping queries.
    /// </summary>
    private Button _btnRefreshStatus = null!;

    /// <summary>
    /// Loaded once in the constructor and changed only by OnSave. The test handlers never write to
    /// it.
    /// </summary>
    private ConnectorConfig _config = null!;
    /// <summary>
    /// Chosen once in the constructor. It is used for loading, for saving, and as the base folder
    /// for relative certificate paths.
    /// </summary>
    private readonly string _configPath;

    public ConfigForm()
    {
        // The first choice is a config.ini next to the running executable.
        _configPath = Path.Combine(AppContext.BaseDirectory, "config.ini");

        // If no file exists beside the executable, the
        // CommonApplicationData\SageConnector\config.ini path is used instead. It is used whether
        // or not a file exists there, and OnSave creates its folder when saving.
        if (!File.Exists(_configPath))
        {
            _configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SageConnector", "config.ini");
        }

        // Must be loaded before LoadConfig runs, because LoadConfig reads every value from this
        // object.
        _config = ConnectorConfig.Load(_configPath);

        // Builds the controls first. The control fields are null until the Create*Tab methods run,
        // so LoadConfig cannot be called before this.
        InitializeComponent();
        LoadConfig();
    }

    private void InitializeComponent()
    {
        Text = "Sage Connector Configuration";
        Size = new Size(550, 680);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var tabControl = new TabControl { Dock = DockStyle.Fill };

        // Cloud Connection Tab
        var tabCloud = new TabPage("Cloud Connection");
        CreateCloudTab(tabCloud);
        tabControl.TabPages.Add(tabCloud);

        // Sage Settings Tab
        var tabSage = new TabPage("Sage Settings");
        CreateSageTab(tabSage);
        tabControl.TabPages.Add(tabSage);

        // Sync Settings Tab
        var tabSync = new TabPage("Sync Settings");
        CreateSyncTab(tabSync);
        tabControl.TabPages.Add(tabSync);

        // Printer Tab
        var tabPrinter = new TabPage("Printer");
        CreatePrinterTab(tabPrinter);
        tabControl.TabPages.Add(tabPrinter);

        // Layout
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 50) };
        tabControl.Dock = DockStyle.Fill;
        panel.Controls.Add(tabControl);
        Controls.Add(panel);

        // Buttons
        var btnSave = new Button
        {
            Text = "Save",
            Location = new Point(Width - 200, Height - 80),
            Size = new Size(80, 30)
        };
        btnSave.Click += OnSave;
        Controls.Add(btnSave);

        var btnCancel = new Button
        {
            Text = "Cancel",
            Location = new Point(Width - 110, Height - 80),
            Size = new Size(80, 30)
        };
        btnCancel.Click += (s, e) => Close();
        Controls.Add(btnCancel);
        // The panel was added first, so it stood in front and covered the buttons.
        panel.SendToBack();
    }

    /// <summary>
    /// Lays out controls with a running y cursor. Input rows advance 35 px, grey hint rows advance
    /// 30 or 40 px, and inputs start at labelX + inputX = 145 px.
    /// </summary>
    private void CreateCloudTab(TabPage tab)
    {
        int y = 20;
        int labelX = 15;
        int inputX = 130;
        int inputWidth = 350;

        // Server URL
        tab.Controls.Add(new Label { Text = "Server URL:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        // The Save button rejects an empty Server URL, so this is the one required field.
        _txtWebSocketUrl = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(inputWidth, 23) };
        tab.Controls.Add(_txtWebSocketUrl);
        y += 35;
        tab.Controls.Add(new Label
        {
            Text = "e.g., wss://inventory.example.com/ws/sage",
            Location = new Point(labelX + inputX, y),
            Size = new Size(inputWidth, 20),
            ForeColor = Color.Gray,
            Font = new Font(Font.FontFamily, 8)
        });
        y += 30;

        // Connector ID
        tab.Controls.Add(new Label { Text = "Connector ID:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _txtConnectorId = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(200, 23) };
        tab.Controls.Add(_txtConnectorId);
        y += 35;
        tab.Controls.Add(new Label
        {
            Text = "Leave blank to use machine name",
            Location = new Point(labelX + inputX, y),
            Size = new Size(inputWidth, 20),
            ForeColor = Color.Gray,
            Font = new Font(Font.FontFamily, 8)
        });
        y += 40;

        // Certificate Group
        var grpCert = new GroupBox
        {
            Text = "Certificate Authentication",
            Location = new Point(labelX, y),
            Size = new Size(inputWidth + inputX, 150)
        };

        // gy is measured inside the group box, not the tab, so it starts again at 25.
        int gy = 25;
        grpCert.Controls.Add(new Label { Text = "Certificate File:", Location = new Point(10, gy + 3), Size = new Size(100, 20) });
        // Not trimmed or checked here. UpdateCertificateStatus resolves and validates the path
        // whenever it changes.
        _txtCertificatePath = new TextBox { Location = new Point(115, gy), Size = new Size(250, 23), ReadOnly = true };
        grpCert.Controls.Add(_txtCertificatePath);

        var btnBrowseCert = new Button { Text = "Browse...", Location = new Point(370, gy - 1), Size = new Size(75, 25) };
        btnBrowseCert.Click += OnBrowseCertificate;
        grpCert.Controls.Add(btnBrowseCert);
        gy += 35;

        _lblCertStatus = new Label { Location = new Point(115, gy), Size = new Size(330, 40), ForeColor = Color.Gray };
        grpCert.Controls.Add(_lblCertStatus);
        gy += 45;

        grpCert.Controls.Add(new Label { Text = "PIN (optional):", Location = new Point(10, gy + 3), Size = new Size(100, 20) });
        // An empty PIN is allowed, and it is saved as an empty string.
        _txtPin = new TextBox { Location = new Point(115, gy), Size = new Size(150, 23), UseSystemPasswordChar = true };
        grpCert.Controls.Add(_txtPin);

        tab.Controls.Add(grpCert);
    }

    /// <summary>
    /// Same running-y layout as the Cloud tab. The Browse button sits 5 px to the right of the 280
    /// px data-path box (145 + 285 = 430).
    /// </summary>
    private void CreateSageTab(TabPage tab)
    {
        int y = 20;
        int labelX = 15;
        int inputX = 130;

        tab.Controls.Add(new Label { Text = "Sage Data Path:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _txtSageDataPath = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(280, 23) };
        tab.Controls.Add(_txtSageDataPath);

        var btnBrowse = new Button { Text = "...", Location = new Point(labelX + inputX + 285, y - 1), Size = new Size(30, 25) };
        btnBrowse.Click += OnBrowseDataPath;
        tab.Controls.Add(btnBrowse);
        y += 35;

        tab.Controls.Add(new Label { Text = "ODBC DSN:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _txtSageOdbcDsn = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(200, 23) };
        tab.Controls.Add(_txtSageOdbcDsn);
        y += 35;

        tab.Controls.Add(new Label { Text = "Username:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _txtSageUsername = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(200, 23) };
        tab.Controls.Add(_txtSageUsername);
        y += 35;

        tab.Controls.Add(new Label { Text = "Password:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _txtSagePassword = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(200, 23), UseSystemPasswordChar = true };
        tab.Controls.Add(_txtSagePassword);
        y += 50;

        // Auto-detect button
        var btnAutoDetect = new Button
        {
            Text = "Auto-Detect Sage",
            Location = new Point(labelX, y),
            Size = new Size(130, 30)
        };
        btnAutoDetect.Click += OnAutoDetectSage;
        tab.Controls.Add(btnAutoDetect);

        // Test connection button
        var btnTest = new Button
        {
            Text = "Test Connection",
            Location = new Point(labelX + 140, y),
            Size = new Size(120, 30)
        };
        btnTest.Click += OnTestSageConnection;
        tab.Controls.Add(btnTest);
    }

    /// <summary>
    /// Fills the data-path and ODBC DSN boxes from the detection service and reports what it found.
    /// Nothing is written to disk until Save.
    /// </summary>
    private void OnAutoDetectSage(object? sender, EventArgs e)
    {
        try
        {
            // The wait cursor is reset before any message box, both on the normal path and in the
            // catch.
            Cursor = Cursors.WaitCursor;

            var detector = new SageDetectionService(null);
            var installation = detector.DetectSageInstallation();

            Cursor = Cursors.Default;

            // A null result and a result with IsDetected false get the same message. In both cases
            // the fields are left as they were.
            if (installation == null || !installation.IsDetected)
            {
                MessageBox.Show(
                    "Sage 50 Accounts was not detected on this machine.\n\n" +
                    "Please ensure Sage is installed and try again, or enter the settings manually.",
                    "Auto-Detect",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Populate the fields with detected values
            if (!string.IsNullOrEmpty(installation.PrimaryDataPath))
            {
                // Only non-empty detected values replace what is typed. The username and password
                // boxes are never changed by auto-detect.
                _txtSageDataPath.Text = installation.PrimaryDataPath;
            }

            if (!string.IsNullOrEmpty(installation.OdbcDsn))
            {
                _txtSageOdbcDsn.Text = installation.OdbcDsn;
            }

            // Show detailed results
            var message = "Sage 50 Accounts detected!\n\n";
            message += installation.Summary + "\n\n";

            // The extra note appears only when more than one path was found. For example, a count
            // of 3 adds "Found 3 data paths."
            if (installation.DataPaths.Count > 1)
            {
                message += $"Found {installation.DataPaths.Count} data paths.\n" +
                           "The most recent path has been selected.\n\n";
            }

            if (installation.RequiresSdoKey)
            {
                message += "Note: This version may require an SDO developer key.\n";
            }

            MessageBox.Show(message, "Auto-Detect", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Reset here too, because an exception thrown by the detector skips the reset in the
            // try block.
            Cursor = Cursors.Default;
            MessageBox.Show(
                "Error during auto-detection:\n\n" + ex.Message,
                "Auto-Detect",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Same layout pattern as the other tabs, with a wider label column (180 px) to fit the longer
    /// interval labels.
    /// </summary>
    private void CreateSyncTab(TabPage tab)
    {
        int y = 20;
        int labelX = 15;
        int inputX = 180;

        // Poll intervals
        tab.Controls.Add(new Label { Text = "ID Poll Interval (seconds):", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        // The Value set here is only a starting value. LoadConfig overwrites it with the clamped
        // stored setting.
        _numIdPollInterval = new NumericUpDown { Location = new Point(labelX + inputX, y), Size = new Size(80, 23), Minimum = 5, Maximum = 300, Value = 10 };
        tab.Controls.Add(_numIdPollInterval);
        y += 35;

        tab.Controls.Add(new Label { Text = "Modified Poll Interval (seconds):", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _numModifiedPollInterval = new NumericUpDown { Location = new Point(labelX + inputX, y), Size = new Size(80, 23), Minimum = 30, Maximum = 3600, Value = 60 };
        tab.Controls.Add(_numModifiedPollInterval);
        y += 35;

        tab.Controls.Add(new Label { Text = "Reconnect Delay (seconds):", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _numReconnectDelay = new NumericUpDown { Location = new Point(labelX + inputX, y), Size = new Size(80, 23), Minimum = 5, Maximum = 300, Value = 30 };
        tab.Controls.Add(_numReconnectDelay);
        y += 50;

        // What to sync group
        var grpSync = new GroupBox { Text = "Data Types to Sync", Location = new Point(labelX, y), Size = new Size(300, 300) };
        int gy = 25;

        // Nine checkboxes spaced 30 px apart from gy 25, so the last one sits at 265, inside the
        // 300 px group. Their Checked defaults are replaced by LoadConfig.
        _chkSyncProducts = new CheckBox { Text = "Products / Stock Items", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncProducts);
        gy += 30;

        _chkSyncPurchaseOrders = new CheckBox { Text = "Purchase Orders", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncPurchaseOrders);
        gy += 30;

        _chkSyncSalesOrders = new CheckBox { Text = "Sales Orders", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncSalesOrders);
        gy += 30;

        _chkSyncSuppliers = new CheckBox { Text = "Suppliers", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncSuppliers);
        gy += 30;

        _chkSyncCustomers = new CheckBox { Text = "Customers", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncCustomers);
        gy += 30;

        _chkSyncNominalAccounts = new CheckBox { Text = "Nominal Ledger", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncNominalAccounts);
        gy += 30;

        _chkSyncInvoices = new CheckBox { Text = "Invoices", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncInvoices);
        gy += 30;

        _chkSyncTransactions = new CheckBox { Text = "Transactions", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncTransactions);
        gy += 30;

        _chkSyncCustomerPrices = new CheckBox { Text = "Customer Prices", Location = new Point(15, gy), Size = new Size(200, 25), Checked = true };
        grpSync.Controls.Add(_chkSyncCustomerPrices);

        tab.Controls.Add(grpSync);
    }

    /// <summary>
    /// Builds the printer toggle, address fields, test button and status group. The enable checkbox
    /// does not gate either test button.
    /// </summary>
    private void CreatePrinterTab(TabPage tab)
    {
        int y = 20;
        int labelX = 15;
        int inputX = 130;

        // Enable toggle
        _chkPrinterEnabled = new CheckBox
        {
            Text = "Enable Label Printer",
            Location = new Point(labelX, y),
            Size = new Size(200, 25)
        };
        tab.Controls.Add(_chkPrinterEnabled);
        y += 40;

        // Printer IP
        tab.Controls.Add(new Label { Text = "Printer IP:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        _txtPrinterIp = new TextBox { Location = new Point(labelX + inputX, y), Size = new Size(200, 23) };
        tab.Controls.Add(_txtPrinterIp);
        y += 35;

        tab.Controls.Add(new Label
        {
            Text = "e.g. 192.168.1.100",
            Location = new Point(labelX + inputX, y),
            Size = new Size(200, 20),
            ForeColor = Color.Gray,
            Font = new Font(Font.FontFamily, 8)
        });
        y += 30;

        // Port
        tab.Controls.Add(new Label { Text = "Port:", Location = new Point(labelX, y + 3), Size = new Size(inputX, 20) });
        // Covers the full TCP port range. The default of 9100 is replaced by the clamped stored
        // port in LoadConfig.
        _numPrinterPort = new NumericUpDown { Location = new Point(labelX + inputX, y), Size = new Size(80, 23), Minimum = 1, Maximum = 65535, Value = 9100 };
        tab.Controls.Add(_numPrinterPort);
        y += 50;

        // Test Connection button
        var btnTest = new Button { Text = "Test Connection", Location = new Point(labelX, y), Size = new Size(130, 30) };
        btnTest.Click += OnTestPrinterConnection;
        tab.Controls.Add(btnTest);

        _lblPrinterTestStatus = new Label
        {
            Location = new Point(labelX + 140, y + 5),
            Size = new Size(300, 20),
            Text = ""
        };
        tab.Controls.Add(_lblPrinterTestStatus);
        y += 50;

        // Printer Status group
        _grpPrinterStatus = new GroupBox { Text = "Printer Status", Location = new Point(labelX, y), Size = new Size(480, 170) };
        int gy = 25;

        // Placeholder text. OnQueryPrinterStatus replaces it on each query.
        _lblStatusOnline = new Label { Text = "Status: Not queried", Location = new Point(15, gy), Size = new Size(440, 20), ForeColor = Color.Gray };
        _grpPrinterStatus.Controls.Add(_lblStatusOnline);
        gy += 25;

        _lblStatusModel = new Label { Text = "Model: —", Location = new Point(15, gy), Size = new Size(440, 20), ForeColor = Color.Gray };
        _grpPrinterStatus.Controls.Add(_lblStatusModel);
        gy += 25;

        _lblStatusMedia = new Label { Text = "Media: —", Location = new Point(15, gy), Size = new Size(440, 20), ForeColor = Color.Gray };
        _grpPrinterStatus.Controls.Add(_lblStatusMedia);
        gy += 25;

        _lblStatusErrors = new Label { Text = "", Location = new Point(15, gy), Size = new Size(440, 40), ForeColor = Color.Gray };
        _grpPrinterStatus.Controls.Add(_lblStatusErrors);
        gy += 45;

        _btnRefreshStatus = new Button { Text = "Query Printer Status", Location = new Point(15, gy), Size = new Size(150, 28) };
        _btnRefreshStatus.Click += OnQueryPrinterStatus;
        _grpPrinterStatus.Controls.Add(_btnRefreshStatus);

        tab.Controls.Add(_grpPrinterStatus);
    }

    /// <summary>
    /// Checks only that a TCP connection can be opened to the typed IP and port. It sends nothing
    /// and does not disable its button while running.
    /// </summary>
    private async void OnTestPrinterConnection(object? sender, EventArgs e)
    {
        var ip = _txtPrinterIp.Text.Trim();
        var port = (int)_numPrinterPort.Value;

        // Checked after Trim, so an IP made only of spaces counts as empty.
        if (string.IsNullOrWhiteSpace(ip))
        {
            _lblPrinterTestStatus.Text = "Enter a printer IP first";
            _lblPrinterTestStatus.ForeColor = Color.Red;
            return;
        }

        _lblPrinterTestStatus.Text = "Testing...";
        _lblPrinterTestStatus.ForeColor = Color.Gray;

        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // Gives the connect attempt a 5-second limit. When the token fires, ConnectAsync
            // throws OperationCanceledException.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(ip, port, cts.Token);
            // Runs after the await on the UI thread, so it can set the label directly.
            _lblPrinterTestStatus.Text = "Connected!";
            _lblPrinterTestStatus.ForeColor = Color.Green;
        }
        catch (OperationCanceledException)
        {
            // This catch must come before the general Exception catch, both because C# requires
            // the more specific type first and so a timeout is reported apart from other socket
            // errors.
            _lblPrinterTestStatus.Text = "Connection timed out";
            _lblPrinterTestStatus.ForeColor = Color.Red;
        }
        catch (Exception ex)
        {
            _lblPrinterTestStatus.Text = $"Failed: {ex.Message}";
            _lblPrinterTestStatus.ForeColor = Color.Red;
        }
    }

    /// <summary>
    /// Queries the printer through PrinterService using the current, possibly unsaved, IP and port.
    /// It then writes online state, model, media and warnings into the status group.
    /// </summary>
    private async void OnQueryPrinterStatus(object? sender, EventArgs e)
    {
        var ip = _txtPrinterIp.Text.Trim();

        if (string.IsNullOrWhiteSpace(ip))
        {
            _lblStatusOnline.Text = "Status: Enter a printer IP first";
            _lblStatusOnline.ForeColor = Color.Red;
            return;
        }

        // Clears the last result before the await, so a failed query never leaves an old model or
        // media line visible.
        _btnRefreshStatus.Enabled = false;
        _lblStatusOnline.Text = "Status: Querying...";
        _lblStatusOnline.ForeColor = Color.Gray;
        _lblStatusModel.Text = "Model: —";
        _lblStatusMedia.Text = "Media: —";
        _lblStatusErrors.Text = "";

        try
        {
            // Create a temporary config with the current UI values
            var tempConfig = new ConnectorConfig
            {
                PrinterIp = ip,
                PrinterPort = (int)_numPrinterPort.Value,
                PrinterEnabled = true
            };

            // Uses a throwaway config built from only the printer fields, with PrinterEnabled
            // forced to true, so _config is never changed here.
            var printerService = new PrinterService(tempConfig, null);
            var status = await printerService.QueryPrinterStatusAsync();

            if (status.Online)
            {
                _lblStatusOnline.Text = "Status: ONLINE";
                _lblStatusOnline.ForeColor = Color.Green;

                // For example, an empty ModelName, Firmware "V1" and Dpi 203 give "Model: Unknown
                // (FW: V1)  203 DPI". A Dpi of 0 leaves the DPI part off.
                var modelInfo = !string.IsNullOrEmpty(status.ModelName) ? status.ModelName : "Unknown";
                if (!string.IsNullOrEmpty(status.Firmware)) modelInfo += $"  (FW: {status.Firmware})";
                if (status.Dpi > 0) modelInfo += $"  {status.Dpi} DPI";
                _lblStatusModel.Text = $"Model: {modelInfo}";
                _lblStatusModel.ForeColor = Color.Black;

                // Both dimensions must be positive. For example, 50 and 25 with no MediaType show
                // "Media: 50 x 25 mm", while a zero in either one shows the no-media text.
                if (status.LabelWidthMm > 0 && status.LabelHeightMm > 0)
                {
                    var mediaInfo = !string.IsNullOrEmpty(status.MediaType) ? $" ({status.MediaType})" : "";
                    _lblStatusMedia.Text = $"Media: {status.LabelWidthMm} x {status.LabelHeightMm} mm{mediaInfo}";
                    _lblStatusMedia.ForeColor = Color.Black;
                }
                else
                {
                    _lblStatusMedia.Text = "Media: No media detected";
                    _lblStatusMedia.ForeColor = Color.DarkOrange;
                }

                // Show warnings
                var warnings = new List<string>();
                // Flags are listed in a fixed order. For example, PaperOut and Paused together
                // show "Warnings: PAPER OUT, PAUSED".
                if (status.PaperOut) warnings.Add("PAPER OUT");
                if (status.RibbonOut) warnings.Add("RIBBON OUT");
                if (status.HeadOpen) warnings.Add("HEAD OPEN");
                if (status.Paused) warnings.Add("PAUSED");

                if (warnings.Count > 0)
                {
                    _lblStatusErrors.Text = $"Warnings: {string.Join(", ", warnings)}";
                    _lblStatusErrors.ForeColor = Color.Red;
                }
                else
                {
                    _lblStatusErrors.Text = "No errors or warnings";
                    _lblStatusErrors.ForeColor = Color.Green;
                }
            }
            else
            {
                _lblStatusOnline.Text = "Status: OFFLINE";
                _lblStatusOnline.ForeColor = Color.Red;
                _lblStatusModel.Text = "Model: —";
                _lblStatusModel.ForeColor = Color.Gray;
                _lblStatusMedia.Text = "Media: —";
                _lblStatusMedia.ForeColor = Color.Gray;
                // Falls back to "Could not connect" when the service gives no ErrorMessage.
                _lblStatusErrors.Text = status.ErrorMessage ?? "Could not connect";
                _lblStatusErrors.ForeColor = Color.Red;
            }
        }
        catch (Exception ex)
        {
            // On an exception, the model and media labels keep the "—" text set before the try.
            _lblStatusOnline.Text = "Status: ERROR";
            _lblStatusOnline.ForeColor = Color.Red;
            _lblStatusErrors.Text = ex.Message;
            _lblStatusErrors.ForeColor = Color.Red;
        }
        finally
        {
            // Runs on every path, so the button cannot stay disabled after a failure.
            _btnRefreshStatus.Enabled = true;
        }
    }

    /// <summary>
    /// Copies every _config value into its control. It must run after InitializeComponent.
    /// </summary>
    private void LoadConfig()
    {
        _txtWebSocketUrl.Text = _config.WebSocketUrl;
        _txtConnectorId.Text = _config.ConnectorId;
        _txtCertificatePath.Text = _config.CertificatePath;
        _txtPin.Text = _config.Pin;
        _txtSageDataPath.Text = _config.SageDataPath;
        _txtSageUsername.Text = _config.SageUsername;
        _txtSagePassword.Text = _config.SagePassword;
        _txtSageOdbcDsn.Text = _config.SageOdbcDsn;
        // Setting NumericUpDown.Value outside its Minimum/Maximum throws
        // ArgumentOutOfRangeException, so stored values are clamped first. For example, a stored 2
        // shows as 5 and 5000 shows as 300.
        _numIdPollInterval.Value = Math.Clamp(_config.IdPollIntervalSeconds, 5, 300);
        _numModifiedPollInterval.Value = Math.Clamp(_config.ModifiedPollIntervalSeconds, 30, 3600);
        _numReconnectDelay.Value = Math.Clamp(_config.ReconnectDelaySeconds, 5, 300);
        _chkSyncProducts.Checked = _config.SyncProducts;
        _chkSyncPurchaseOrders.Checked = _config.SyncPurchaseOrders;
        _chkSyncSalesOrders.Checked = _config.SyncSalesOrders;
        _chkSyncSuppliers.Checked = _config.SyncSuppliers;
        _chkSyncCustomers.Checked = _config.SyncCustomers;
        _chkSyncNominalAccounts.Checked = _config.SyncNominalAccounts;
        _chkSyncInvoices.Checked = _config.SyncInvoices;
        _chkSyncTransactions.Checked = _config.SyncTransactions;
        _chkSyncCustomerPrices.Checked = _config.SyncCustomerPrices;

        // Printer Settings
        _chkPrinterEnabled.Checked = _config.PrinterEnabled;
        _txtPrinterIp.Text = _config.PrinterIp;
        _numPrinterPort.Value = Math.Clamp(_config.PrinterPort, 1, 65535);

        // Runs last, because it reads the certificate path box filled above.
        UpdateCertificateStatus();
    }

    private void UpdateCertificateStatus()
    {
        // An empty path is treated as not configured rather than as an error.
        if (string.IsNullOrEmpty(_txtCertificatePath.Text))
        {
            _lblCertStatus.Text = "No certificate configured";
            _lblCertStatus.ForeColor = Color.Gray;
            return;
        }

        var certPath = _txtCertificatePath.Text;
        // A relative path is resolved against the folder holding config.ini, not the working
        // directory. For example, certs\client.pfx becomes <config folder>\certs\client.pfx.
        if (!Path.IsPathRooted(certPath))
        {
            certPath = Path.Combine(Path.GetDirectoryName(_configPath) ?? "", certPath);
        }

        // The existence check comes before any load attempt, so a missing file gets its own
        // message.
        if (!File.Exists(certPath))
        {
            _lblCertStatus.Text = "Certificate file not found";
            _lblCertStatus.ForeColor = Color.Red;
            return;
        }

        try
        {
            var auth = new CertificateAuth(null);
            // A failed load is reported through the false return and LoadError. Exceptions are
            // handled by the catch below.
            if (auth.LoadFromFile(certPath, null))
            {
                var info = auth.GetInfo();
                // If the load succeeds but GetInfo returns null, the label keeps whatever text it
                // already showed.
                if (info != null)
                {
                    _lblCertStatus.Text = $"Subject: {info.Subject}\n" +
                                          $"Expires: {info.NotAfter:yyyy-MM-dd}\n" +
                                          $"Valid: {(info.IsValid ? "Yes" : "No")}";
                    // Green or red follows the certificate's IsValid flag, not just whether the
                    // load succeeded.
                    _lblCertStatus.ForeColor = info.IsValid ? Color.Green : Color.Red;
                }
            }
            else
            {
                _lblCertStatus.Text = "Error: " + auth.LoadError;
                _lblCertStatus.ForeColor = Color.Red;
            }
        }
        catch (Exception ex)
        {
            _lblCertStatus.Text = "Error loading certificate: " + ex.Message;
            _lblCertStatus.ForeColor = Color.Red;
        }
    }

    /// <summary>
    /// The only way to set the certificate path from the UI, since its text box is read-only.
    /// </summary>
    private void OnBrowseCertificate(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Select Certificate File",
            Filter = "Certificate Files|*.pem;*.crt;*.cer;*.pfx;*.p12|All Files|*.*",
            CheckFileExists = true
        };

        // Cancelling leaves both the path and the status label unchanged.
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            _txtCertificatePath.Text = dialog.FileName;
            UpdateCertificateStatus();
        }
    }

    private void OnBrowseDataPath(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select Sage Data Folder",
            ShowNewFolderButton = false
        };

        // Opens the dialog at the current data path only if that folder exists. Otherwise the
        // dialog uses its own default.
        if (!string.IsNullOrEmpty(_txtSageDataPath.Text) && Directory.Exists(_txtSageDataPath.Text))
        {
            dialog.SelectedPath = _txtSageDataPath.Text;
        }

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            _txtSageDataPath.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Tests Sage access using only the four Sage fields as currently typed, passed without Trim.
    /// Other settings are left at ConnectorConfig defaults.
    /// </summary>
    private void OnTestSageConnection(object? sender, EventArgs e)
    {
        var config = new ConnectorConfig
        {
            SageDataPath = _txtSageDataPath.Text,
            SageUsername = _txtSageUsername.Text,
            SagePassword = _txtSagePassword.Text,
            SageOdbcDsn = _txtSageOdbcDsn.Text
        };

        try
        {
            // The using statement disposes the data service once the test result has been shown,
            // whether the test passed or failed.
            using var dataService = new SageDataService(config, null);
            var success = dataService.TestConnection();

            if (success)
            {
                MessageBox.Show("Successfully connected to Sage!",
                    "Connection Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // A false result shows the service's LastError. Exceptions thrown during the test
                // go to the catch below instead.
                MessageBox.Show($"Failed to connect to Sage:\n\n{dataService.LastError}",
                    "Connection Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error testing connection:\n\n{ex.Message}",
                "Connection Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Checks the Server URL, copies every control into _config, and writes it to _configPath. The
    /// dialog closes only if the write succeeds.
    /// </summary>
    private void OnSave(object? sender, EventArgs e)
    {
        // Validate required fields
        if (string.IsNullOrWhiteSpace(_txtWebSocketUrl.Text))
        {
            // Server URL is the only field checked. Every other field may be saved empty.
            MessageBox.Show("Server URL is required.", "Validation Error",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Update config object
        _config.WebSocketUrl = _txtWebSocketUrl.Text.Trim();
        _config.ConnectorId = _txtConnectorId.Text.Trim();
        _config.CertificatePath = _txtCertificatePath.Text.Trim();
        // The PIN and the Sage password are stored as typed. Every other text field is trimmed.
        _config.Pin = _txtPin.Text;
        _config.SageDataPath = _txtSageDataPath.Text.Trim();
        _config.SageUsername = _txtSageUsername.Text.Trim();
        _config.SagePassword = _txtSagePassword.Text;
        _config.SageOdbcDsn = _txtSageOdbcDsn.Text.Trim();
        // Spinner values are decimals. They have no decimal places and stay within their set
        // ranges, so the int cast keeps their exact value.
        _config.IdPollIntervalSeconds = (int)_numIdPollInterval.Value;
        _config.ModifiedPollIntervalSeconds = (int)_numModifiedPollInterval.Value;
        _config.ReconnectDelaySeconds = (int)_numReconnectDelay.Value;
        _config.SyncProducts = _chkSyncProducts.Checked;
        _config.SyncPurchaseOrders = _chkSyncPurchaseOrders.Checked;
        _config.SyncSalesOrders = _chkSyncSalesOrders.Checked;
        _config.SyncSuppliers = _chkSyncSuppliers.Checked;
        _config.SyncCustomers = _chkSyncCustomers.Checked;
        _config.SyncNominalAccounts = _chkSyncNominalAccounts.Checked;
        _config.SyncInvoices = _chkSyncInvoices.Checked;
        _config.SyncTransactions = _chkSyncTransactions.Checked;
        _config.SyncCustomerPrices = _chkSyncCustomerPrices.Checked;
        _config.PrinterEnabled = _chkPrinterEnabled.Checked;
        _config.PrinterIp = _txtPrinterIp.Text.Trim();
        _config.PrinterPort = (int)_numPrinterPort.Value;

        try
        {
            // Ensure directory exists
            var dir = Path.GetDirectoryName(_configPath);
            // Needed when the CommonApplicationData fallback path was chosen and its SageConnector
            // folder does not exist yet.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // If this throws, _config already holds the edited values but the file keeps its old
            // contents.
            _config.Save(_configPath);

            MessageBox.Show("Configuration saved successfully.\n\nYou may need to restart the service for changes to take effect.",
                "Configuration Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reached only after a successful write, so a failed save leaves the dialog open with
            // the edits still in place.
            Close();
        }
        catch (Exception ex)
        {
            // Write errors, including folder creation errors, are shown here. Nothing is retried.
            MessageBox.Show($"Failed to save configuration:\n\n{ex.Message}",
                "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
