/*
 * Sets up a fresh program folder, starts Lauf on it and checks over real TCP that Caddy serves the
 * app page and that Stop ends Caddy and every php-cgi listener. It also checks that a missing
 * program folder gives a warning instead of servers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SelteNor.Tests;

public class LaufTests
{
    /// <summary>
    /// Returns true when anything accepts a TCP connection on that loopback port.
    /// </summary>
    private static bool Antwortet(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void DienstLiefertDieSeiteUndStopBeendetAlleServer()
    {
        using var u = new Umgebung();
        string programm = Path.Combine(u.Ordner, "programm");
        foreach (var teil in new[] { "php", "caddy", "app" })
            Process.Start("cp", $"-R \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, teil)}\" \"{programm}\"")!.WaitForExit();
        int port = Umgebung.FreierPort();
        Installieren.Einrichten(new Konfig { Ordner = programm, Port = port, PhpProzesse = 2 });

        // So wie CloudDienst.OnStart und OnStop.
        var lauf = new Lauf(Konfig.Laden());
        lauf.Start();
        string seite = "";
        try
        {
            var ende = DateTime.UtcNow.AddSeconds(30);
            // Polls every 300 ms for up to 30 seconds, because the servers need time before they
            // accept requests.
            while (!seite.Contains("Version 0.1.0") && DateTime.UtcNow < ende)
            {
                try { seite = new WebClient().DownloadString($"http://127.0.0.1:{port}/"); }
                catch (WebException) { Thread.Sleep(300); }
            }
        }
        finally { lauf.Stop(); }

        Assert.Contains("<title>LANVEDOR Cloud</title>", seite);
        Assert.Contains("Version 0.1.0", seite);
        // After Stop, nothing may still listen on the web port or on the FastCGI port of either
        // PHP process.
        Assert.False(Antwortet(port), "caddy läuft noch");
        Assert.False(Antwortet(Lauf.FcgiPort(0)), "php-cgi läuft noch");
        Assert.False(Antwortet(Lauf.FcgiPort(1)), "php-cgi läuft noch");
    }

    [Fact]
    public void OhneProgrammdateienMeldetLaufDieEinrichtungUndStartetNichts()
    {
        using var u = new Umgebung();
        int port = Umgebung.FreierPort();
        // The program folder stays empty, so php, caddy and app are all missing.
        Installieren.Einrichten(new Konfig { Ordner = Path.Combine(u.Ordner, "programm"), Port = port, PhpProzesse = 1 });
        var lauf = new Lauf(Konfig.Laden());
        using var gemeldet = new ManualResetEventSlim();
        string meldung = "";
        lauf.Meldung += m => { meldung = m; gemeldet.Set(); };
        lauf.Start();
        // Waits up to 10 seconds, because the warning comes from Lauf's own threads.
        bool kam = gemeldet.Wait(10000);
        lauf.Stop();

        Assert.True(kam);
        Assert.Equal(Programm.T("Programmdateien fehlen. Bitte die Einrichtung erneut ausführen.", "Program files missing. Please run setup again."), meldung);
        Assert.False(Antwortet(port));
    }
}
