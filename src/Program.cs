/*
 * Reads system details into named sections of key/value items and either shows them in a window
 * or, from the command line, exports them to a file. Main dispatches on the first argument only.
 * Help, version and export write their output through the parent console, and with no arguments
 * the window starts. Section.Add normalises every value before it is stored, so all later
 * consumers see trimmed text, with vendor filler values already replaced by one fixed marker.
 * ReadableButton repaints disabled flat buttons itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace SoldeLix
{
    // ---- data model (shared by GUI and CLI) ---------------------
    public class Item { public string Key; public string Value; public bool Sensitive; }
    /// <summary>
    /// Keeps items in the order Add was called, so output order follows collection order.
    /// </summary>
    public class Section
    {
        public string Name;
        public List<Item> Items = new List<Item>();

        /// <summary>
        /// Expects an already trimmed, non-null string; lowercasing makes the match
        /// case-insensitive, so "To Be Filled By O.E.M." counts as a placeholder.
        /// </summary>
        private static bool IsPlaceholder(string v)
        {
            if (v.Length == 0) return true;
            string l = v.ToLowerInvariant();
            return l == "default string" || l == "to be filled by o.e.m." || l == "system serial number"
                || l == "none" || l == "not applicable" || l == "o.e.m." || l == "default";
        }
        public void Add(string key, object value, bool sensitive = false)
        {
            // A null value becomes empty, and whitespace-only text also ends up empty, so both are
            // caught as placeholders below.
            string v = value == null ? "" : value.ToString().Trim();
            if (IsPlaceholder(v)) v = "nicht verfügbar";
            // The Sensitive flag is stored unchanged next to the value.
            Items.Add(new Item { Key = key, Value = v, Sensitive = sensitive });
        }
    }

    internal static class Program
    {
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
        /// <summary>
        /// AttachConsole(-1) attaches to the parent process's console, so text reaches the terminal
        /// the tool was started from.
        /// </summary>
        private static void Out(string text) { AttachConsole(-1); Console.WriteLine(text); }

        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Only the first argument selects the mode; any argument at all means the window is
            // never opened.
            if (args.Length > 0)
            {
                string a0 = args[0].ToLowerInvariant();
                if (a0 == "--help" || a0 == "-h" || a0 == "-?" || a0 == "/?")
                {
                    Out("SoldeLix " + Exporter.Version + " - Systeminformationen lokal anzeigen und exportieren\n" +
                        "\nAufruf:\n" +
                        "  SoldeLix.exe                              Oberfläche starten\n" +
                        "  SoldeLix.exe --export <txt|json|html> <Datei> [--full]\n" +
                        "  SoldeLix.exe --help | --version\n" +
                        "\nOhne --full sind Seriennummern, MAC/IP-Adressen sowie Benutzer- und Computername maskiert.\n" +
                        "Keine Netzwerkverbindung, keine Telemetrie, keine Änderungen am System.");
                    return 0;
                }
                if (a0 == "--version") { Out("SoldeLix " + Exporter.Version); return 0; }
                // Exit codes: 0 on success, 2 for wrong usage, 1 when collecting or saving throws.
                if (a0 == "--export")
                {
                    if (args.Length < 3) { Out("Fehler: --export <txt|json|html> <Datei> [--full]"); return 2; }
                    try
                    {
                        var sections = Collector.Collect();
                        // --full is matched case-insensitively anywhere after the file argument,
                        // so "--export json a.json x --FULL" still exports unmasked.
                        bool full = args.Skip(3).Any(x => x.ToLowerInvariant() == "--full");
                        // Per the usage text, args[1] is the format and args[2] the target file.
                        Exporter.Save(args[2], args[1], sections, full);
                        Out("Gespeichert: " + args[2]);
                        return 0;
                    }
                    catch (Exception ex) { Out("Fehler: " + ex.Message); return 1; }
                }
                Out("Unbekannte Option: " + args[0] + "\n\nSoldeLix " + Exporter.Version + " - Systeminformationen lokal anzeigen und exportieren\n" +
                    "\nAufruf:\n" +
                    "  SoldeLix.exe                              Oberfläche starten\n" +
                    "  SoldeLix.exe --export <txt|json|html> <Datei> [--full]\n" +
                    "  SoldeLix.exe --help | --version\n" +
                    "\nOhne --full sind Seriennummern, MAC/IP-Adressen sowie Benutzer- und Computername maskiert.\n" +
                    "Keine Netzwerkverbindung, keine Telemetrie, keine Änderungen am System.");
                return 2;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }

    // Disabled flat buttons are drawn with readable colors and a subtle border;
    // the native disabled text is hard to read on dark panels.
    internal sealed class ReadableButton : Button
    {
        internal static readonly Color InactiveText = Color.FromArgb(168, 182, 199);
        internal static readonly Color InactiveFill = Color.FromArgb(37, 45, 55);

        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled buttons, high-contrast mode and non-flat styles keep the native painting.
            if (Enabled || SystemInformation.HighContrast || FlatStyle != FlatStyle.Flat)
            {
                base.OnPaint(e);
                return;
            }

            Rectangle r = ClientRectangle;
            // A button of 1 pixel or less has no room for a border, so nothing is drawn.
            if (r.Width <= 1 || r.Height <= 1) return;

            using (var fill = new SolidBrush(InactiveFill))
            using (var border = new Pen(Color.FromArgb(102, 117, 135)))
            {
                e.Graphics.FillRectangle(fill, r);
                // Width and height are reduced by one because the pen's right and bottom edges
                // would otherwise fall outside the client area.
                e.Graphics.DrawRectangle(border, 0, 0, r.Width - 1, r.Height - 1);
            }

            Rectangle textArea = Rectangle.FromLTRB(r.Left + Padding.Left, r.Top + Padding.Top,
                                                    r.Right - Padding.Right, r.Bottom - Padding.Bottom);
            // If the padding is larger than the button, text falls back to the whole client
            // rectangle.
            if (textArea.Width <= 0 || textArea.Height <= 0) textArea = r;
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                                   | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                                   | TextFormatFlags.NoPadding;
            // Without mnemonics an ampersand is drawn literally; with mnemonics but hidden
            // keyboard cues, the underline is suppressed.
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            if (Image != null && TextImageRelation == TextImageRelation.ImageBeforeText)
            {
                // Measure the text alone, then draw image and text as one
                // centered unit.
                Size textSize = TextRenderer.MeasureText(e.Graphics, Text, Font,
                    new Size(4096, 4096), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Five pixels separate icon and text. Example: a 16-pixel icon and 60-pixel text
                // give 81, so in a 120-pixel area the icon starts at (120-81)/2 = 19.
                int contentWidth = Image.Width + 5 + textSize.Width;
                int iconX = textArea.Left + Math.Max(0, (textArea.Width - contentWidth) / 2);
                // Draws the icon only if text space remains after it; otherwise the text alone is
                // drawn centered over the whole area.
                if (iconX + Image.Width + 5 < textArea.Right)
                {
                    e.Graphics.DrawImageUnscaled(Image, iconX, textArea.Top + (textArea.Height - Image.Height) / 2);
                    textArea = Rectangle.FromLTRB(iconX + Image.Width + 5, textArea.Top,
                                                  textArea.Right, textArea.Bottom);
                    // Centering is dropped so the text starts right after the icon; with the
                    // example it begins at 19+16+5 = 40.
                    flags = (flags & ~TextFormatFlags.HorizontalCenter) | TextFormatFlags.Default;
                }
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, textArea,
                                  InactiveText, flags);
        }
    }
}
