/*
 * Runs the manager as a Windows Forms app whose one window is MainForm, paired with an icon in the
 * notification area. The icon's double-click and context menu call the form's public actions. The
 * form pushes new tooltip text back to the icon through TrayTextChanged. Application.Run blocks
 * until the form closes, and then the using declarations dispose the tray icon first and the form
 * after it.
 */
namespace CursordroidBridge;

/// <summary>Starts the dashboard with its tray icon; the tray menu reaches the form's actions.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, because Windows Forms throws once a window
        // exists.
        Application.SetCompatibleTextRenderingDefault(false);
        ManagerLog.Write("Manager started");

        using var form = new MainForm();
        using var tray = new NotifyIcon
        {
            Icon = AppIcon.LoadOrDefault(),
            Text = AppPaths.AppDisplayName,
            Visible = true
        };
        form.Tag = tray;
        form.TrayTextChanged += text => tray.Text = text;
        tray.DoubleClick += (_, _) => form.ShowFromTray();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Dashboard", null, (_, _) => form.ShowFromTray());
        menu.Items.Add("Start All", null, (_, _) => form.PerformStartAll());
        menu.Items.Add("Stop All", null, (_, _) => form.PerformStopAll());
        menu.Items.Add("Kill Bridge", null, (_, _) => form.PerformKillBridge());
        menu.Items.Add("Open Pairing", null, (_, _) => form.PerformOpenPairing());
        menu.Items.Add("Uninstall…", null, (_, _) =>
        {
            // PerformUninstall is not guarded, so a failure is reported here as RunGuarded does.
            try
            {
                form.PerformUninstall();
            }
            catch (Exception ex)
            {
                ManagerLog.Write(ex.Message, "ERROR");
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        });
        menu.Items.Add("Exit", null, (_, _) =>
        {
            form.AllowCloseAndExit();
            // Hiding the icon first removes it from the notification area at once, so it does not
            // linger there until the process ends.
            tray.Visible = false;
            form.Close();
        });
        tray.ContextMenuStrip = menu;

        Application.Run(form);
    }
}
