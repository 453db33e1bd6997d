/*
 * Redirects Konfig.Basisordner into a unique temp folder for one test and restores it on Dispose;
 * FreierPort asks the system for an unused loopback port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelteNor.Tests;

/// <summary>Basisordner und Programmordner in einem Temp-Ordner, für die Dauer eines Tests.</summary>
public sealed class Umgebung : IDisposable
{
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "seltenor-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so Dispose can restore it. Basisordner is shared across the whole process, which is
    /// why tests run one at a time.
    /// </summary>
    private readonly string vorher = Konfig.Basisordner;

    public Umgebung()
    {
        Konfig.Basisordner = Path.Combine(Ordner, "daten");
        // Only the program folder is created; the data folder appears once settings are saved.
        Directory.CreateDirectory(Path.Combine(Ordner, "programm"));
    }

    public static int FreierPort()
    {
        // Port 0 lets the system pick a free port, which is read back before the listener closes.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        Konfig.Basisordner = vorher;
        // Errors while deleting the temp folder are ignored.
        try { Directory.Delete(Ordner, true); } catch { }
    }
}
