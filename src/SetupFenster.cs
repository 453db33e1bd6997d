/*
 * Builds a fixed-size setup form whose controls are all docked to the top in the order they are
 * added. The Linux field block and the Test button show only when the Linux target is chosen.
 * Every button click runs through Arbeit, which disables the buttons and turns exceptions into an
 * error message. The local target saves the settings and starts through Installieren, while the
 * Linux target hands the fields to LinuxSsh and marshals its progress and log callbacks back onto
 * the UI thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelteNor;

/// <summary>Das Einrichtungsfenster: die Cloud auf diesem PC oder auf einem Linux-Server (SSH) einrichten, oder hier entfernen.</summary>
internal sealed class SetupFenster : Form
{
    private readonly RadioButton linux = Wahl(Programm.T("Linux-Server (SSH)", "Linux server (SSH)"));
    private readonly TextBox server = Feld(), benutzer = Feld(), passwort = Feld(), schluessel = Feld();
    private readonly TextBox domain = Feld(), email = Feld();
    private readonly NumericUpDown sshPort = Zahl(22), port = Zahl(80);
    /// <summary>
    /// The height fits the five 36-pixel rows added below.
    /// </summary>
    private readonly Panel linuxFelder = new() { Dock = DockStyle.Top, Height = 5 * 36 };
    private readonly FlowLayoutPanel knoepfe = new() { Dock = DockStyle.Top, Height = 50, Padding = new Padding(0, 8, 0, 0) };
    private readonly Label schritt = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.BottomLeft, ForeColor = LanvedorDialog.Text2 };
    private readonly ProgressBar balken = new() { Dock = DockStyle.Top, Height = 8 };
    private readonly TextBox log = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        BackColor = LanvedorDialog.Hg, ForeColor = LanvedorDialog.Text2, BorderStyle = BorderStyle.FixedSingle,
    };

    public SetupFenster()
    {
        Text = "LANVEDOR Cloud – " + Programm.T("Einrichtung", "Setup") + " " + Programm.Version;
        Icon = Programm.Symbol();
        BackColor = LanvedorDialog.Flaeche;
        ForeColor = LanvedorDialog.Text1;
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(600, 700);
        Padding = new Padding(20, 12, 20, 20);

        // Both radio buttons share the ziel panel, so checking one unchecks the other. That is why
        // only the Linux button's event needs watching.
        var dieserPc = Wahl(Programm.T("Dieser PC", "This PC"));
        dieserPc.Checked = true;
        var ziel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        ziel.Controls.Add(dieserPc);
        ziel.Controls.Add(linux);
        Oben(this, ziel);
        Zeile(linuxFelder, Programm.T("Server", "Server"), server);
        Zeile(linuxFelder, Programm.T("SSH-Port", "SSH port"), sshPort);
        Zeile(linuxFelder, Programm.T("Benutzer", "User"), benutzer);
        Zeile(linuxFelder, Programm.T("Passwort", "Password"), passwort);
        Zeile(linuxFelder, Programm.T("Schlüsseldatei", "Key file"), schluessel);
        Oben(this, linuxFelder);
        Zeile(this, Programm.T("Port", "Port"), port);
        Zeile(this, Programm.T("Domain (optional)", "Domain (optional)"), domain);
        Zeile(this, Programm.T("E-Mail (optional)", "E-mail (optional)"), email);
        // root is only a prefilled default and can be edited.
        benutzer.Text = "root";
        passwort.UseSystemPasswordChar = true;

        var testen = LanvedorDialog.Knopf(Programm.T("Verbindung testen", "Test connection"), LanvedorDialog.Flaeche2, false);
        var einrichten = LanvedorDialog.Knopf(Programm.T("Einrichten", "Set up"), LanvedorDialog.Haupt, true);
        var entfernen = LanvedorDialog.Knopf(Programm.T("Entfernen", "Remove"), LanvedorDialog.Gefahr, true);
        foreach (var k in new[] { einrichten, testen, entfernen })
        {
            k.AutoSize = true;
            k.MinimumSize = new Size(130, 34);
            knoepfe.Controls.Add(k);
        }
        Oben(this, knoepfe);
        Oben(this, schritt);
        Oben(this, balken);
        // The log is docked last with Fill, so it takes whatever height is left below the progress
        // bar.
        Oben(this, log);

        var konfig = Konfig.Laden();
        // NumericUpDown throws when Value lies outside 1 to 65535, so a hand-edited saved port is
        // clamped first.
        port.Value = Kompat.Clamp(konfig.Port, 1, 65535);
        domain.Text = konfig.Domain;
        email.Text = konfig.Email;
        void Umschalten()
        {
            // This chained assignment makes the Linux fields and the Test button both follow the
            // radio button.
            linuxFelder.Visible = testen.Visible = linux.Checked;
            entfernen.Visible = !linux.Checked;
        }
        linux.CheckedChanged += (_, _) => Umschalten();
        // Runs once at startup so the initial layout matches the preselected local choice.
        Umschalten();

        testen.Click += (_, _) => Arbeit(async () =>
        {
            // Zugang() runs on the UI thread before any connection. An invalid domain or e-mail
            // therefore lands in Arbeit's handler without contacting the server.
            var z = Zugang();
            Schreiben(Programm.T("Verbinde mit ", "Connecting to ") + z.Host + " …");
            // The blocking SSH test runs on the thread pool so the window stays responsive. Each
            // public property of the result is then logged as "name: value".
            var ergebnis = await Task.Run(() => LinuxSsh.Testen(z));
            foreach (var e in ergebnis.GetType().GetProperties()) Schreiben(e.Name + ": " + e.GetValue(ergebnis));
        });
        einrichten.Click += (_, _) => Arbeit(async () =>
        {
            if (linux.Checked)
            {
                var z = Zugang();
                // The log and progress callbacks may arrive on other threads, so BeginInvoke posts
                // them to the UI thread.
                await LinuxSsh.Installieren(z,
                    zeile => BeginInvoke(new Action(() => Schreiben(zeile))),
                    (wert, text) => BeginInvoke(new Action(() => { balken.Value = wert; schritt.Text = text; })));
                LanvedorDialog.Melden(Programm.T("Die LANVEDOR Cloud ist auf " + z.Host + " eingerichtet.", "LANVEDOR Cloud is set up on " + z.Host + "."));
                return;
            }
            // Loading the saved settings keeps Ordner and PhpProzesse; only port, domain and
            // e-mail come from the form.
            var k = Konfig.Laden();
            k.Port = (int)port.Value;
            k.Domain = domain.Text;
            k.Email = email.Text;
            // Einrichten throws on invalid input before Starten is reached, so nothing starts with
            // rejected settings. It also writes the trimmed domain back into k, which the address
            // shown below uses.
            Installieren.Einrichten(k);
            Installieren.Starten();
            Schreiben(Programm.T("Eingerichtet: ", "Set up: ") + k.Adresse);
            LanvedorDialog.Melden(Programm.T("Die LANVEDOR Cloud ist eingerichtet und läuft unter ", "LANVEDOR Cloud is set up and runs at ") + k.Adresse);
        });
        entfernen.Click += (_, _) => Arbeit(() =>
        {
            Installieren.Entfernen(false);
            return Task.CompletedTask;
        });
    }

    /// <summary>Die Linux-Felder als Zugang; Domain und E-Mail werden geprüft, bevor etwas hochgeladen wird.</summary>
    private LinuxSsh.Zugang Zugang() => new()
    {
        Host = server.Text,
        SshPort = (int)sshPort.Value,
        Benutzer = benutzer.Text,
        Passwort = passwort.Text,
        Schluessel = schluessel.Text,
        Port = (int)port.Value,
        Domain = Installieren.DomainPruefen(domain.Text),
        Email = Installieren.EmailPruefen(email.Text),
    };

    /// <summary>Knöpfe aus, solange gearbeitet wird; jeder Fehler endet in der Fehlermeldung.</summary>
    private async void Arbeit(Func<Task> arbeit)
    {
        // Disabling the whole button panel blocks a second click while a task runs. finally
        // re-enables it even after an error.
        knoepfe.Enabled = false;
        try { await arbeit(); }
        catch (Exception e) { LanvedorDialog.Melden(e.Message, true); }
        finally { knoepfe.Enabled = true; }
    }

    private void Schreiben(string zeile) => log.AppendText(zeile + Environment.NewLine);

    /// <summary>Oben anhängen: das zuletzt nach vorn geholte Element wird als letztes angedockt, also zuunterst.</summary>
    private static void Oben(Control ziel, Control c)
    {
        ziel.Controls.Add(c);
        c.BringToFront();
    }

    private static void Zeile(Control ziel, string text, Control feld)
    {
        // Each row is a 36-pixel panel with a 170-pixel label on the left and the field beside it,
        // 390 pixels wide.
        var zeile = new Panel { Dock = DockStyle.Top, Height = 36 };
        zeile.Controls.Add(new Label { Text = text, Location = new Point(0, 8), Size = new Size(170, 24), ForeColor = LanvedorDialog.Text2 });
        feld.Location = new Point(170, 4);
        feld.Width = 390;
        zeile.Controls.Add(feld);
        Oben(ziel, zeile);
    }

    private static TextBox Feld()
        => new() { BackColor = LanvedorDialog.Flaeche2, ForeColor = LanvedorDialog.Text1, BorderStyle = BorderStyle.FixedSingle };

    /// <summary>
    /// The range 1 to 65535 covers every usable TCP port number, for both the SSH and the web port.
    /// </summary>
    private static NumericUpDown Zahl(int wert)
        => new() { Minimum = 1, Maximum = 65535, Value = wert, BackColor = LanvedorDialog.Flaeche2, ForeColor = LanvedorDialog.Text1 };

    private static RadioButton Wahl(string text)
        => new() { Text = text, AutoSize = true, ForeColor = LanvedorDialog.Text1, Margin = new Padding(0, 6, 24, 0) };
}
