/*
 * Supervises the local web stack. Start launches one watcher thread per php-cgi FastCGI worker and
 * one for Caddy, plus a scheduler thread that runs cron.php every five minutes. Each watcher
 * restarts its process whenever it exits, backing off when it exits quickly. While a process runs,
 * its Process object sits in a shared list guarded by sperre. Stop sets the volatile flag that
 * every loop and every Schlafen call checks, then kills what is in the list. NeuStarten kills the
 * same processes without setting the flag, so the watchers bring them back up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelteNor
{
    /// <summary>Startet und überwacht PHP (FastCGI), Caddy und den Aufgabenplan.</summary>
    internal sealed class Lauf : IDisposable
    {
        private readonly Konfig k;
        private volatile bool stop;
        public event Action<string> Meldung;

        private readonly List<Process> laufende = new List<Process>();
        private readonly object sperre = new object();

        public Lauf(Konfig k) => this.k = k;

        public static string Php(Konfig k) => Path.Combine(k.Ordner, "php", "php.exe");
        public static string PhpCgi(Konfig k) => Path.Combine(k.Ordner, "php", "php-cgi.exe");
        public static string Caddy(Konfig k) => Path.Combine(k.Ordner, "caddy", "caddy.exe");
        /// <summary>
        /// Worker index i maps to port 9701 + i, so four workers listen on 9701 to 9704.
        /// </summary>
        public static int FcgiPort(int i) => 9701 + i;

        public void Start()
        {
            stop = false;
            // The configured count is clamped to 1..16, so 0 still starts one worker and 40 starts
            // sixteen.
            for (int i = 0; i < Kompat.Clamp(k.PhpProzesse, 1, 16); i++)
            {
                // This copies the loop variable so each lambda keeps its own index. The lambda is
                // run again on every restart.
                int ii = i;
                // PHP_FCGI_MAX_REQUESTS makes php-cgi exit after 5000 requests, and the watcher
                // then starts a fresh one. PHPRC points it at the bundled php folder.
                Waechter("php-cgi " + ii, () => new ProcessStartInfo(PhpCgi(k), $"-b 127.0.0.1:{FcgiPort(ii)}"),
                    si => { si.Environment["PHP_FCGI_MAX_REQUESTS"] = "5000"; si.Environment["PHPRC"] = Path.Combine(k.Ordner, "php"); });
            }
            Waechter("caddy", () => new ProcessStartInfo(Caddy(k), "run --config \"" + Path.Combine(k.Ordner, "caddy", "Caddyfile") + "\" --adapter caddyfile"),
                si => { si.Environment["XDG_DATA_HOME"] = Path.Combine(Konfig.Basisordner, "caddy"); si.Environment["XDG_CONFIG_HOME"] = Path.Combine(Konfig.Basisordner, "caddy"); });
            // This is a background thread, so it never keeps the process alive on its own.
            new Thread(Zeitplan) { IsBackground = true, Name = "LANVEDOR Cloud Zeitplan" }.Start();
        }

        private void Waechter(string name, Func<ProcessStartInfo> neu, Action<ProcessStartInfo> umgebung)
        {
            new Thread(() =>
            {
                // The back-off delay between restarts starts at 2 s and is kept across iterations
                // of this watcher.
                int wartezeit = 2000;
                while (!stop)
                {
                    var start = DateTime.UtcNow;
                    try
                    {
                        var si = neu();
                        // A missing executable is reported, then checked again every 30 s. The
                        // continue skips the back-off calculation.
                        if (!File.Exists(si.FileName))
                        {
                            Meldung?.Invoke(Programm.T("Programmdateien fehlen. Bitte die Einrichtung erneut ausführen.", "Program files missing. Please run setup again."));
                            Protokoll.Schreiben(si.FileName + " fehlt"); Schlafen(30000); continue;
                        }
                        si.UseShellExecute = false; si.CreateNoWindow = true;
                        si.WorkingDirectory = Path.Combine(k.Ordner, "app");
                        // Both streams are redirected and read asynchronously below, so the child
                        // never blocks on a full pipe buffer.
                        si.RedirectStandardOutput = true; si.RedirectStandardError = true;
                        umgebung(si);
                        using var p = Process.Start(si)!;
                        lock (sperre) laufende.Add(p);
                        // Standard output is logged only for caddy, while standard error is logged
                        // for every process.
                        p.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data) && name == "caddy") Protokoll.Schreiben(name + ": " + e.Data); };
                        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Protokoll.Schreiben(name + ": " + e.Data); };
                        p.BeginOutputReadLine(); p.BeginErrorReadLine();
                        p.WaitForExit();
                        // Removing the process after it exits keeps Stop and NeuStarten from
                        // touching dead processes.
                        lock (sperre) laufende.Remove(p);
                        if (!stop && name == "caddy") Protokoll.Schreiben(name + $" beendet (Code {p.ExitCode})");
                    }
                    catch (Exception e) { Protokoll.Schreiben(name + " Startfehler: " + e.Message); }
                    if (stop) break;
                    // A run longer than 60 s resets the delay to 500 ms. Quick exits double it
                    // from the previous value: 4 s, 8 s, 16 s and so on, capped at 60 s.
                    bool schnell = (DateTime.UtcNow - start).TotalSeconds > 60;
                    wartezeit = schnell ? 500 : Math.Min(wartezeit * 2, 60000);
                    // Only a quick Caddy exit raises a user message. Long runs restart silently.
                    if (!schnell && name == "caddy") Meldung?.Invoke(Programm.T("Der Webserver der Cloud wurde beendet und startet neu. Details im Protokoll.", "The cloud web server stopped and is restarting. See the log."));
                    Schlafen(wartezeit);
                }
            }) { IsBackground = true, Name = "LANVEDOR Cloud " + name }.Start();
        }

        private void Zeitplan()
        {
            // Waits 20 s after start before the first run. Each cron.php run may take up to 240 s
            // before it is killed together with its children, then the loop pauses 300 s.
            Schlafen(20000);
            while (!stop)
            {
                try
                {
                    var si = new ProcessStartInfo(Php(k), "-c \"" + Path.Combine(k.Ordner, "php") + "\" \"" + Path.Combine(k.Ordner, "app", "cron.php") + "\"");
                    si.UseShellExecute = false; si.CreateNoWindow = true; si.WorkingDirectory = Path.Combine(k.Ordner, "app");
                    using (var p = Process.Start(si)!) { if (!p.WaitForExit(240000)) p.Kill(true); }
                }
                catch (Exception e) { Protokoll.Schreiben("Zeitplan: " + e.Message); }
                Schlafen(300000);
            }
        }

        /// <summary>In 250-ms-Häppchen, damit ein Dienst-Stopp nicht 30 s warten muss.</summary>
        private void Schlafen(int ms)
        {
            // Integer division means 30000 ms gives 120 steps, and values below 250 do not sleep
            // at all.
            for (int i = 0; i < ms / 250 && !stop; i++) Thread.Sleep(250);
        }

        public void Stop()
        {
            stop = true;
            List<Process> ps;
            // The list is copied under the lock, so the kills run outside it while watchers remove
            // exited processes concurrently.
            lock (sperre) ps = laufende.ToList();
            foreach (var p in ps)
            {
                // Each kill waits up to 5 s. Errors are swallowed because a process can exit
                // between the check and the kill.
                try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(5000); } } catch { }
            }
        }

        /// <summary>Beendet die Server-Prozesse; die Wächter starten sie neu.</summary>
        public void NeuStarten()
        {
            List<Process> ps;
            lock (sperre) ps = laufende.ToList();
            foreach (var p in ps)
            {
                // The flag stays false, so watchers restart at once. A process that ran over 60 s
                // counts as long-running and is back after 500 ms.
                try { if (!p.HasExited) p.Kill(true); } catch { }
            }
        }

        /// <summary>
        /// Disposing is the same as stopping.
        /// </summary>
        public void Dispose() => Stop();
    }
}
