/*
 * Holds the settings as properties with defaults and reads and writes them as konfig.json in a
 * machine-wide data folder. It also derives the local and public addresses from port and domain.
 * Basisordner is a settable static, so tests can redirect every read and write.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelteNor;

/// <summary>Die Einstellungen der Cloud auf diesem PC, als konfig.json im Basisordner.</summary>
internal sealed class Konfig
{
    /// <summary>Maschinenweiter Datenordner: Einstellungen, Protokoll, Caddys Daten.</summary>
    public static string Basisordner { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteNor");

    private static string Datei => Path.Combine(Basisordner, "konfig.json");

    /// <summary>Der Ordner mit php\, caddy\ und app\: der Programmordner.</summary>
    public string Ordner { get; set; } = Path.GetDirectoryName(Kompat.ProcessPath)!;
    public int PhpProzesse { get; set; } = 4;
    public int Port { get; set; } = 80;
    public string Domain { get; set; } = "";
    public string Email { get; set; } = "";

    [JsonIgnore]
    public string Adresse => "http://localhost" + (Port == 80 ? "" : ":" + Port) + "/";

    /// <summary>
    /// When no domain is set, the public address falls back to the local one.
    /// </summary>
    [JsonIgnore]
    public string Oeffentlich => Domain.Length > 0 ? "https://" + Domain + "/" : Adresse;

    /// <summary>
    /// A missing file, or one holding JSON null, yields the defaults. Fields absent from the file
    /// keep their initialiser values.
    /// </summary>
    public static Konfig Laden()
        => File.Exists(Datei) ? JsonSerializer.Deserialize<Konfig>(File.ReadAllText(Datei)) ?? new Konfig() : new Konfig();

    public void Speichern()
    {
        // The data folder may not exist on a fresh machine or in a test, so it is created first.
        Directory.CreateDirectory(Basisordner);
        File.WriteAllText(Datei, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
