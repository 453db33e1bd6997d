/*
 * Runs the cloud inside a tray process. A named mutex allows one instance, Lauf starts with the
 * saved settings, and a context menu offers open, restart, settings and quit. Application.Run
 * keeps a message loop alive without any form until Quit calls ExitThread. After that the icon is
 * hidden, and Lauf and the mutex are disposed.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace SelteNor;

/// <summary>Das Symbol im Infobereich eines Desktop-PCs: betreibt die Cloud selbst und bietet das Menü.</summary>
internal static class Tray
{
    public static void Starten()
    {
        // A second instance sees erster as false and returns at once, without starting Lauf.
        using var solo = new Mutex(true, "LANVEDORCloudTray", out bool erster);
        if (!erster) return;
        using var lauf = new Lauf(Konfig.Laden());
        var menue = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new LanvedorMenueFarben()),
            ForeColor = LanvedorDialog.Text1,
        };
        using var symbol = new NotifyIcon { Icon = Programm.Symbol(), Text = "LANVEDOR Cloud", ContextMenuStrip = menue };
        menue.Items.Add(Programm.T("LANVEDOR Cloud öffnen", "Open LANVEDOR Cloud"), null, (_, _) => CloudFenster.Starten());
        menue.Items.Add(Programm.T("Neu starten", "Restart"), null, (_, _) => lauf.NeuStarten());
        menue.Items.Add(Programm.T("Einstellungen", "Settings"), null, (_, _) =>
        {
            // Launches this executable again without arguments; any failure to start it is
            // ignored.
            try { Process.Start(new ProcessStartInfo(Kompat.ProcessPath) { UseShellExecute = true }); }
            catch { }
        });
        menue.Items.Add(new ToolStripSeparator());
        menue.Items.Add(Programm.T("Beenden", "Quit"), null, (_, _) => Application.ExitThread());
        symbol.DoubleClick += (_, _) => CloudFenster.Starten();
        // Meldung kommt aus Lauf's Threads, die Sprechblase gehört auf den UI-Thread.
        var ui = new WindowsFormsSynchronizationContext();
        // The handler is subscribed before Start, so warnings raised while starting are not
        // missed.
        lauf.Meldung += text => ui.Post(_ => symbol.ShowBalloonTip(10000, "LANVEDOR Cloud", text, ToolTipIcon.Warning), null);
        symbol.Visible = true;
        lauf.Start();
        Application.Run();
        // Hidden after the loop ends so the icon leaves the notification area.
        symbol.Visible = false;
    }
}
