/*
 * Builds the manager window: a status panel with three dot-and-label rows, a pairing card with a
 * QR code and a pairing code, two rows of action buttons, and a log pane. A 3-second timer, the
 * Shown event, the Refresh button and the end of each guarded action all call
 * RefreshDashboardAsync. That method pulls one status snapshot from StatusService, repaints the
 * labels, dots and QR, raises TrayTextChanged and reloads the newest 60 log lines. Button handlers
 * and the public Perform methods route ActionService calls through RunGuarded, which blocks
 * re-entry and turns exceptions into a logged error plus a message box. A user close hides the
 * window to the tray, taking the NotifyIcon from Tag, unless AllowCloseAndExit was called first.
 */
namespace CursordroidBridge;

internal sealed class MainForm : Form
{
    private readonly Label _lastCheck = new();
    private readonly Label _lblReady = new();
    private readonly Label _dotTs = new();
    private readonly Label _lblTs = new();
    private readonly Label _dotBridge = new();
    private readonly Label _lblBridge = new();
    private readonly Label _dotCdp = new();
    private readonly Label _lblCdp = new();
    private readonly PictureBox _picQr = new();
    private readonly Label _lblQrPlaceholder = new();
    private readonly Label _lblPairHint = new();
    private readonly Label _lblPairUrl = new();
    private readonly Label _lblPairCode = new();
    private readonly Label _lblPairHost = new();
    private readonly TextBox _txtLogs = new();
    private readonly Panel _statusPanel = new();
    /// <summary>
    /// The WinForms timer raises Tick on the UI thread, so the refresh it triggers can touch
    /// controls without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new();

    /// <summary>
    /// Bitmap currently shown in _picQr, owned by this form; it is disposed before each replacement
    /// and again in Dispose.
    /// </summary>
    private Image? _qrImage;
    /// <summary>
    /// Re-entry guard for RunGuarded: while an action runs, a second click delivered by a message
    /// box's message loop is ignored.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Stays false until AllowCloseAndExit; while false, OnFormClosing turns user closes into
    /// hide-to-tray.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// Raised after each refresh that gets a status, with a Ready or Not ready text; not raised
    /// when the status fetch throws.
    /// </summary>
    public event Action<string>? TrayTextChanged;

