/*
 * Validates the domain and e-mail, saves the settings, and generates a Caddyfile that points Caddy
 * at the app folder with one FastCGI upstream per PHP process. It then starts the result either as
 * a Windows service through sc.exe or as a tray process registered under the machine's Run key.
 * Einrichten must run before Starten, because Starten only launches and reads nothing from the
 * form. Entfernen undoes the service and autostart entries and ends other running instances, but
 * leaves every file in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelteNor;

/// <summary>Einrichtung auf diesem PC: Einstellungen, Caddyfile, Windows-Dienst oder Autostart mit Infobereich.</summary>
internal static class Installieren
{
    private const string Autostart = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Callers anchor this pattern. The lookahead limits the rest of the input to 253 characters.
    /// Each label is 1 to 63 letters, digits or inner hyphens, and the last label is 2 to 63
    /// letters, so "example" and "-a.example.org" fail.
    /// </summary>
    private const string DomainMuster = @"(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,63}";

    /// <summary>Die Domain ohne Leerraum; leer ist erlaubt.</summary>
    public static string DomainPruefen(string? domain)
    {
        string d = (domain ?? "").Trim();
        // With the added anchors, text that merely contains a domain fails. "a.example.org; rm -rf
        // /" is rejected because of its trailing part.
        if (d.Length > 0 && !Regex.IsMatch(d, "^" + DomainMuster + "$"))
            throw new Exception(Programm.T("Das ist keine gültige Domain: ", "This is not a valid domain: ") + d);
        return d;
    }

    /// <summary>Die E-Mail-Adresse ohne Leerraum; leer ist erlaubt.</summary>
    public static string EmailPruefen(string? email)
    {
        string m = (email ?? "").Trim();
        // The local part allows only letters, digits and ._%+-. The part after the at sign reuses
        // the domain rule, so the 253-character limit applies only to that part.
        if (m.Length > 0 && !Regex.IsMatch(m, "^[A-Za-z0-9._%+-]+@" + DomainMuster + "$"))
            throw new Exception(Programm.T("Das ist keine gültige E-Mail-Adresse: ", "This is not a valid e-mail address: ") + m);
        return m;
    }

    /// <summary>Prüft Domain und E-Mail, speichert die Einstellungen und schreibt das Caddyfile.</summary>
    public static void Einrichten(Konfig k)
    {
        // Validation runs before Speichern, so invalid input throws before the settings file or
        // the caddy folder is written.
        k.Domain = DomainPruefen(k.Domain);
        k.Email = EmailPruefen(k.Email);
        k.Speichern();
        var caddy = new StringBuilder();
        // The global options block is written only when an e-mail is given. Caddy uses that
        // address when it registers certificates.
        if (k.Email.Length > 0) caddy.Append("{\n\temail ").Append(k.Email).Append("\n}\n\n");
        caddy.Append("http://:").Append(k.Port).Append(k.Domain.Length > 0 ? ", " + k.Domain : "").Append(" {\n");
        // Backslashes become forward slashes so the Windows path fits the quoted Caddyfile string.
        caddy.Append("\troot * \"").Append(Path.Combine(k.Ordner, "app").Replace('\\', '/')).Append("\"\n");
        caddy.Append("\tphp_fastcgi");
        // There is one upstream per PHP process, with the count passed through Kompat.Clamp
        // between 1 and 16. For two processes the tests expect ports 9701 and 9702.
        for (int i = 0; i < Kompat.Clamp(k.PhpProzesse, 1, 16); i++) caddy.Append(" 127.0.0.1:").Append(Lauf.FcgiPort(i));
        caddy.Append("\n\tfile_server\n}\n");
        Directory.CreateDirectory(Path.Combine(k.Ordner, "caddy"));
        File.WriteAllText(Path.Combine(k.Ordner, "caddy", "Caddyfile"), caddy.ToString());
    }

    /// <summary>Auf einem Server als Windows-Dienst, sonst per Autostart im Infobereich starten.</summary>
    public static void Starten()
    {
        string exe = "\"" + Kompat.ProcessPath + "\"";
        if (Programm.IstServer())
        {
            // Stopping first lets a running service be reconfigured. The exit code is ignored
            // because the service may not exist yet.
            Sc("stop " + Programm.DienstName);
            // sc.exe needs a space after each "name=". The quotes around the exe path are escaped
            // because the whole binPath value is itself quoted.
            string optionen = " " + Programm.DienstName + " binPath= \"" + exe.Replace("\"", "\\\"") + " --dienst\" start= auto DisplayName= \"" + Programm.Anzeige + "\"";
            // create fails when the service already exists, and config then updates it. Setup
            // counts as failed only when both calls fail.
            if (Sc("create" + optionen) != 0 && Sc("config" + optionen) != 0)
                throw new Exception(Programm.T("Der Windows-Dienst konnte nicht eingerichtet werden.", "The Windows service could not be set up."));
            Sc("start " + Programm.DienstName);
            return;
        }
        // This Run entry is machine-wide, so the tray starts for every user who logs on. Writing
        // under HKLM needs administrator rights.
        using (var run = Registry.LocalMachine.CreateSubKey(Autostart))
            run.SetValue(Programm.DienstName, exe + " --tray");
        // Earlier tray or window instances end before the new tray starts, so the new one's
        // single-instance mutex is free.
        AndereBeenden();
        Process.Start(new ProcessStartInfo(Kompat.ProcessPath, "--tray") { UseShellExecute = false });
    }

    /// <summary>Nimmt Dienst, Autostart und laufende Programmteile weg; Daten und Programmdateien bleiben.</summary>
    public static void Entfernen(bool still)
    {
        // With still set, both the question and the final notice are skipped; the test calls it
        // that way.
        if (!still && !LanvedorDialog.Fragen(Programm.T(
                "LANVEDOR Cloud von diesem PC entfernen? Dienst, Autostart und laufende Programmteile werden beendet; Daten und Programmdateien bleiben erhalten.",
                "Remove LANVEDOR Cloud from this PC? Service, autostart and running parts are ended; data and program files stay."),
                Programm.T("Entfernen", "Remove"), Programm.T("Abbrechen", "Cancel"), true))
            return;
        // An exception from launching sc.exe is swallowed, so removal still goes on to the
        // autostart entry. Nonzero exit codes are ignored too.
        try
        {
            Sc("stop " + Programm.DienstName);
            Sc("delete " + Programm.DienstName);
        }
        catch { }
        // A missing key gives null, and DeleteValue with false doesn't throw for a missing value,
        // so removing twice is harmless.
        using (var run = Registry.LocalMachine.OpenSubKey(Autostart, true))
            run?.DeleteValue(Programm.DienstName, false);
        AndereBeenden();
        if (!still)
            LanvedorDialog.Melden(Programm.T("LANVEDOR Cloud wurde von diesem PC entfernt.", "LANVEDOR Cloud was removed from this PC."));
    }

    /// <summary>Beendet die anderen laufenden Prozesse dieses Programms (Infobereich, Fenster) samt ihren Kindprozessen.</summary>
    private static void AndereBeenden()
    {
        // Processes are matched by this executable's file name, and the current process is
        // skipped. Kill(true) also ends child processes, and failures such as an already exited
        // process are ignored.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Kompat.ProcessPath)).Where(p => p.Id != Kompat.ProcessId))
        {
            try { p.Kill(true); p.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>
    /// Runs sc.exe without a window, waits for it to finish and returns its exit code, where 0
    /// means success.
    /// </summary>
    private static int Sc(string argumente)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", argumente) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
