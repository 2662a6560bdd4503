/*
 * Opens the window when started without arguments and otherwise works as a command-line tool for
 * help, version and export. Output goes through Out, which attaches to the parent console first so
 * text from the windowed executable reaches the terminal. Exit code 0 means success, 1 a failed
 * collection or save, 2 bad usage.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SoldeLix
{
    static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        // Ermoeglicht die Konsolenausgabe einer GUI-EXE im Windows-Terminal.
        private static void Out(string text)
        {
            // -1 asks for the parent process's console; the result is ignored.
            AttachConsole(-1);
            Console.WriteLine(text);
        }

        /// <summary>
        /// Windows Forms and the clipboard need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            const string help = "SoldeLix " + Exporter.Version + " - Systeminformationen lokal anzeigen und exportieren\n\n" +
                "Aufruf:\n" +
                "  SoldeLix.exe                              Oberfläche starten\n" +
                "  SoldeLix.exe --export <txt|json|html> <Datei> [--full]\n" +
                "  SoldeLix.exe --help | --version\n\n" +
                "Ohne --full sind Seriennummern, MAC/IP-Adressen sowie Benutzer- und Computername maskiert.\n" +
                "Keine Netzwerkverbindung, keine Telemetrie, keine Änderungen am System.";

            // Only the first argument selects the mode, compared without regard to case.
            switch (args[0].ToLowerInvariant())
            {
                case "--help":
                case "-h":
                case "-?":
                case "/?":
                    Out(help);
                    return 0;
                case "--version":
                    Out("SoldeLix " + Exporter.Version);
                    return 0;
                case "--export":
                    if (args.Length < 3) { Out("Fehler: --export <txt|json|html> <Datei> [--full]"); return 2; }
                    try
                    {
                        var data = Collector.Collect();
                        // --full counts anywhere after the file name, in any case; the format in
                        // args[1] goes to Exporter.Save as given.
                        bool full = args.Skip(3).Any(x => x.ToLowerInvariant() == "--full");
                        Exporter.Save(args[2], args[1], data, full);
                        Out("Gespeichert: " + args[2]);
                        return 0;
                    }
                    catch (Exception ex) { Out("Fehler: " + ex.Message); return 1; }
                default:
                    Out("Unbekannte Option: " + args[0] + "\n\n" + help);
                    return 2;
            }
        }
    }
}
