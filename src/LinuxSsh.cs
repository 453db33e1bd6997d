/*
 * Sets up the cloud package on a remote Linux host over SSH using the SSH.NET library. Info turns
 * the user's Zugang entries into connection settings with key and/or password authentication.
 * Verbinden connects and maps failures through Klar into readable bilingual messages. Testen
 * probes the account for root, sudo, systemd, an existing install and the host address.
 * Installieren creates a private /tmp folder, uploads the embedded paket.tgz through Uebertragung
 * and runs install-linux.sh, with sudo where needed. It turns the script's output into progress
 * steps and removes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SelteNor
{
    /// <summary>Einrichtung auf einem Linux-Server per SSH. Das Paket liegt als Ressource im Programm.</summary>
    internal static class LinuxSsh
    {
        /// <summary>
        /// Holds the user's entries. SSH defaults to port 22 as root, and the web port defaults to
        /// 80. Passwort serves at once as sign-in password, key passphrase and sudo password.
        /// </summary>
        public sealed class Zugang
        {
            public string Host { get; set; }
            public int SshPort { get; set; } = 22;
            public string Benutzer { get; set; } = "root";
            public string Passwort { get; set; } = "";
            public string Schluessel { get; set; } = "";
            public int Port { get; set; } = 80;
            public string Domain { get; set; } = "";
            public string Email { get; set; } = "";
        }

        /// <summary>
        /// Builds the authentication list in this order: key, then password, then
        /// keyboard-interactive. It throws readable errors for a missing host, a missing key file
        /// or no credentials at all.
        /// </summary>
        internal static ConnectionInfo Info(Zugang z)
        {
            if (string.IsNullOrWhiteSpace(z.Host))
                throw new Exception(Programm.T("Bitte die Server-Adresse eintragen.", "Please enter the server address."));
            string benutzer = (z.Benutzer ?? "").Trim();
            if (benutzer.Length == 0) benutzer = "root";
            var auth = new List<AuthenticationMethod>();
            // Surrounding quotes are stripped, so a path pasted with quotes still resolves.
            string key = (z.Schluessel ?? "").Trim().Trim('"');
            if (key.Length > 0)
            {
                if (!File.Exists(key))
                    throw new Exception(Programm.T("Die Schlüsseldatei wurde nicht gefunden: ", "Key file not found: ") + key);
                PrivateKeyFile datei;
                try
                {
                    // A non-empty Passwort is used as the key passphrase.
                    datei = string.IsNullOrEmpty(z.Passwort)
                        ? new PrivateKeyFile(key)
                        : new PrivateKeyFile(key, z.Passwort);
                }
                catch (SshPassPhraseNullOrEmptyException)
                {
                    // This catch comes before the general one, so a passphrase-protected key with
                    // an empty Passwort gets its own hint.
                    throw new Exception(Programm.T(
                        "Der Schlüssel ist mit einem Kennwort geschützt. Bitte das Schlüssel-Kennwort ins Feld Passwort eintragen.",
                        "The key is protected by a passphrase. Please enter it in the password field."));
                }
                catch (Exception e)
                {
                    throw new Exception(Programm.T(
                        "Die Schlüsseldatei kann nicht gelesen werden (falsches Schlüssel-Kennwort oder unbekanntes Format). Unterstützt: OpenSSH und PuTTY (.ppk), RSA, Ed25519, ECDSA. ",
                        "The key file cannot be read (wrong passphrase or unknown format). Supported: OpenSSH and PuTTY (.ppk), RSA, Ed25519, ECDSA. ") + e.Message);
                }
                auth.Add(new PrivateKeyAuthenticationMethod(benutzer, datei));
            }
            // The password is added even when a key was given, so a server that rejects the key
            // can still accept the password.
            if (!string.IsNullOrEmpty(z.Passwort))
            {
                auth.Add(new PasswordAuthenticationMethod(benutzer, z.Passwort));
                // Manche Server verlangen das Passwort per Tastatur-Dialog statt „password".
                var tasta = new KeyboardInteractiveAuthenticationMethod(benutzer);
                tasta.AuthenticationPrompt += (_, e) =>
                {
                    // Every prompt of the keyboard dialog is answered with the same password.
                    foreach (var frage in e.Prompts) frage.Response = z.Passwort;
                };
                auth.Add(tasta);
            }
            if (auth.Count == 0)
                throw new Exception(Programm.T("Bitte Passwort oder Schlüsseldatei angeben.", "Please enter a password or key file."));
            // An SSH port of 0 or less falls back to 22. Each attempt waits 20 s, with one retry.
            return new ConnectionInfo(z.Host.Trim(), z.SshPort <= 0 ? 22 : z.SshPort, benutzer, auth.ToArray())
            { Timeout = TimeSpan.FromSeconds(20), RetryAttempts = 1 };
        }

        internal static void Verbinden(BaseClient c, ConnectionInfo info, Action<string>? fp = null)
        {
            // Only the command client sends a keep-alive, every 30 s.
            if (c is SshClient s) s.KeepAliveInterval = TimeSpan.FromSeconds(30);
            // Reports the SHA-256 fingerprint of the host key to fp, if given, and accepts the
            // key.
            c.HostKeyReceived += (_, e) => { fp?.Invoke(e.FingerPrintSHA256); e.CanTrust = true; };
            try { c.Connect(); }
            catch (Exception e) { throw Klar(e, info); }
        }

        /// <summary>
        /// Wraps known connection errors in a message naming host:port and appends the technical
        /// text. The original exception is kept as the inner exception. For example, a wrong
        /// password gives SshAuthenticationException, which becomes the "refused" message. Unknown
        /// types are returned unchanged.
        /// </summary>
        internal static Exception Klar(Exception x, ConnectionInfo info)
        {
            string adresse = $"{info.Host}:{info.Port}";
            string technisch = " (" + x.Message + ")";
            switch (x)
            {
                case SshAuthenticationException _:
                    return new Exception(Programm.T(
                        "Anmeldung bei " + adresse + " abgelehnt. Bitte Benutzer, Passwort bzw. Schlüsseldatei prüfen. Viele Server erlauben nur die Anmeldung mit SSH-Schlüssel.",
                        "Sign-in to " + adresse + " was refused. Please check user, password or key file. Many servers only allow key sign-in.") + technisch, x);
                // The specific socket codes are tested before the general SocketException case
                // below, which would otherwise catch them.
                case System.Net.Sockets.SocketException se when se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                                                            || se.SocketErrorCode == System.Net.Sockets.SocketError.NoData:
                    return new Exception(Programm.T(
                        "Die Adresse " + info.Host + " ist unbekannt. Bitte Schreibweise prüfen.",
                        "The address " + info.Host + " is unknown. Please check the spelling.") + technisch, x);
                case System.Net.Sockets.SocketException se when se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused:
                    return new Exception(Programm.T(
                        adresse + " lehnt die Verbindung ab. Läuft dort SSH, und stimmt der SSH-Port?",
                        adresse + " refuses the connection. Is SSH running there and is the SSH port right?") + technisch, x);
                // All other socket errors and both timeout types share the "does not answer"
                // message.
                case System.Net.Sockets.SocketException _:
                case SshOperationTimeoutException _:
                case TimeoutException _:
                    return new Exception(Programm.T(
                        adresse + " antwortet nicht. Bitte Adresse, SSH-Port und Firewall prüfen. Ist der Server eingeschaltet?",
                        adresse + " does not answer. Please check address, SSH port and firewall. Is the server switched on?") + technisch, x);
                case SshConnectionException _:
                    return new Exception(Programm.T(
                        "Die Verbindung zu " + adresse + " wurde vom Server getrennt. Eventuell sperrt der Server nach Fehlversuchen kurz (fail2ban). Bitte ein paar Minuten warten.",
                        "The server " + adresse + " closed the connection. It may block briefly after failed attempts (fail2ban). Please wait a few minutes.") + technisch, x);
                default:
                    return x;
            }
        }

        /// <summary>
        /// Returns only standard output, trimmed, and never looks at the exit status. Callers
        /// therefore test for "ja" or "0" echoed by the command itself.
        /// </summary>
        internal static string Lauf(SshClient c, string befehl)
        {
            using var cmd = c.RunCommand(befehl);
            return (cmd.Result ?? "").Trim();
        }

        /// <summary>
        /// Quotes for the POSIX shell: the input it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        internal static string Q(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";

        /// <summary>Prüft Zugang, Rechte und ob der Server Linux ist.</summary>
        public static object Testen(Zugang z)
        {
            var info = Info(z);
            using var c = new SshClient(info);
            string? fp = null;
            Verbinden(c, info, f => fp = f);
            // Reads PRETTY_NAME from os-release and falls back to the kernel name from uname -s.
            string os = Lauf(c, ". /etc/os-release 2>/dev/null; echo \"${PRETTY_NAME:-$(uname -s)}\"");
            string arch = Lauf(c, "uname -m");
            bool root = Lauf(c, "id -u") == "0";
            bool sudo = !root && Lauf(c, "command -v sudo >/dev/null && echo ja") == "ja";
            // sudo -n true succeeds only when sudo needs no password.
            bool sudoOhnePasswort = !root && sudo && Lauf(c, "sudo -n true 2>/dev/null && echo ja") == "ja";
            bool systemd = Lauf(c, "[ -d /run/systemd/system ] && echo ja") == "ja";
            // Extracts the version constant from an existing installation. The result is empty
            // when none is found.
            string vorhanden = Lauf(c, "sed -n \"s/.*LANVEDOR_CLOUD_VERSION = '\\([^']*\\)'.*/\\1/p\" /opt/lanvedor-cloud/kern/Basis.php 2>/dev/null | head -1");
            // Takes the first address reported by hostname -I. An empty result falls back to Host
            // in the returned object.
            string ziel = Lauf(c, "hostname -I 2>/dev/null | awk '{print $1}'");
            c.Disconnect();
            if (!root && !sudo) throw new Exception(Programm.T(
                "Dieser Benutzer ist nicht root und auf dem Server gibt es kein sudo. Bitte als root anmelden.",
                "This user is not root and the server has no sudo. Please sign in as root."));
            // Without a password, sudo -S in Installieren would have nothing to read.
            if (!root && !sudoOhnePasswort && string.IsNullOrEmpty(z.Passwort)) throw new Exception(Programm.T(
                "Dieser Benutzer braucht für sudo ein Passwort. Bitte das Passwort eintragen oder als root anmelden.",
                "This user needs a password for sudo. Please enter it or sign in as root."));
            // Returns an anonymous object. Its sudo field is true for root too.
            return new { os, arch, root, sudo = root || sudo, systemd, installiert = vorhanden,
                ip = string.IsNullOrEmpty(ziel) ? z.Host : ziel, fingerabdruck = fp };
        }

        /// <summary>Lädt das mitgelieferte Paket hoch und richtet es mit install-linux.sh ein.</summary>
        public static async System.Threading.Tasks.Task Installieren(Zugang z, Action<string> log, Action<int, string> schritt)
        {
            // Runs on a worker thread, so log and schritt are called from that thread and not from
            // the caller's.
            await System.Threading.Tasks.Task.Run(() =>
            {
                schritt(5, Programm.T("Verbinden", "Connecting"));
                var info = Info(z);
                using var c = new SshClient(info);
                Verbinden(c, info);
                bool root = Lauf(c, "id -u") == "0";
                bool sudoOhnePasswort = !root && Lauf(c, "sudo -n true 2>/dev/null && echo ja") == "ja";
                // Eight random hex characters keep parallel setups apart. chmod 700 keeps the
                // folder private to the user.
                string tmp = "/tmp/lanvedor-cloud-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Lauf(c, "mkdir -p " + tmp + " && chmod 700 " + tmp);
                // Lauf ignores exit codes, so the folder is checked separately.
                if (Lauf(c, "[ -d " + tmp + " ] && [ -w " + tmp + " ] && echo ja") != "ja")
                    throw new Exception(Programm.T("Auf dem Server kann kein Arbeitsordner unter /tmp angelegt werden.", "Cannot create a work folder under /tmp on the server."));
                try
                {
                    schritt(15, Programm.T("Paket hochladen", "Uploading package"));
                    using (var daten = Programm.Ressource("paket.tgz")!)
                    {
                        long laenge = daten.Length;
                        using var u = new Uebertragung(c, info, log);
                        // Maps upload bytes onto 15..40 percent. Halfway through gives 15 + 12 =
                        // 27. Max(1, …) avoids dividing by zero for an empty package.
                        u.Datei(daten, tmp + "/paket.tgz", n => schritt(15 + (int)(n * 25 / Math.Max(1, laenge)), Programm.T("Paket hochladen", "Uploading package")));
                    }
                    log(Programm.T("Paket hochgeladen und geprüft.", "Package uploaded and verified."));
                    schritt(45, Programm.T("Einrichten (PHP, Caddy, Zeitplan), kann einige Minuten dauern", "Installing (PHP, Caddy, schedule), may take a few minutes"));
                    // Uses no prefix for root and non-interactive sudo where allowed. Otherwise
                    // sudo -S reads the password from stdin, and -p '' keeps the prompt text out
                    // of the output.
                    string praefix = root ? "" : sudoOhnePasswort ? "sudo -n " : "sudo -S -p '' ";
                    string domain = SelteNor.Installieren.DomainPruefen(z.Domain);
                    string mail = SelteNor.Installieren.EmailPruefen(z.Email);
                    // Adds an option only when its value is present. Port 8080 without domain or
                    // mail gives just " --port 8080", and text values are shell-quoted with Q.
                    string opt = (z.Port > 0 ? $" --port {z.Port}" : "") + (domain.Length > 0 ? " --domain " + Q(domain) : "") + (mail.Length == 0 ? "" : " --email " + Q(mail));
                    // 2>&1 sends all script output into the log. The trailing echo prints the exit
                    // status of the cd/tar/sh chain, so a failed extraction also shows as nonzero.
                    string befehl = "cd " + tmp + " && tar xzf paket.tgz && " + praefix + "sh install-linux.sh" + opt + " 2>&1; echo \"__ENDE__$?\"";
                    using var cmd = c.CreateCommand(befehl);
                    cmd.CommandTimeout = TimeSpan.FromMinutes(30);
                    var async = cmd.BeginExecute();
                    // The password line is written once and the stream is closed, which ends stdin
                    // for sudo.
                    if (!root && !sudoOhnePasswort)
                        using (var stdin = cmd.CreateInputStream())
                        {
                            var pw = System.Text.Encoding.UTF8.GetBytes(z.Passwort + "\n");
                            stdin.Write(pw, 0, pw.Length);
                        }
                    var antwort = new StreamReader(cmd.OutputStream, System.Text.Encoding.UTF8);
                    int ergebnis = -1;
                    int schrittw = 45;
                    // Loops until the command has finished and the output is fully read. An empty
                    // read pauses 150 ms.
                    while (!async.IsCompleted || !antwort.EndOfStream)
                    {
                        string? zeile = antwort.ReadLine();
                        if (zeile == null) { Thread.Sleep(150); continue; }
                        if (zeile.StartsWith("__ENDE__"))
                        {
                            // If the marker never appears, ergebnis stays -1 and the setup counts
                            // as failed.
                            int.TryParse(zeile.Substring(8), out ergebnis);
                            continue;
                        }
                        // Each "== " heading advances progress by 8, capped at 95: 45, 53, 61 and
                        // so on.
                        if (zeile.StartsWith("== ")) { schrittw = Math.Min(95, schrittw + 8); schritt(schrittw, zeile.Trim('=', ' ')); }
                        log(zeile);
                    }
                    cmd.EndExecute(async);
                    if (ergebnis != 0)
                        throw new Exception(Programm.T("Die Einrichtung auf dem Server ist fehlgeschlagen (siehe Protokoll oben).", "Setup on the server failed (see log above)."));
                }
                finally
                {
                    // Best-effort cleanup that runs on success and failure alike, but only while
                    // the connection still exists.
                    try { if (c.IsConnected) { Lauf(c, "rm -rf " + tmp); c.Disconnect(); } } catch { }
                }
                // 100 percent is reported only after a successful run, since any failure throws
                // before this line.
                schritt(100, Programm.T("Fertig", "Done"));
            });
        }

        /// <summary>Lädt per SFTP hoch; klappt das nicht (strenge SFTP-Regeln des Servers),
        /// schreibt das Programm über einen ganz normalen Befehlskanal auf den Server.</summary>
        internal sealed class Uebertragung : IDisposable
        {
            private readonly SshClient c;
            private readonly ConnectionInfo info;
            private readonly Action<string> log;
            private SftpClient? sftp;
            private bool ohneSftp;
            private string? sftpFehler;

            public Uebertragung(SshClient c, ConnectionInfo info, Action<string> log)
            {
                this.c = c;
                this.info = info;
                this.log = log;
            }

            /// <summary>Schreibt einen Datenstrom auf den Server und prüft die Länge.</summary>
            public void Datei(Stream daten, string ziel, Action<long>? fort = null)
            {
                long laenge = daten.Length;
                // Rewinds the stream, because Length alone does not reset a stream that was
                // already read.
                daten.Position = 0;
                bool geschafft = false;
                if (!ohneSftp)
                {
                    try
                    {
                        if (sftp == null)
                        {
                            // The SFTP client is created and connected on first use only, with a
                            // 5-minute operation timeout.
                            sftp = new SftpClient(info) { OperationTimeout = TimeSpan.FromMinutes(5) };
                            Verbinden(sftp, info);
                        }
                        sftp.UploadFile(daten, ziel, true, n => fort?.Invoke((long)n));
                        geschafft = true;
                    }
                    catch (Exception e)
                    {
                        ohneSftp = true;
                        sftpFehler = e.Message;
                        try { sftp?.Dispose(); } catch { }
                        sftp = null;
                        log?.Invoke(Programm.T("SFTP geht hier nicht, lade über SSH hoch …", "SFTP does not work here, uploading via SSH …") + " (" + e.Message + ")");
                        // The stream is rewound because the failed attempt may have read part of
                        // it.
                        daten.Position = 0;
                    }
                }
                if (!geschafft)
                {
                    // The data is streamed in 64 KB chunks into "cat" on the target. Closing stdin
                    // afterwards sends end-of-file, which lets cat finish.
                    using var cmd = c.CreateCommand("cat > " + Q(ziel));
                    cmd.CommandTimeout = TimeSpan.FromMinutes(30);
                    var async = cmd.BeginExecute();
                    using (var stdin = cmd.CreateInputStream())
                    {
                        var puffer = new byte[64 * 1024];
                        long gesendet = 0;
                        int n;
                        while ((n = daten.Read(puffer, 0, puffer.Length)) > 0)
                        {
                            stdin.Write(puffer, 0, n);
                            gesendet += n;
                            fort?.Invoke(gesendet);
                        }
                    }
                    cmd.EndExecute(async);
                }
                // Both upload paths are checked by comparing wc -c with the source length. An
                // unparsable answer also fails.
                string erhalten = LinuxSsh.Lauf(c, "wc -c < " + Q(ziel) + " 2>/dev/null");
                if (!long.TryParse(erhalten.Trim(), out long groesse) || groesse != laenge)
                    throw new Exception(Programm.T(
                        $"Das Hochladen nach {ziel} ist nicht vollständig angekommen ({(string.IsNullOrEmpty(erhalten) ? "0" : erhalten)} von {laenge} Bytes). Ist dort genug Platz und darf der Benutzer dort schreiben?",
                        $"The upload to {ziel} did not arrive completely ({(string.IsNullOrEmpty(erhalten) ? "0" : erhalten)} of {laenge} bytes). Is there enough space and may the user write there?") + (sftpFehler != null ? " (SFTP: " + sftpFehler + ")" : ""));
            }

            /// <summary>
            /// Closes only the SFTP client. The SshClient belongs to the caller.
            /// </summary>
            public void Dispose()
            {
                try { if (sftp?.IsConnected == true) sftp.Disconnect(); sftp?.Dispose(); } catch { }
            }
        }
    }
}
