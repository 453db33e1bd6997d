using System;
using System.IO;

namespace SelteNor;

/// <summary>Das Protokoll im Basisordner. Wird aus catch-Blöcken und mehreren Threads gerufen, wirft also nie.</summary>
internal static class Protokoll
{
    private static readonly object sperre = new object();

    private static string Datei => Path.Combine(Konfig.Basisordner, "protokoll.log");

    public static void Schreiben(string text)
    {
        try
        {
            lock (sperre)
            {
                Directory.CreateDirectory(Konfig.Basisordner);
                File.AppendAllText(Datei, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            }
        }
        catch { }
    }
}
