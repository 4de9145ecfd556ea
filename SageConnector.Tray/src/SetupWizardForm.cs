/*
 * Collects a server URL and a pairing token, and hands both to ConnectorPairing.PairAsync.
 * Progress messages arrive off the UI thread and are marshalled to the status label, while OnPair
 * shows the final result itself. A CancellationTokenSource exists only while a pairing runs, so
 * closing the dialog cancels the pairing. PairingSuccessful tells the caller the outcome once the
 * dialog closes.
 */
using Serilog;

namespace SageConnector.Tray;

/// <summary>
/// First-run setup: pairs this connector with the cloud. The user types the pairing token an
/// administrator made; the backend pushes the connector's certificate, which is saved where
/// config.ini names it, with the connector id it was issued for.
/// </summary>
public class SetupWizardForm : Form
{
    private readonly ConnectorPairing _pairing;
    /// <summary>
    /// Non-null only while OnPair awaits; FormClosing cancels it so a running pairing stops with
    /// the dialog.
    /// </summary>
    private CancellationTokenSource? _cts;
    private TextBox _txtServerUrl = null!;
    private TextBox _txtToken = null!;
    private Label _lblStatus = null!;
    private Button _btnPair = null!;
    private Button _btnClose = null!;

    public SetupWizardForm()
    {
        _pairing = new ConnectorPairing(ConnectorPairing.DefaultConfigPath());
        // Raised on the socket's thread, so the label is set through the form's own thread.
        _pairing.StatusChanged += (_, message) =>
        {
            // BeginInvoke needs a live window handle, so messages that arrive before it exists or
            // after disposal are dropped.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(() => ShowStatus(message, Color.Black)));
        };
        InitializeComponent();
    }

    /// <summary>True once the certificate is saved and config.ini names it.</summary>
    public bool PairingSuccessful { get; private set; }

    /// <summary>
    /// Fixed positions and no docked panel, so nothing covers the buttons.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Sage Connector Setup";
        Size = new Size(520, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(new Label
        {
            Text = "Pair this connector with the cloud",
            Location = new Point(20, 15),
            Size = new Size(460, 25),
            Font = new Font(Font.FontFamily, 11, FontStyle.Bold)
        });
        Controls.Add(new Label
        {
            Text = "Ask your administrator for a pairing token and enter it below. The server " +
                   "sends this connector its certificate once the pairing is approved.",
            Location = new Point(20, 45),
            Size = new Size(460, 40)
        });

        Controls.Add(new Label { Text = "Server URL:", Location = new Point(20, 98), Size = new Size(100, 20) });
        _txtServerUrl = new TextBox { Location = new Point(125, 95), Size = new Size(355, 23), Text = _pairing.ServerUrl };
        Controls.Add(_txtServerUrl);
        Controls.Add(new Label
        {
            Text = "e.g., https://inventory.example.com",
            Location = new Point(125, 122),
            Size = new Size(355, 20),
            ForeColor = Color.Gray,
            Font = new Font(Font.FontFamily, 8)
        });

        Controls.Add(new Label { Text = "Pairing token:", Location = new Point(20, 153), Size = new Size(100, 20) });
        _txtToken = new TextBox { Location = new Point(125, 150), Size = new Size(355, 23) };
        Controls.Add(_txtToken);

        _lblStatus = new Label { Location = new Point(20, 190), Size = new Size(460, 70), ForeColor = Color.Gray };
        Controls.Add(_lblStatus);

        _btnPair = new Button { Text = "Pair", Location = new Point(300, 275), Size = new Size(85, 30) };
        _btnPair.Click += OnPair;
        Controls.Add(_btnPair);

        _btnClose = new Button { Text = "Cancel", Location = new Point(395, 275), Size = new Size(85, 30) };
        _btnClose.Click += (s, e) => Close();
        Controls.Add(_btnClose);

        AcceptButton = _btnPair;
        FormClosing += (s, e) => _cts?.Cancel();
    }

    private async void OnPair(object? sender, EventArgs e)
    {
        _btnPair.Enabled = false;
        // Locking the inputs and the button keeps the values passed to PairAsync fixed and stops a
        // second click starting a second pairing.
        _txtServerUrl.ReadOnly = _txtToken.ReadOnly = true;
        _cts = new CancellationTokenSource();
        try
        {
            if (await _pairing.PairAsync(_txtServerUrl.Text, _txtToken.Text, _cts.Token))
            {
                PairingSuccessful = true;
                Log.Information("Setup wizard paired as {ConnectorId}", _pairing.Config.ConnectorId);
                ShowStatus($"Paired as {_pairing.Config.ConnectorId}.\nCertificate saved to {_pairing.CertificateFile}.\n" +
                           "Start (or restart) the service to connect.", Color.Green);
                _btnPair.Visible = false;
                _btnClose.Text = "Finish";
                AcceptButton = _btnClose;
                return;
            }

            Log.Warning("Setup wizard pairing failed: {Error}", _pairing.LastError);
            // Closing the dialog mid-pairing cancels it, so the label is only touched if the form
            // still exists.
            if (!IsDisposed)
                ShowStatus(_pairing.LastError ?? "Pairing failed", Color.Red);
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            // After success the inputs stay locked and Finish is the only action left.
            if (!IsDisposed && !PairingSuccessful)
            {
                _btnPair.Enabled = true;
                _txtServerUrl.ReadOnly = _txtToken.ReadOnly = false;
            }
        }
    }

    private void ShowStatus(string message, Color color)
    {
        _lblStatus.Text = message;
        _lblStatus.ForeColor = color;
    }
}
