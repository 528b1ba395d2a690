/*
 * Starts a single-instance Windows Forms app. Main holds a named mutex, and a second launch
 * instead brings the running window to the front through Nachricht and exits. The first instance
 * creates the per-user folder, where Einst keeps its JSON settings file, and then runs the main
 * window. Helpers pick German or English text, load embedded resources and open targets through
 * the shell.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CalvoVex
{
    internal static class Programm
    {
        // Sprache: Deutsch, wenn die Oberflächensprache des Systems Deutsch ist,
        // sonst Englisch.
        public static readonly bool Deutsch =
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

        /// <summary>
        /// Returns de only when Deutsch is true, so T("Datei", "File") yields "File" on an English
        /// system.
        /// </summary>
        public static string T(string de, string en) => Deutsch ? de : en;

        /// <summary>Fester Ordner des Programms unter Windows.</summary>
        public static readonly string Ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvoVex");

        /// <summary>Programmversion als Major.Minor.Build.</summary>
        public static string Version =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        [STAThread]
        private static void Main()
        {
            // erstmals is false when another process already owns the name; the using keeps the
            // mutex until Main returns.
            using var einmal = new Mutex(true, "CalvoVex.einmal", out bool erstmals);
            if (!erstmals) { Nachricht.Zeigen(); return; }

            // This must run before settings are read or written, because the settings file lies
            // inside Ordner.
            Directory.CreateDirectory(Ordner);
            ApplicationConfiguration.Initialize();
            Application.Run(new Hauptfenster());
        }

        public static Stream? Ressource(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        public static Icon? Symbol()
        {
            using var s = Ressource("lanvedor-media.ico");
            return new Icon(s!);
        }

        public static void Oeffnen(string ziel)
        {
            // Shell execution lets ziel be a file, folder or URL opened by its associated program,
            // and any failure is ignored.
            try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); }
            catch { }
        }
    }

    internal static class Nachricht
    {
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int n);

        public static void Zeigen()
        {
            // Only processes named CalvoVex with a main window are raised, never the current copy
            // itself.
            foreach (var p in Process.GetProcessesByName("CalvoVex"))
                if (p.Id != Environment.ProcessId && p.MainWindowHandle != IntPtr.Zero)
                {
                    // Show command 9 restores a minimized window before it is brought to the
                    // front.
                    ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle);
                }
        }
    }

    /// <summary>
    /// Property names become the JSON keys, and the initializers supply the defaults.
    /// </summary>
    internal sealed class Einst
    {
        public string Server { get; set; } = "";
        public string Design { get; set; } = "lanvedor";
        public double Zoom { get; set; } = 1.0;
        public List<string> Zuletzt { get; set; } = new();

        private static string Datei => Path.Combine(Programm.Ordner, "einstellungen.json");

        public static Einst Laden()
        {
            // A missing, unreadable or malformed file, or a JSON null, gives defaults instead of
            // an error.
            try { return JsonSerializer.Deserialize<Einst>(File.ReadAllText(Datei)) ?? new Einst(); }
            catch { return new Einst(); }
        }

        public void Speichern()
        {
            // The whole object overwrites the file as indented JSON, and write errors are dropped.
            try { File.WriteAllText(Datei, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
            catch { }
        }
    }
}
