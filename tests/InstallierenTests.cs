/*
 * Tests setup, validation and removal. Umgebung supplies a temporary data and program folder, and
 * the removal test uses the real HKLM Run key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SelteNor.Tests;

public class InstallierenTests
{
    [Fact]
    public void EinrichtenSpeichertDieEinstellungenUndSchreibtDasCaddyfile()
    {
        using var u = new Umgebung();
        string programm = Path.Combine(u.Ordner, "programm");
        // The domain is given with surrounding spaces to check that Einrichten trims it before
        // saving and before writing the Caddyfile.
        Installieren.Einrichten(new Konfig { Ordner = programm, Port = 8080, PhpProzesse = 2, Domain = " cloud.example.org ", Email = "admin@example.org" });

        var k = Konfig.Laden();
        Assert.Equal((programm, 8080, 2, "cloud.example.org", "admin@example.org"), (k.Ordner, k.Port, k.PhpProzesse, k.Domain, k.Email));
        Assert.Equal("http://localhost:8080/", k.Adresse);
        Assert.Equal("https://cloud.example.org/", k.Oeffentlich);
        string caddyfile = File.ReadAllText(Path.Combine(programm, "caddy", "Caddyfile"));
        Assert.Contains("email admin@example.org", caddyfile);
        Assert.Contains("http://:8080, cloud.example.org {", caddyfile);
        // Two PHP processes give two upstreams, and the trailing newline shows that no further
        // port follows.
        Assert.Contains("php_fastcgi 127.0.0.1:9701 127.0.0.1:9702\n", caddyfile);

        // A second setup on port 80 without domain or e-mail overwrites the file. The address then
        // omits the port, and the public address falls back to it.
        Installieren.Einrichten(new Konfig { Ordner = programm, Port = 80 });
        k = Konfig.Laden();
        Assert.Equal("http://localhost/", k.Adresse);
        Assert.Equal(k.Adresse, k.Oeffentlich);
    }

    [Theory]
    [InlineData("kein domain", "")]
    [InlineData("", "admin@")]
    public void FalscheDomainOderEmailHaltenDieEinrichtungAufBevorEtwasGeschriebenWird(string domain, string email)
    {
        using var u = new Umgebung();
        string programm = Path.Combine(u.Ordner, "programm");
        // Umgebung creates only the program folder, so a still-missing data folder and caddy
        // folder prove that validation failed before anything was written.
        Assert.ThrowsAny<Exception>(() => Installieren.Einrichten(new Konfig { Ordner = programm, Domain = domain, Email = email }));
        Assert.False(Directory.Exists(Konfig.Basisordner));
        Assert.False(Directory.Exists(Path.Combine(programm, "caddy")));
    }

    [Fact]
    public void DomainUndEmailPruefen()
    {
        Assert.Equal("cloud.example.org", Installieren.DomainPruefen(" cloud.example.org "));
        Assert.Equal("", Installieren.DomainPruefen(null));
        Assert.Equal("admin@example.org", Installieren.EmailPruefen("admin@example.org "));
        Assert.Equal("", Installieren.EmailPruefen(" "));
        // Covers a space, a single label, a leading hyphen and trailing shell text.
        foreach (var falsch in new[] { "kein domain", "example", "-a.example.org", "a.example.org; rm -rf /" })
            Assert.StartsWith(Programm.T("Das ist keine gültige Domain", "This is not a valid domain"), Assert.ThrowsAny<Exception>(() => Installieren.DomainPruefen(falsch)).Message);
        // Covers a missing at sign, a one-label domain, a space in the local part and a trailing
        // quote.
        foreach (var falsch in new[] { "admin", "admin@example", "a b@example.org", "admin@example.org'" })
            Assert.StartsWith(Programm.T("Das ist keine gültige E-Mail-Adresse", "This is not a valid e-mail address"), Assert.ThrowsAny<Exception>(() => Installieren.EmailPruefen(falsch)).Message);
    }

    [Fact]
    public void EntfernenStillNimmtDenAutostartOhneZuFragen()
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        // Writes a real machine-wide Run value, so this test needs administrator rights on
        // Windows.
        using (var k = Registry.LocalMachine.CreateSubKey(run))
            k.SetValue(Programm.DienstName, "\"SelteNor.exe\" --tray");

        // still is true, so no dialog appears and the test runs without interaction.
        Installieren.Entfernen(true);

        using (var k = Registry.LocalMachine.OpenSubKey(run))
            Assert.Null(k?.GetValue(Programm.DienstName));
    }
}