    public MainForm()
    {
        Text = "Cursordroid Bridge";
        Icon = AppIcon.LoadOrDefault();
        ClientSize = new Size(560, 700);
        MinimumSize = new Size(520, 660);
        StartPosition = FormStartPosition.CenterScreen;
        // A fixed border and no maximize box keep the absolute pixel layout below from being
        // stretched.
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ShowInTaskbar = true;
        UiTheme.ApplyForm(this);

        var title = UiTheme.CreateTitleLabel("Cursordroid Bridge", new Point(16, 14), new Size(520, 28));
        Controls.Add(title);

        _lastCheck.Text = "Checking...";
        _lastCheck.Location = new Point(16, 44);
        _lastCheck.Size = new Size(520, 18);
        _lastCheck.ForeColor = UiTheme.Muted;
        _lastCheck.BackColor = UiTheme.Background;
        Controls.Add(_lastCheck);

        // Hosts the ready line plus three rows at y 44, 70 and 96, 26 px apart; ConfigureDot and
        // ConfigureLabel add their controls into this panel.
        _statusPanel.Location = new Point(12, 68);
        _statusPanel.Size = new Size(528, 132);
        UiTheme.EnableStatusChrome(_statusPanel);
        Controls.Add(_statusPanel);

        _lblReady.Font = UiTheme.FontStatus;
        _lblReady.Location = new Point(14, 12);
        _lblReady.Size = new Size(500, 24);
        _lblReady.TextAlign = ContentAlignment.MiddleLeft;
        _lblReady.BackColor = UiTheme.Surface;
        _statusPanel.Controls.Add(_lblReady);

        // Each row has a 20 px dot at x 14 and a 476 px label at x 38, so the label ends at 514,
        // inside the 528 px panel.
        ConfigureDot(_dotTs, 14, 44);
        ConfigureLabel(_lblTs, 38, 44, 476, bold: true);

        ConfigureDot(_dotBridge, 14, 70);
        ConfigureLabel(_lblBridge, 38, 70, 476, bold: true);

        ConfigureDot(_dotCdp, 14, 96);
        ConfigureLabel(_lblCdp, 38, 96, 476, bold: true);

        _lblTs.Text = "Tailscale";
        _lblBridge.Text = "Bridge";
        _lblCdp.Text = "Cursor CDP";

        var pairCard = UiTheme.CreateCardPanel(new Point(12, 210), new Size(528, 188));
        Controls.Add(pairCard);

        var pairTitle = CreateSectionLabel("Phone pairing — scan QR with Curzordroid app", new Point(14, 10));
        pairCard.Controls.Add(pairTitle);

        // The picture box and the placeholder label share the same 148×148 bounds; UpdatePairingQr
        // shows the placeholder whenever there is no QR image.
        _picQr.Location = new Point(14, 34);
        _picQr.Size = new Size(148, 148);
        _picQr.SizeMode = PictureBoxSizeMode.Zoom;
        _picQr.BackColor = UiTheme.TerminalBg;
        _picQr.BorderStyle = BorderStyle.FixedSingle;
        pairCard.Controls.Add(_picQr);

        _lblQrPlaceholder.Text = "Start bridge\nto show QR";
        _lblQrPlaceholder.Location = new Point(14, 34);
        _lblQrPlaceholder.Size = new Size(148, 148);
        _lblQrPlaceholder.TextAlign = ContentAlignment.MiddleCenter;
        _lblQrPlaceholder.ForeColor = UiTheme.Muted;
        _lblQrPlaceholder.BackColor = UiTheme.TerminalBg;
        _lblQrPlaceholder.Font = UiTheme.FontMuted;
        pairCard.Controls.Add(_lblQrPlaceholder);
        // Puts the placeholder on top so it covers the empty picture box until a QR exists.
        _lblQrPlaceholder.BringToFront();

        _lblPairHint.Text = "Scan to pair automatically";
        _lblPairHint.Location = new Point(174, 34);
        _lblPairHint.Size = new Size(340, 18);
        _lblPairHint.ForeColor = UiTheme.Muted;
        _lblPairHint.BackColor = UiTheme.CardBg;
        pairCard.Controls.Add(_lblPairHint);

        _lblPairUrl.Location = new Point(174, 56);
        _lblPairUrl.Size = new Size(340, 20);
        _lblPairUrl.ForeColor = UiTheme.Accent;
        _lblPairUrl.BackColor = UiTheme.CardBg;
        _lblPairUrl.Cursor = Cursors.Hand;
        // The URL label acts as a link and opens the pairing page through the same guarded path as
        // the Open Pairing button.
        _lblPairUrl.Click += (_, _) => RunGuarded(ActionService.OpenPairingPage);
        pairCard.Controls.Add(_lblPairUrl);

        _lblPairCode.Location = new Point(174, 82);
        _lblPairCode.Size = new Size(340, 22);
        _lblPairCode.Font = UiTheme.FontStatus;
        _lblPairCode.ForeColor = UiTheme.Text;
        _lblPairCode.BackColor = UiTheme.CardBg;
        pairCard.Controls.Add(_lblPairCode);

        _lblPairHost.Location = new Point(174, 110);
        _lblPairHost.Size = new Size(340, 20);
        _lblPairHost.ForeColor = UiTheme.Text;
        _lblPairHost.BackColor = UiTheme.CardBg;
        pairCard.Controls.Add(_lblPairHost);

        var lblKillHint = new Label
        {
            Text = "Kill Bridge stops bridge + node/tsx/npm only — Cursor stays open.",
            Location = new Point(174, 138),
            Size = new Size(340, 36),
            ForeColor = UiTheme.Muted,
            Font = UiTheme.FontMuted,
            BackColor = UiTheme.CardBg,
        };
        pairCard.Controls.Add(lblKillHint);

        // Two button rows 40 px apart; each x is the previous x plus its width plus 6, e.g. 12 +
        // 100 + 6 = 118.
        var row1Y = 410;
        var row2Y = 450;
        var btnStartAll = AddButton(UiTheme.CreateButton("Start All", UiTheme.ButtonVariant.Primary), 12, row1Y, 100);
        var btnStopAll = AddButton(UiTheme.CreateButton("Stop All", UiTheme.ButtonVariant.Secondary), 118, row1Y, 100);
        var btnKill = AddButton(UiTheme.CreateButton("Kill Bridge", UiTheme.ButtonVariant.Danger), 224, row1Y, 110);
        var btnRestart = AddButton(UiTheme.CreateButton("Restart Bridge", UiTheme.ButtonVariant.Secondary), 340, row1Y, 110);
        var btnPair = AddButton(UiTheme.CreateButton("Open Pairing", UiTheme.ButtonVariant.Primary), 456, row1Y, 84);

        var btnTsApp = AddButton(UiTheme.CreateButton("Tailscale App", UiTheme.ButtonVariant.Secondary), 12, row2Y, 120);
        var btnTsUp = AddButton(UiTheme.CreateButton("tailscale up", UiTheme.ButtonVariant.Secondary), 138, row2Y, 120);
        var btnRefresh = AddButton(UiTheme.CreateButton("Refresh", UiTheme.ButtonVariant.Secondary), 264, row2Y, 120);
        var btnUninstall = AddButton(UiTheme.CreateButton("Uninstall…", UiTheme.ButtonVariant.Danger), 390, row2Y, 150);

        // Same flow as PerformStartAll: declining does nothing, and a false result from
        // StartAllServices becomes an exception so RunGuarded shows it.
        btnStartAll.Click += (_, _) => RunGuarded(() =>
        {
            var restartMsg =
                $"Start All will restart Cursor with CDP on port {AppPaths.CdpPort}, then start the bridge and open the pairing page.\n\nContinue?";
            if (MessageBox.Show(restartMsg, "Start All", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (!ActionService.StartAllServices())
                {
                    throw new InvalidOperationException(
                        $"Start All finished but the bridge is not running on port {AppPaths.BridgePort}. " +
                        $"Check {AppPaths.LogFile} for start-all.ps1 output.");
                }
            }
        });
        // Only a Yes answer stops the services; Cursor is not touched.
        btnStopAll.Click += (_, _) => RunGuarded(() =>
        {
            if (MessageBox.Show(
                $"Stop bridge process on port {AppPaths.BridgePort}? Cursor will stay open.",
                "Stop All",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ActionService.StopAllServices();
            }
        });
        // Asks before killing the bridge processes, using a warning icon; the body matches
        // PerformKillBridge.
        btnKill.Click += (_, _) =>
        {
            RunGuarded(() =>
            {
                if (MessageBox.Show(
                    "Kill Bridge will stop:\n" +
                    $"• The bridge server on port {AppPaths.BridgePort}\n" +
                    "• Related node/tsx/npm processes for desktop-bridge\n" +
                    "• Manager-spawned PowerShell bridge windows\n\n" +
                    "Cursor will NOT be closed.\n\n" +
                    "Continue?",
                    "Kill Bridge",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    ActionService.KillAllBridgeProcesses(false);
                }
            });
        };
        btnRestart.Click += (_, _) => RunGuarded(ActionService.RestartBridgeService);
        btnPair.Click += (_, _) => RunGuarded(ActionService.OpenPairingPage);
        btnTsApp.Click += (_, _) => RunGuarded(ActionService.OpenTailscaleApp);
        btnTsUp.Click += (_, _) => RunGuarded(ActionService.InvokeTailscaleUp);
        // Refresh bypasses RunGuarded, so it works while an action is busy; the returned task is
        // not awaited.
        btnRefresh.Click += (_, _) => RefreshDashboardAsync();
        btnUninstall.Click += (_, _) => RunGuarded(PerformUninstall);

        var logCard = UiTheme.CreateCardPanel(new Point(12, 494), new Size(528, 150));
        Controls.Add(logCard);

        var logTitle = CreateSectionLabel("Logs", new Point(14, 10));
        logCard.Controls.Add(logTitle);

        _txtLogs.Multiline = true;
        _txtLogs.ReadOnly = true;
        _txtLogs.ScrollBars = ScrollBars.Vertical;
        _txtLogs.Location = new Point(14, 30);
        _txtLogs.Size = new Size(500, 106);
        _txtLogs.BackColor = UiTheme.TerminalBg;
        _txtLogs.ForeColor = Color.FromArgb(204, 204, 204);
        _txtLogs.Font = UiTheme.FontMono;
        _txtLogs.BorderStyle = BorderStyle.None;
        logCard.Controls.Add(_txtLogs);

        // Polls status every 3000 ms for as long as the form exists.
        _timer.Interval = 3000;
        _timer.Tick += async (_, _) => await RefreshDashboardAsync();
        _timer.Start();

        FormClosing += OnFormClosing;
        // The first refresh runs as soon as the window is shown instead of waiting 3 s for the
        // timer.
        Shown += async (_, _) => await RefreshDashboardAsync();
    }

    /// <summary>
    /// Only sets the flag; the caller still has to close the form for it to actually close.
    /// </summary>
    public void AllowCloseAndExit() => _allowClose = true;

    /// <summary>
    /// Restores the taskbar entry before showing, returns a minimized window to Normal, then brings
    /// it to the foreground.
    /// </summary>
    public void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Hides first and then drops the taskbar entry; the balloon is requested with a 2000 ms
    /// timeout.
    /// </summary>
    public void HideToTray(NotifyIcon trayIcon)
    {
        Hide();
        ShowInTaskbar = false;
        trayIcon.ShowBalloonTip(2000, "Cursordroid Bridge", "Still running in the system tray.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Entry point for callers outside the form, with the same confirmation and failure rule as the
    /// Start All button.
    /// </summary>
    public void PerformStartAll()
    {
        RunGuarded(() =>
        {
            var restartMsg =
                $"Start All will restart Cursor with CDP on port {AppPaths.CdpPort}, then start the bridge and open the pairing page.\n\nContinue?";
            if (MessageBox.Show(restartMsg, "Start All", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (!ActionService.StartAllServices())
                {
                    throw new InvalidOperationException(
                        $"Start All finished but the bridge is not running on port {AppPaths.BridgePort}. " +
                        $"Check {AppPaths.LogFile} for start-all.ps1 output.");
                }
            }
        });
    }

    public void PerformStopAll()
    {
        RunGuarded(() =>
        {
            if (MessageBox.Show($"Stop bridge process on port {AppPaths.BridgePort}? Cursor will stay open.", "Stop All", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                ActionService.StopAllServices();
        });
    }

    public void PerformKillBridge()
    {
        RunGuarded(() =>
        {
            if (MessageBox.Show(
                    $"Kill Bridge will stop:\n• The bridge server on port {AppPaths.BridgePort}\n• Related node/tsx/npm processes for desktop-bridge\n• Manager-spawned PowerShell bridge windows\n\nCursor will NOT be closed.\n\nContinue?",
                    "Kill Bridge",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.Yes)
                ActionService.KillAllBridgeProcesses(false);
        });
    }

    public void PerformOpenPairing() => RunGuarded(ActionService.OpenPairingPage);

    /// <summary>
    /// Button2, No, is the default, so pressing Enter cancels. This method has no guard of its own;
    /// the Uninstall button wraps it in RunGuarded.
    /// </summary>
    public void PerformUninstall()
    {
        var result = MessageBox.Show(
            "This will uninstall Cursordroid Bridge from this PC.\n\n" +
            "Bridge processes will be stopped, firewall rules and shortcuts removed, "
            + "and you may be asked whether to keep logs in %LOCALAPPDATA%\\Curzordroid.\n\n" +
            "Continue?",
            "Uninstall Cursordroid Bridge",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
            return;

        ActionService.LaunchUninstaller(true);
    }

    /// <summary>
    /// Only UserClosing is intercepted; other close reasons proceed. The close is cancelled even
    /// when Tag holds no NotifyIcon, and then the window simply stays open.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
            return;

        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            if (Tag is NotifyIcon trayIcon)
                HideToTray(trayIcon);
        }
    }

    /// <summary>
    /// Section headings are shown upper-cased and size themselves to their text on the card
    /// background.
    /// </summary>
    private static Label CreateSectionLabel(string text, Point location) => new()
    {
        Text = text.ToUpperInvariant(),
        Font = UiTheme.FontSection,
        ForeColor = UiTheme.SectionLabel,
        Location = location,
        AutoSize = true,
        BackColor = UiTheme.CardBg,
    };

    private void ConfigureDot(Label dot, int x, int y)
    {
        dot.Text = "●";
        dot.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        dot.Location = new Point(x, y);
        dot.Size = new Size(20, 22);
        dot.BackColor = UiTheme.Surface;
        _statusPanel.Controls.Add(dot);
    }

    private void ConfigureLabel(Label label, int x, int y, int w, bool bold = false)
    {
        label.Location = new Point(x, y);
        label.Size = new Size(w, 22);
        label.ForeColor = UiTheme.Text;
        label.BackColor = UiTheme.Surface;
        if (bold)
            label.Font = new Font("Segoe UI", 9.25f, FontStyle.Bold);
        _statusPanel.Controls.Add(label);
    }

    private Button AddButton(Button btn, int x, int y, int w)
    {
        btn.Location = new Point(x, y);
        btn.Size = new Size(w, 34);
        Controls.Add(btn);
        return btn;
    }

    /// <summary>
    /// Delegates the colour choice to UiTheme; warn asks for the in-between state used for offline
    /// or partial links.
    /// </summary>
    private static void SetDotColor(Label dot, bool ok, bool warn = false)
    {
        dot.ForeColor = UiTheme.StatusDotColor(ok, warn);
    }

    /// <summary>
    /// Frees the previous bitmap first so repeated refreshes do not pile up images.
    /// </summary>
    private void UpdatePairingQr(PairInfo? pair)
    {
        _qrImage?.Dispose();
        _qrImage = null;

        // No pairing info or a blank code clears the picture and shows the "Start bridge"
        // placeholder.
        if (pair == null || string.IsNullOrWhiteSpace(pair.code))
        {
            _picQr.Image = null;
            _lblQrPlaceholder.Visible = true;
            return;
        }

        var payload = QrHelper.BuildPairingPayload(pair);
        _qrImage = QrHelper.CreatePairingQr(payload, 3);
        _picQr.Image = _qrImage;
        // If CreatePairingQr returns null, the placeholder stays visible over the empty picture.
        _lblQrPlaceholder.Visible = _qrImage == null;
    }

    /// <summary>
    /// Called from the timer, Shown, Refresh and RunGuarded. It updates every status control from
    /// one StatusService snapshot and then reloads the log pane.
    /// </summary>
    private async Task RefreshDashboardAsync()
    {
        // Stops early once the form is disposed, so a late timer tick touches no disposed
        // controls.
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // The await resumes on the UI synchronization context, so the label updates below run
            // on the UI thread.
            var status = await StatusService.GetStatusAsync();
            _lastCheck.Text = $"Last checked: {status.CheckedAt:HH:mm:ss}";

            if (status.Ready)
            {
                _lblReady.Text = "● READY — bridge linked to Cursor";
                _lblReady.ForeColor = UiTheme.Success;
            }
            else
            {
                _lblReady.Text = "● NOT READY — check status below";
                _lblReady.ForeColor = UiTheme.Error;
            }

            // Tailscale has three states: not installed (red), connected (green), or installed but
            // offline (warning, with the backend state or "unknown").
            if (!status.Tailscale.Installed)
            {
                SetDotColor(_dotTs, false);
                _lblTs.Text = "Tailscale: not installed";
            }
            else if (status.Tailscale.Connected)
            {
                SetDotColor(_dotTs, true);
                // Prefers the hostname, then the IP, then the literal "connected".
                var name = status.Tailscale.Hostname ?? status.Tailscale.Ip ?? "connected";
                _lblTs.Text = $"Tailscale: connected ({name})";
            }
            else
            {
                SetDotColor(_dotTs, false, warn: true);
                _lblTs.Text = $"Tailscale: offline ({status.Tailscale.Backend ?? "unknown"})";
            }

            if (status.Bridge.Running)
            {
                var extra = status.Bridge.Connected ? ", linked to Cursor" : ", waiting for Cursor";
                // Green when linked to Cursor, warning when running but unlinked; inside this
                // branch the warn expression equals !Connected.
                SetDotColor(_dotBridge, status.Bridge.Connected, warn: status.Bridge.Running && !status.Bridge.Connected);
                _lblBridge.Text = $"Bridge: running on :{status.Bridge.Port}{extra}";
            }
            else
            {
                SetDotColor(_dotBridge, false);
                _lblBridge.Text = "Bridge: stopped";
            }

            // Linked needs both Ok and at least one workbench; an open but unlinked port gives a
            // warning, with its owner in parentheses when known; otherwise red.
            if (status.Cdp.Ok && status.Cdp.WorkbenchCount > 0)
            {
                SetDotColor(_dotCdp, true);
                _lblCdp.Text = $"Cursor CDP: linked ({status.Cdp.WorkbenchCount} window(s) on :{AppPaths.CdpPort})";
            }
            else if (status.Cdp.PortListening)
            {
                SetDotColor(_dotCdp, false, warn: true);
                var owner = string.IsNullOrEmpty(status.Cdp.PortOwner) ? string.Empty : " (" + status.Cdp.PortOwner + ")";
                _lblCdp.Text = $"Cursor CDP: port open, not linked{owner}";
            }
            else
            {
                SetDotColor(_dotCdp, false);
                _lblCdp.Text = $"Cursor CDP: not running (port {AppPaths.CdpPort})";
            }

            if (status.Pair != null)
            {
                // Falls back to BridgeUrl plus "/pair" when the bridge gives no pairing URL.
                _lblPairUrl.Text = status.Pair.pairUrl ?? AppPaths.BridgeUrl + "/pair";
                _lblPairCode.Text = $"Code: {status.Pair.code}  (expires in {status.Pair.expiresIn}s)";
                var hostLine = "Remote host: " + status.Pair.host;
                // The Tailscale name is added only when it is non-blank, e.g. "Remote host: h  ·
                // Tailscale: t".
                if (!string.IsNullOrWhiteSpace(status.Pair.tailscaleHostname))
                    hostLine += "  ·  Tailscale: " + status.Pair.tailscaleHostname;
                _lblPairHost.Text = hostLine;
                UpdatePairingQr(status.Pair);
            }
            else
            {
                // Without pairing info the labels show dashes and the QR is cleared.
                _lblPairUrl.Text = AppPaths.BridgeUrl + "/pair (start bridge first)";
                _lblPairCode.Text = "Code: —";
                _lblPairHost.Text = "Remote host: —";
                UpdatePairingQr(null);
            }

            TrayTextChanged?.Invoke(
                status.Ready ? "Cursordroid Bridge: Ready" : "Cursordroid Bridge: Not ready");
        }
        catch (Exception ex)
        {
            // Refresh errors are only logged, not shown, so the labels keep their previous values
            // until the next tick.
            ManagerLog.Write("Status refresh failed: " + ex.Message, "ERROR");
        }

        // Runs after the try block, so the log pane also updates after a failure and shows the
        // error line just written.
        var tail = ManagerLog.GetTail(60);
        _txtLogs.Lines = tail;
        // Moving the caret to the end and scrolling keeps the newest log line in view.
        _txtLogs.SelectionStart = _txtLogs.TextLength;
        _txtLogs.ScrollToCaret();
    }

    /// <summary>
    /// Runs the action synchronously on the UI thread. The busy flag drops re-entrant calls, and
    /// the wait cursor and disabled status panel mark the busy period.
    /// </summary>
    private void RunGuarded(Action action)
    {
        if (_isBusy)
            return;

        _isBusy = true;
        Cursor = Cursors.WaitCursor;
        _statusPanel.Enabled = false;

        try
        {
            action();
        }
        catch (Exception ex)
        {
            // A failure is written to the log and shown in a message box; it does not propagate to
            // the caller.
            ManagerLog.Write(ex.Message, "ERROR");
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The finally block restores the UI state even after an exception and starts a refresh
            // without awaiting it, so the result shows at once.
            _isBusy = false;
            Cursor = Cursors.Default;
            _statusPanel.Enabled = true;
            _ = RefreshDashboardAsync();
        }
    }

    /// <summary>
    /// Disposing the timer stops further ticks; the current QR bitmap is freed because this form
    /// owns it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _qrImage?.Dispose();
        }
        base.Dispose(disposing);
    }
}
