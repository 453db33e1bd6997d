/*
 * Runs a local OpenSSH server as a shared xUnit class fixture and drives LinuxSsh against it. The
 * tests cover a connection test, a full install and the messages for missing or refused
 * credentials. Because the server is this machine, the files the install writes are checked
 * directly under /opt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SelteNor.Tests;

/// <summary>OpenSSH's sshd auf 127.0.0.1 als "Linux-Server", mit eigenem Host-Schlüssel und einem ed25519-Schlüssel für root.</summary>
public sealed class Sshd : IDisposable
{
    /// <summary>
    /// Each fixture gets its own folder for keys and the server config.
    /// </summary>
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "seltenor-sshd-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = Umgebung.FreierPort();
    private readonly Process sshd;

    public string Schluessel => Path.Combine(Ordner, "root");
    public string Fremd => Path.Combine(Ordner, "fremd");

    public Sshd()
    {
        Directory.CreateDirectory(Ordner);
        // sshd won't start without its privilege separation directory.
        Directory.CreateDirectory("/run/sshd");
        // Creates three ed25519 keys without passphrases: the host key, the root key whose public
        // half is authorized, and fremd, which the server never accepts.
        foreach (var name in new[] { "host", "root", "fremd" })
            Process.Start("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Path.Combine(Ordner, name)}")!.WaitForExit();
        // Listens on loopback only and authorizes just root.pub. StrictModes and PAM are off, so
        // the temp folder's permissions and the system login setup don't block sign-in.
        File.WriteAllText(Path.Combine(Ordner, "sshd_config"),
            $"ListenAddress 127.0.0.1\nPort {Port}\nHostKey {Ordner}/host\nPermitRootLogin yes\nAuthorizedKeysFile {Ordner}/root.pub\n"
            + "StrictModes no\nUsePAM no\nSubsystem sftp internal-sftp\n");
        // -D keeps sshd in the foreground so Dispose can kill it. -e logs to stderr, which
        // BeginErrorReadLine keeps draining.
        sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {Ordner}/sshd_config") { UseShellExecute = false, RedirectStandardError = true })!;
        sshd.BeginErrorReadLine();
        // Waits up to 10 seconds, in 100 ms steps, until the port accepts connections.
        for (var ende = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < ende; Thread.Sleep(100))
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Key-only access with no password set.
    /// </summary>
    internal LinuxSsh.Zugang Zugang(string schluessel) => new() { Host = "127.0.0.1", SshPort = Port, Schluessel = schluessel };

    public void Dispose()
    {
        try { sshd.Kill(); sshd.WaitForExit(5000); } catch { }
        try { Directory.Delete(Ordner, true); } catch { }
    }
}

public class LinuxSshTests : IClassFixture<Sshd>
{
    private readonly Sshd server;
    public LinuxSshTests(Sshd server) => this.server = server;

    /// <summary>
    /// Reads a result property by name through reflection; a missing property makes the call throw.
    /// </summary>
    private static object? Wert(object ergebnis, string name) => ergebnis.GetType().GetProperty(name)!.GetValue(ergebnis);

    [Fact]
    public void TestenMeldetRootUndDasSystem()
    {
        var ergebnis = LinuxSsh.Testen(server.Zugang(server.Schluessel));

        Assert.Equal(true, Wert(ergebnis, "root"));
        // The server is this machine, so the reported os must match PRETTY_NAME from the local
        // os-release file.
        Assert.Contains(File.ReadAllText("/etc/os-release").Split('\n'), z => z == $"PRETTY_NAME=\"{Wert(ergebnis, "os")}\"");
        Assert.False(string.IsNullOrEmpty((string?)Wert(ergebnis, "fingerabdruck")));
    }

    [Fact]
    public async System.Threading.Tasks.Task InstallierenLaeuftBis100UndTestenSiehtDieVersion()
    {
        // Removes any earlier install so this run starts from scratch.
        Process.Start("rm", "-rf /opt/lanvedor-cloud")!.WaitForExit();
        var schritte = new List<int>();
        var zeilen = new List<string>();
        var z = server.Zugang(server.Schluessel);
        z.Port = 8090;
        z.Domain = "cloud.example.org";

        await LinuxSsh.Installieren(z, zeilen.Add, (n, _) => schritte.Add(n));

        // The last progress value must be 100.
        Assert.Equal(100, schritte[schritte.Count - 1]);
        Assert.Contains("== Done", zeilen);
        Assert.True(File.Exists("/opt/lanvedor-cloud/index.php"));
        Assert.Contains("http://:8090, cloud.example.org {", File.ReadAllText("/opt/lanvedor-cloud/Caddyfile"));
        // Afterwards the connection test must report the version just installed.
        Assert.Equal("0.1.0", Wert(LinuxSsh.Testen(z), "installiert"));
    }

    [Fact]
    public void ZugangOhneAnmeldungOderMitFremdemSchluesselGibtSeineMeldung()
    {
        // With neither a password nor a key, the error is raised before any connection.
        var ohne = Assert.ThrowsAny<Exception>(() => LinuxSsh.Testen(server.Zugang("")));
        Assert.Equal(Programm.T("Bitte Passwort oder Schlüsseldatei angeben.", "Please enter a password or key file."), ohne.Message);

        var fremd = Assert.ThrowsAny<Exception>(() => LinuxSsh.Testen(server.Zugang(server.Fremd)));
        // The fremd key is not authorized, so sign-in is refused and the message names host and
        // port.
        Assert.StartsWith(Programm.T("Anmeldung bei 127.0.0.1:" + server.Port + " abgelehnt.", "Sign-in to 127.0.0.1:" + server.Port + " was refused."), fremd.Message);
    }
}
