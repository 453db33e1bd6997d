/*
 * Entry point that picks a mode from the first argument. --dienst runs the Windows service, and
 * --tray, --oeffnen and --browser start UI parts without elevation. --entfernen uninstalls, and
 * any other or missing argument opens the setup window. Setup and removal relaunch themselves
 * elevated through the runas verb when not run as administrator. The class also holds shared
 * helpers: the bilingual text chooser T, resource access, the application icon and a check for
 * Windows Server editions.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SelteNor
{
    internal static class Programm
    {
        public const string DienstName = "SelteNor";
        public const string Anzeige = "SelteNor";

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int prozess);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr fenster);

        public static string Version
        {
            // Formats as Major.Minor.Build. If the assembly has no version, the result is 0.0.0.
            get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
        }
        /// <summary>Deutsch, außer die Oberflächensprache ist Englisch.</summary>
        public static bool Deutsch => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "en";
        /// <summary>
        /// Any UI language other than English gets the German text, so a French system also sees
        /// German.
        /// </summary>
        public static string T(string de, string en) => Deutsch ? de : en;

        [STAThread]
        private static int Main(string[] args)
        {
            // Only the first argument selects the mode, compared case-insensitively. --still is
            // looked for anywhere in the arguments.
            string modus = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                // Service mode returns before any UI setup, because a service has no interactive
                // desktop.
                if (modus == "--dienst")
                {
                    ServiceBase.Run(new CloudDienst());
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (modus == "--tray") { Tray.Starten(); return 0; }
                if (modus == "--oeffnen") { CloudFenster.Zeigen(); return 0; }
                if (modus == "--browser") { Oeffnen(Konfig.Laden().Oeffentlich); return 0; }
                if (modus == "--entfernen")
                {
                    if (!IstAdmin()) return AlsAdmin(args);
                    Installieren.Entfernen(args.Contains("--still"));
                    return 0;
                }
                if (!IstAdmin()) return AlsAdmin(args);
                Application.Run(new SetupFenster());
                return 0;
            }
            catch (Exception e)
            {
                Protokoll.Schreiben("Fehler: " + e);
                // Errors in service mode are only logged, never shown in a dialog.
                if (modus != "--dienst") LanvedorDialog.Melden(e.Message, true);
                return 1;
            }
        }

        public static bool IstAdmin()
        {
            using var wi = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static int AlsAdmin(string[] args)
        {
            try
            {
                // -1 lets any process take the foreground, so the elevated instance can come to
                // the front.
                AllowSetForegroundWindow(-1);
                // Each argument is wrapped in quotes again. A cancelled elevation prompt throws
                // and yields exit code 1.
                Process.Start(new ProcessStartInfo(Kompat.ProcessPath, string.Join(" ", args.Select(x => "\"" + x + "\"")))
                { UseShellExecute = true, Verb = "runas" });
                return 0;
            }
            catch { return 1; }
        }

        public static void Oeffnen(string ziel)
        {
            // Failures to open are ignored.
            try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
        }

        public static Stream? Ressource(string name)
            => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        public static Icon Symbol()
        {
            using var s = Ressource("lanvedor-cloud.ico");
            // Falls back to the standard application icon when the resource is missing.
            return s != null ? new Icon(s) : SystemIcons.Application;
        }

        public static bool IstServer()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions");
                // ProductType "WinNT" marks a workstation, and any other value counts as server. A
                // missing key or value counts as workstation, and a read error gives false.
                return (k?.GetValue("ProductType") as string ?? "WinNT") != "WinNT";
            }
            catch { return false; }
        }
    }
}
