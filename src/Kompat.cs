using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace SelteNor;

/// <summary>Was neuere .NET-Versionen mitbringen, für .NET Framework 4.8 (und Mono).</summary>
internal static class Kompat
{
    /// <summary>Die exe dieses Programms; unter Mono die Assembly, nicht mono selbst.</summary>
    public static string ProcessPath => typeof(Kompat).Assembly.Location;

    public static int ProcessId => Process.GetCurrentProcess().Id;

    public static int Clamp(int wert, int min, int max) => Math.Max(min, Math.Min(max, wert));

    /// <summary>Beendet den Prozess, mit <paramref name="mitKindern"/> auch alle seine Kindprozesse.</summary>
    public static void Kill(this Process p, bool mitKindern)
    {
        if (mitKindern && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            using var t = Process.Start(new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true })!;
            t.WaitForExit();
            return;
        }
        var kinder = mitKindern ? Nachkommen(p.Id) : new List<int>();
        p.Kill();
        foreach (int id in kinder)
        {
            try { using var kind = Process.GetProcessById(id); kind.Kill(); } catch { }
        }
    }

    /// <summary>Alle Nachkommen eines Prozesses, aus /proc gelesen (Linux).</summary>
    private static List<int> Nachkommen(int id)
    {
        var eltern = new Dictionary<int, int>();
        foreach (var ordner in Directory.GetDirectories("/proc"))
        {
            try
            {
                // /proc/PID/stat: "PID (Name) Zustand PPID …"; der Name kann Leerzeichen enthalten.
                string stat = File.ReadAllText(Path.Combine(ordner, "stat"));
                eltern[int.Parse(Path.GetFileName(ordner))] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch { }
        }
        var liste = new List<int>();
        for (int i = -1; i < liste.Count; i++)
        {
            int elter = i < 0 ? id : liste[i];
            liste.AddRange(eltern.Where(e => e.Value == elter).Select(e => e.Key));
        }
        return liste;
    }

    /// <summary>Das NuGet-Paket legt WebView2Loader.dll unter runtimes\win-ARCH\native ab; dort soll WebView2 sie suchen.</summary>
    public static void WebView2Vorbereiten()
    {
        string arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            _ => "x64",
        };
        string ordner = Path.Combine(Path.GetDirectoryName(ProcessPath)!, "runtimes", "win-" + arch, "native");
        if (File.Exists(Path.Combine(ordner, "WebView2Loader.dll")))
            CoreWebView2Environment.SetLoaderDllFolderPath(ordner);
    }
}
