using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelteNor;

/// <summary>
/// Das Programmfenster der LANVEDOR Cloud: ein randloses Fenster mit der reinen Web-Oberfläche.
/// </summary>
internal sealed class CloudFenster : Form
{
    private readonly string adresse;
    private const int Rand = 6;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int befehl);

    private readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = LanvedorDialog.Hg,
    };

    public CloudFenster(string adresse)
    {
        this.adresse = adresse.TrimEnd('/') + "/";
        Text = "LANVEDOR Cloud";
        Icon = Programm.Symbol();
        BackColor = LanvedorDialog.Hg;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(820, 560);
        Size = new Size(1280, 820);
        WindowState = FormWindowState.Maximized;
        // A borderless form would otherwise maximise over the taskbar. This limits it to the
        // working area of the screen under the cursor, as measured at construction.
        MaximizedBounds = Screen.FromPoint(Cursor.Position).WorkingArea;
        Controls.Add(web);

        Load += async (_, _) => await WebStarten();
        Shown += (_, _) =>
        {
            // Beim Start in den Vordergrund: ein Programmfenster, das im Hintergrund
            // verschwindet, wirkt wie eine Störung.
            Activate();
            Programm.SetForegroundWindow(Handle);
        };
        Resize += (_, _) =>
        {
            // The 6-px padding keeps a strip of the form itself around the WebView. Only that
            // strip receives WM_NCHITTEST, so it is the resize border. When maximised or full screen
            // there is no border, so the page fills the window.
            Padding = WindowState == FormWindowState.Maximized || web.CoreWebView2?.ContainsFullScreenElement == true ? Padding.Empty : new Padding(Rand);
            // Tells the page about every size change, so its maximise or restore button matches
            // the window.
            ZustandMelden();
        };
    }

    private async Task WebStarten()
    {
        // Browser data goes into its own folder under LocalApplicationData,
        // SelteNor\WebView2-Cloud, separate from other WebView2 profiles.
        var profil = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelteNor", "WebView2-Cloud");
        Kompat.WebView2Vorbereiten();
        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, profil);
        await web.EnsureCoreWebView2Async(env);
        var cw = web.CoreWebView2;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreDefaultContextMenusEnabled = false;
        cw.Settings.IsZoomControlEnabled = true;
        cw.DocumentTitleChanged += (_, _) => Text = string.IsNullOrWhiteSpace(cw.DocumentTitle)
            ? "LANVEDOR Cloud"
            : cw.DocumentTitle;
        cw.NewWindowRequested += (_, e) =>
        {
            // Links, die nach einem eigenen Fenster rufen, landen im Browser.
            e.Handled = true;
            Programm.Oeffnen(e.Uri);
        };
        cw.ContainsFullScreenElementChanged += (_, _) =>
        {
            if (cw.ContainsFullScreenElement)
            {
                Padding = Padding.Empty;
                // Leaves the maximised state first, because MaximizedBounds would hold the window
                // to the working area. The full screen bounds then also cover the taskbar.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // Going back to maximised runs the Resize handler, which restores the padding.
                WindowState = FormWindowState.Maximized;
            }
        };
        cw.WebMessageReceived += (_, e) => Nachricht(e.WebMessageAsJson);
        cw.NavigationCompleted += (_, _) => ZustandMelden();
        cw.Navigate(adresse);
    }

    /// <summary>
    /// Expects {"lanvedor":"fenster","m":...}. Unparsable JSON, other messages and unknown commands
    /// are ignored.
    /// </summary>
    private void Nachricht(string json)
    {
        System.Text.Json.Nodes.JsonNode? msg;
        try { msg = System.Text.Json.Nodes.JsonNode.Parse(json); }
        catch { return; }
        if ((string?)msg?["lanvedor"] != "fenster") return;
        switch ((string?)msg["m"])
        {
            case "min":
                WindowState = FormWindowState.Minimized;
                break;
            case "max":
                WindowState = WindowState == FormWindowState.Maximized
                    ? FormWindowState.Normal
                    : FormWindowState.Maximized;
                break;
            case "zu":
                Close();
                break;
            case "ziehen":
                if (WindowState != FormWindowState.Maximized)
                {
                    // The mouse is captured by the WebView. Releasing the capture and sending
                    // WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) lets Windows move the window as
                    // if its caption were dragged.
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
                break;
            case "einstellungen":
                // Starts this program's own executable without arguments. A failed start is
                // ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Kompat.ProcessPath) { UseShellExecute = true }); }
                catch { }
                break;
            case "beenden":
                if (LanvedorDialog.Fragen(Programm.T(
                    "Fenster schließen? Die Cloud läuft im Hintergrund weiter. Ganz beenden kannst du sie über das Symbol im Infobereich.",
                    "Close the window? The cloud keeps running in the background. You can quit it completely via the tray icon."),
                    Programm.T("Schließen", "Close"),
                    Programm.T("Abbrechen", "Cancel"),
                    false))
                    Close();
                break;
        }
    }

    private void ZustandMelden()
    {
        try
        {
            // Sends {"lanvedor":"fenster-zustand","max":true|false}. Before the WebView is ready,
            // CoreWebView2 is null and nothing is sent.
            web.CoreWebView2?.PostWebMessageAsJson(
                "{\"lanvedor\":\"fenster-zustand\",\"max\":" + (WindowState == FormWindowState.Maximized ? "true" : "false") + "}");
        }
        catch {}
    }

    protected override void WndProc(ref Message m)
    {
        // 0x84 is WM_NCHITTEST. The default result is kept for every point outside the border.
        base.WndProc(ref m);
        if (m.Msg != 0x84 || WindowState == FormWindowState.Maximized) return;
        // Ränder zum Ziehen: da das Fenster ohne Rahmen ist, fehlt der Rand.
        var pkt = PointToClient(new Point(unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16))));
        bool links = pkt.X < Rand, rechts = pkt.X >= ClientSize.Width - Rand;
        bool oben = pkt.Y < Rand, unten = pkt.Y >= ClientSize.Height - Rand;
        // Corners are tested before edges. The values are HTLEFT 10, HTRIGHT 11, HTTOP 12,
        // HTTOPLEFT 13, HTTOPRIGHT 14, HTBOTTOM 15, HTBOTTOMLEFT 16 and HTBOTTOMRIGHT 17.
        m.Result = (IntPtr)(oben && links ? 13 : oben && rechts ? 14 :
            unten && links ? 16 : unten && rechts ? 17 :
            links ? 10 : rechts ? 11 : oben ? 12 : unten ? 15 : (int)m.Result);
    }

    /// <summary>Das Programmfenster zeigen – und ab diesem Punkt gehört das Programm ihm.</summary>
    public static void Zeigen()
    {
        // The named mutex stays owned until Application.Run returns, so only one window runs at a
        // time.
        using var solo = new Mutex(true, "LANVEDORCloudFenster", out bool erster);
        if (!erster)
        {
            // Schon offen: nach vorn holen.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName))
                if (p.Id != Kompat.ProcessId && p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle.Contains("LANVEDOR Cloud")
                    && !p.MainWindowTitle.Contains("Einrichtung") && !p.MainWindowTitle.Contains("Setup"))
                {
                    ShowWindow(p.MainWindowHandle, 9);
                    Programm.SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
            return; // nur der Hintergrunddienst offen
        }
        var konfig = Konfig.Laden();
        try
        {
            System.Windows.Forms.Application.Run(new CloudFenster(konfig.Adresse));
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Programmfenster: " + ex.Message);
            // If the window cannot run, the public address opens in the browser instead.
            Programm.Oeffnen(konfig.Oeffentlich);
        }
    }

    /// <summary>Das Programmfenster eigenständig aufmachen.</summary>
    public static void Starten()
    {
        // Als eigenes Programm, nicht aus dem Hintergrunddienst heraus: niemand bindet
        // ein Fenster an einen unsichtbaren Dienst.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Kompat.ProcessPath, "--oeffnen") { UseShellExecute = false }); }
        catch { Programm.Oeffnen(Konfig.Laden().Oeffentlich); }
    }
}
