/*
 * Builds a fixed, ordered list of display sections describing the running PC, filling each from
 * WMI queries, registry values, Windows Forms system information and .NET network and process
 * APIs. The small helpers turn missing or unreadable raw values into empty strings or zero, so
 * each section can add its rows without its own error checks. Sources that fail are recorded in a
 * shared static list, which Collect clears at its start and turns into a final notes section at
 * its end. The third argument of each row is true for values that point to this machine, its user
 * or its network.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SoldeLix
{
    public static class Collector
    {
        /// <summary>
        /// Reports whether the firmware is legacy BIOS or UEFI through its output code; Collect
        /// treats 1 as legacy and 2 as UEFI and ignores the call when it returns false.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(ref uint t);

        // Kuerzt Kennungen fuer die Anzeige auf die letzten zwei Zeichen.
        // Nur Anzeige, niemals zum Speichern oder Weitergeben. Kurze Werte werden ganz verdeckt.
        public static string Mask(string v)
        {
            // Null and empty input are returned unchanged. For example "ABCDEFGH12" becomes
            // "****12", while the seven-character "ABCDEFG" becomes "****".
            if (string.IsNullOrEmpty(v)) return v;
            return v.Length >= 8 ? "****" + v.Substring(v.Length - 2) : "****";
        }

        /// <summary>
        /// Shared by every call of Collect; each entry names a source and the exception type, such
        /// as "Win32_BIOS (ManagementException)".
        /// </summary>
        private static readonly List<string> readErrors = new List<string>();
        private static void Failed(string what, Exception ex)
        {
            string note = what + " (" + ex.GetType().Name + ")";
            // Duplicates are dropped, so a source that fails for several adapters or objects
            // appears only once in the notes.
            lock (readErrors) { if (!readErrors.Contains(note)) readErrors.Add(note); }
        }

        /// <summary>
        /// Runs a WQL SELECT for one class in the given namespace, with an optional raw WHERE
        /// clause. On any failure the objects gathered so far are returned, and the failure is
        /// recorded unless optional is set, so callers cannot tell a failed query from an empty
        /// result.
        /// </summary>
        private static List<ManagementObject> Q(string cls, string scope = "root\\cimv2", string where = null, bool optional = false)
        {
            var list = new List<ManagementObject>();
            try
            {
                string q = "SELECT * FROM " + cls + (where != null ? " WHERE " + where : "");
                using (var s = new ManagementObjectSearcher(scope, q))
                {
                    // Caps each query at eight seconds so that a hung WMI provider cannot block the
                    // whole collection indefinitely.
                    s.Options.Timeout = TimeSpan.FromSeconds(8);
                    using (var results = s.Get()) foreach (ManagementObject o in results) list.Add(o);
                }
            }
            catch (Exception ex) { if (!optional) Failed(cls, ex); }
            return list;
        }

        private static string P(ManagementBaseObject o, string name)
        {
            // A null property and a property the object does not have (which throws) both give "",
            // so callers only have to test for the empty string.
            try { object v = o[name]; return v == null ? "" : v.ToString().Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is PB. For example 1536 gives
        /// "1.5 KB" (with the current culture's decimal sign), and 512 stays "512 B" without
        /// decimals.
        /// </summary>
        public static string Bytes(double b)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
            return b.ToString(i == 0 ? "0" : "F1", CultureInfo.CurrentCulture) + " " + u[i];
        }

        private static double D(string s)
        {
            double v;
            // Parses with the invariant culture so WMI's dot-decimal strings read the same under
            // any locale; unparsable or empty text gives 0, which callers treat as "no value".
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// Converts a WMI DMTF datetime string into a German date and time; an empty or malformed
        /// string throws inside the converter and yields "".
        /// </summary>
        private static string Dt(string wmi)
        {
            try
            {
                DateTime d = ManagementDateTimeConverter.ToDateTime(wmi);
                return d.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"));
            }
            catch { return ""; }
        }

        private static string RegStr(RegistryHive hive, string path, string name)
        {
            try
            {
                // Opens the 64-bit registry view so that a 32-bit process reads the native keys
                // instead of the redirected WOW6432Node copies. A missing key or value gives "",
                // and DWORD values come back as decimal text, which is why callers compare against
                // "1" and "0".
                using (RegistryKey k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey sub = k.OpenSubKey(path))
                { object v = sub == null ? null : sub.GetValue(name); return v == null ? "" : v.ToString(); }
            }
            catch { return ""; }
        }

        private static string MemType(string code)
        {
            switch (code)
            {
                case "20": return "DDR";
                case "21": return "DDR2";
                case "24": return "DDR3";
                case "26": return "DDR4";
                case "34": return "DDR5";
                case "27": return "LPDDR";
                case "28": return "LPDDR2";
                case "29": return "LPDDR3";
                case "30": return "LPDDR4";
                case "35": return "LPDDR5";
                // Codes without a name are still shown, e.g. "31" becomes "Typ 31", while "" and
                // "0" mean no value.
                default: return code == "" || code == "0" ? "" : "Typ " + code;
            }
        }

        private static string CpuArch(string code)
        {
            switch (code)
            {
                case "0": return "x86";
                case "5": return "ARM";
                case "9": return "x64";
                case "12": return "ARM64";
                // Unknown architecture codes are passed through unchanged.
                default: return code;
            }
        }

        private static string NetFx()
        {
            int rel;
            // A missing or non-numeric Release value means no .NET Framework 4 entry could be read
            // and gives "".
            if (!int.TryParse(RegStr(RegistryHive.LocalMachine,
                    "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release"), out rel)) return "";
            // Thresholds are checked from highest to lowest so the first match wins; for example
            // release 528372 is below 533320 but not below 528040 and so reads "4.8".
            if (rel >= 533320) return "4.8.1 oder neuer";
            if (rel >= 528040) return "4.8";
            if (rel >= 461808) return "4.7.2";
            return "4.x (Release " + rel + ")";
        }

        public static List<Section> Collect()
        {
            var sections = new List<Section>();
            CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
            // Clears errors from an earlier run so the notes section reflects only this
            // collection.
            lock (readErrors) readErrors.Clear();

            // ---------------------------------------------------------------- System
            var sys = new Section { Name = "System" };
            // The operating system object is kept and reused by the memory section below instead
            // of being queried again.
            var os = Q("Win32_OperatingSystem").FirstOrDefault();
            var cs = Q("Win32_ComputerSystem").FirstOrDefault();
            var bios = Q("Win32_BIOS").FirstOrDefault();
            if (os != null)
            {
                sys.Add("Betriebssystem", P(os, "Caption"), false);
                sys.Add("Version / Build", P(os, "Version") + " (Build " + P(os, "BuildNumber") + ")", false);
                sys.Add("Architektur", P(os, "OSArchitecture"), false);
                sys.Add("Installiert am", Dt(P(os, "InstallDate")), false);
                sys.Add("Letzter Start", Dt(P(os, "LastBootUpTime")), false);
                try
                {
                    // Parses the boot time again; if it is empty the converter throws and the
                    // uptime row is skipped. The day count is truncated, e.g. 2.4 days and 5 h 7
                    // min shows "2 Tage, 5 Std., 7 Min.".
                    TimeSpan up = DateTime.Now - ManagementDateTimeConverter.ToDateTime(P(os, "LastBootUpTime"));
                    sys.Add("Betriebszeit", (int)up.TotalDays + " Tage, " + up.Hours + " Std., " + up.Minutes + " Min.", false);
                }
                catch { }
            }
            sys.Add("Computername", Environment.MachineName, true);
            sys.Add("Benutzername", Environment.UserName, true);
            if (cs != null)
            {
                sys.Add("Hersteller", P(cs, "Manufacturer"), false);
                sys.Add("Modell", P(cs, "Model"), false);
                sys.Add("Systemtyp", P(cs, "SystemType"), false);
                sys.Add("Domäne / Arbeitsgruppe", P(cs, "Domain"), true);
            }
            if (bios != null)
            {
                sys.Add("BIOS/UEFI-Hersteller", P(bios, "Manufacturer"), false);
                sys.Add("BIOS/UEFI-Version", P(bios, "SMBIOSBIOSVersion"), false);
                sys.Add("BIOS/UEFI-Datum", Dt(P(bios, "ReleaseDate")), false);
                sys.Add("Seriennummer (BIOS)", P(bios, "SerialNumber"), true);
            }
            try
            {
                uint ft = 0;
                // Any exception from the native call, such as a missing entry point, is caught
                // below and leaves the row out.
                if (GetFirmwareType(ref ft))
                    sys.Add("Startmodus", ft == 2 ? "UEFI" : (ft == 1 ? "Legacy-BIOS" : "unbekannt"), false);
            }
            catch { }
            sys.Add("Sprache / Region", CultureInfo.InstalledUICulture.DisplayName + " / " + RegionInfoName(), false);
            sys.Add("Zeitzone", TimeZoneInfo.Local.DisplayName, false);
            sections.Add(sys);

            // ---------------------------------------------------------------- Processor
            var cpu = new Section { Name = "Prozessor" };
            int n = 0;
            var cpus = Q("Win32_Processor");
            foreach (var c in cpus)
            {
                n++;
                // Per-CPU prefixes appear only on multi-socket systems; a single processor gets
                // plain labels.
                string head = cpus.Count > 1 ? "CPU " + n + ": " : "";
                cpu.Add(head + "Name", P(c, "Name"), false);
                cpu.Add(head + "Hersteller", P(c, "Manufacturer"), false);
                cpu.Add(head + "Kerne / Threads", P(c, "NumberOfCores") + " / " + P(c, "NumberOfLogicalProcessors"), false);
                // MaxClockSpeed is in MHz; 3600 becomes "3,60 GHz" with the German format.
                cpu.Add(head + "Max. Takt", D(P(c, "MaxClockSpeed")) > 0 ? (D(P(c, "MaxClockSpeed")) / 1000.0).ToString("0.00", de) + " GHz" : "", false);
                cpu.Add(head + "Architektur", CpuArch(P(c, "Architecture")), false);
                cpu.Add(head + "Sockel", P(c, "SocketDesignation"), false);
                // WMI gives cache sizes in KB, so they are multiplied by 1024 before formatting;
                // 512 becomes "512,0 KB".
                cpu.Add(head + "L2-Cache", D(P(c, "L2CacheSize")) > 0 ? Bytes(D(P(c, "L2CacheSize")) * 1024) : "", false);
                cpu.Add(head + "L3-Cache", D(P(c, "L3CacheSize")) > 0 ? Bytes(D(P(c, "L3CacheSize")) * 1024) : "", false);
                // The boolean property arrives as "True" or "False"; any other text, including an
                // absent property, leaves the value blank.
                cpu.Add(head + "Virtualisierung in Firmware", P(c, "VirtualizationFirmwareEnabled") == "True" ? "aktiv" : (P(c, "VirtualizationFirmwareEnabled") == "False" ? "aus" : ""), false);
            }
            // A placeholder row with an empty value keeps the section visible when the query
            // failed or found nothing.
            if (cpu.Items.Count == 0) cpu.Add("Prozessor", "", false);
            sections.Add(cpu);

            // ---------------------------------------------------------------- Memory
            var mem = new Section { Name = "Arbeitsspeicher" };
            if (os != null)
            {
                // Both memory counters are in KB and are scaled to bytes for Bytes.
                double total = D(P(os, "TotalVisibleMemorySize")) * 1024;
                double free = D(P(os, "FreePhysicalMemory")) * 1024;
                mem.Add("Gesamt (nutzbar)", Bytes(total), false);
                mem.Add("Frei", Bytes(free), false);
                // The total > 0 check avoids dividing by zero; total 16 GB with 4 GB free gives
                // "75 %".
                mem.Add("Auslastung", total > 0 ? ((total - free) / total * 100.0).ToString("0", de) + " %" : "", false);
                mem.Add("Virtueller Speicher gesamt", Bytes(D(P(os, "TotalVirtualMemorySize")) * 1024), false);
            }
            foreach (var pf in Q("Win32_PageFileUsage"))
                mem.Add("Auslagerungsdatei", P(pf, "Name") + " (" + P(pf, "AllocatedBaseSize") + " MB)", false);
            int m = 0;
            foreach (var dimm in Q("Win32_PhysicalMemory"))
            {
                m++;
                string speed = P(dimm, "ConfiguredClockSpeed");
                // Falls back to the rated speed when the configured speed is missing; if both are
                // empty the MHz part is left out.
                if (speed == "") speed = P(dimm, "Speed");
                mem.Add("Modul " + m, Bytes(D(P(dimm, "Capacity"))) + ", " + MemType(P(dimm, "SMBIOSMemoryType")) +
                    (speed != "" ? " " + speed + " MHz" : "") + ", " + P(dimm, "Manufacturer") + " " + P(dimm, "PartNumber") +
                    " (" + P(dimm, "DeviceLocator") + ")", false);
            }
            sections.Add(mem);

            // ---------------------------------------------------------------- Motherboard
            var mb = new Section { Name = "Mainboard" };
            var board = Q("Win32_BaseBoard").FirstOrDefault();
            if (board != null)
            {
                mb.Add("Hersteller", P(board, "Manufacturer"), false);
                mb.Add("Produkt", P(board, "Product"), false);
                mb.Add("Version", P(board, "Version"), false);
                mb.Add("Seriennummer", P(board, "SerialNumber"), true);
            }
            else mb.Add("Mainboard", "", false);
            sections.Add(mb);

            // ---------------------------------------------------------------- Graphics
            var gfx = new Section { Name = "Grafik" };
            int gn = 0;
            foreach (var v in Q("Win32_VideoController"))
            {
                gn++;
                string head = "GPU " + gn + ": ";
                gfx.Add(head + "Name", P(v, "Name"), false);
                gfx.Add(head + "Treiberversion", P(v, "DriverVersion"), false);
                gfx.Add(head + "Treiberdatum", Dt(P(v, "DriverDate")), false);
                // AdapterRAM ist 32-Bit-begrenzt.
                double vram = D(P(v, "AdapterRAM"));
                // Reaching the largest unsigned 32-bit value means the real amount may be higher,
                // and a hint is appended.
                gfx.Add(head + "Videospeicher (laut WMI)", vram > 0 ? Bytes(vram) + (vram >= uint.MaxValue ? " (WMI-Grenze 4 GB, tatsächlich evtl. mehr)" : "") : "", false);
                gfx.Add(head + "Auflösung", P(v, "CurrentHorizontalResolution") + " x " + P(v, "CurrentVerticalResolution") + " @ " + P(v, "CurrentRefreshRate") + " Hz", false);
            }
            if (gn == 0) gfx.Add("Grafik", "", false);
            sections.Add(gfx);

            var disp = new Section { Name = "Bildschirme" };
            try
            {
                foreach (Screen s in Screen.AllScreens)
                    disp.Add(s.DeviceName.TrimStart('\\', '.'), s.Bounds.Width + " x " + s.Bounds.Height + ", " + s.BitsPerPixel + " Bit" + (s.Primary ? ", primär" : ""), false);
            }
            catch { }
            if (disp.Items.Count == 0) disp.Add("Bildschirme", "", false);
            sections.Add(disp);

            // ---------------------------------------------------------------- Disks
            var disks = new Section { Name = "Laufwerke" };
            int dn = 0;
            foreach (var d in Q("Win32_DiskDrive"))
            {
                dn++;
                string head = "Datenträger " + dn + ": ";
                disks.Add(head + "Modell", P(d, "Model"), false);
                disks.Add(head + "Größe", Bytes(D(P(d, "Size"))), false);
                disks.Add(head + "Schnittstelle", P(d, "InterfaceType"), false);
                disks.Add(head + "Medientyp", P(d, "MediaType"), false);
                disks.Add(head + "Seriennummer", P(d, "SerialNumber"), true);
            }
            // DriveType=3 restricts the list to local fixed disks.
            foreach (var dr in Q("Win32_LogicalDisk", where: "DriveType=3"))
            {
                double size = D(P(dr, "Size")), free = D(P(dr, "FreeSpace"));
                // A size of zero, as with a missing medium, is checked first so the percentage
                // never divides by zero; 500 GB with 125 GB free shows "75 % belegt".
                disks.Add("Laufwerk " + P(dr, "DeviceID"), size <= 0 ? "kein Medium oder nicht lesbar" :
                    (P(dr, "FileSystem") + ", " + Bytes(size) + ", frei " + Bytes(free) +
                     " (" + ((size - free) / size * 100.0).ToString("0", de) + " % belegt)"), false);
                if (P(dr, "VolumeName") != "") disks.Add("Laufwerk " + P(dr, "DeviceID") + " Bezeichnung", P(dr, "VolumeName"), true);
            }
            if (disks.Items.Count == 0) disks.Add("Laufwerke", "", false);
            sections.Add(disks);

            // ---------------------------------------------------------------- Network
            var net = new Section { Name = "Netzwerk" };
            int an = 0;
            NetworkInterface[] ifs = new NetworkInterface[0];
            try { ifs = NetworkInterface.GetAllNetworkInterfaces(); } catch (Exception exNet) { Failed("Netzwerkadapter", exNet); }
            foreach (var i in ifs)
            {
                try
                {
                    // Loopback and tunnel interfaces are skipped before the counter is
                    // incremented, so adapter numbers have no gaps.
                    if (i.NetworkInterfaceType == NetworkInterfaceType.Loopback || i.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    an++;
                    string head = "Adapter " + an + ": ";
                    net.Add(head + "Name", i.Name, true);
                    net.Add(head + "Beschreibung", i.Description, false);
                    net.Add(head + "Typ / Status", i.NetworkInterfaceType.ToString() + " / " + i.OperationalStatus.ToString(), false);
                    // Speed is in bits per second and is divided as an integer; 1,000,000,000
                    // shows "1000 Mbit/s".
                    if (i.Speed > 0) net.Add(head + "Geschwindigkeit", (i.Speed / 1000000) + " Mbit/s", false);
                    net.Add(head + "MAC-Adresse", i.GetPhysicalAddress().ToString(), true);
                    // Addresses, gateways and DNS servers are read only for adapters that are up,
                    // and only IPv4 entries are listed.
                    if (i.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties ip = i.GetIPProperties();
                        foreach (var ua in ip.UnicastAddresses.Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            net.Add(head + "IPv4", ua.Address.ToString(), true);
                        foreach (var g in ip.GatewayAddresses.Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            net.Add(head + "Gateway", g.Address.ToString(), true);
                        foreach (var dns in ip.DnsAddresses.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            net.Add(head + "DNS", dns.ToString(), true);
                    }
                }
                catch (Exception exNet) { Failed("Netzwerkadapter-Abfrage", exNet); }
            }
            if (net.Items.Count == 0) net.Add("Netzwerk", "", false);
            sections.Add(net);

            // ---------------------------------------------------------------- Power status
            var pw = new Section { Name = "Akku und Energie" };
            try
            {
                PowerStatus ps = SystemInformation.PowerStatus;
                pw.Add("Stromquelle", ps.PowerLineStatus == PowerLineStatus.Online ? "Netzbetrieb" :
                    (ps.PowerLineStatus == PowerLineStatus.Offline ? "Akkubetrieb" : "unbekannt"), false);
                if (ps.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery)
                {
                    // BatteryLifePercent is a fraction from 0 to 1; values outside that range, as
                    // for an unknown charge, leave the value blank.
                    pw.Add("Akkuladung", (ps.BatteryLifePercent >= 0 && ps.BatteryLifePercent <= 1) ? (ps.BatteryLifePercent * 100).ToString("0", de) + " %" : "", false);
                    pw.Add("Akkustatus", ps.BatteryChargeStatus.ToString(), false);
                    // Unknown remaining time is not positive and is skipped; 5400 seconds shows
                    // "1:30 Std.".
                    if (ps.BatteryLifeRemaining > 0) pw.Add("Restlaufzeit", TimeSpan.FromSeconds(ps.BatteryLifeRemaining).ToString("h\\:mm") + " Std.", false);
                }
                else pw.Add("Akku", "kein Akku erkannt (Desktop-PC)", false);
            }
            catch { }
            sections.Add(pw);

            // ---------------------------------------------------------------- Security
            var sec = new Section { Name = "Sicherheit" };
            string secboot = RegStr(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State", "UEFISecureBootEnabled");
            // Only the registry texts "1" and "0" are trusted as states; a missing value shows as
            // not determinable.
            sec.Add("Secure Boot", secboot == "1" ? "aktiv" : (secboot == "0" ? "aus" : "nicht ermittelbar"), false);
            string uac = RegStr(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA");
            sec.Add("Benutzerkontensteuerung (UAC)", uac == "1" ? "aktiv" : (uac == "0" ? "aus" : "nicht ermittelbar"), false);
            // Queries the Security Center namespace; a failure here is recorded in the notes
            // because the query is not optional.
            var av = Q("AntiVirusProduct", "root\\SecurityCenter2");
            foreach (var a in av)
                sec.Add("Virenschutz", P(a, "displayName"), false);
            if (av.Count == 0) sec.Add("Virenschutz", "nicht ermittelbar", false);
            // Marked optional, so an unreadable TPM class produces no note and only the fallback
            // text explains it.
            var tpm = Q("Win32_Tpm", "root\\CIMV2\\Security\\MicrosoftTpm", optional: true).FirstOrDefault();
            // Only the part of SpecVersion before the first comma is shown; an empty property
            // leaves the version blank.
            sec.Add("TPM", tpm != null ? "vorhanden, Version " + P(tpm, "SpecVersion").Split(',')[0] : "nicht ermittelbar (benötigt ggf. Administratorrechte)", false);
            sections.Add(sec);

            // ---------------------------------------------------------------- Runtime
            var rt = new Section { Name = "Laufzeit und Prozesse" };
            rt.Add(".NET Framework", NetFx(), false);
            rt.Add("Laufende Prozesse", Process.GetProcesses().Length, false);
            rt.Add("64-Bit-Prozess", Environment.Is64BitProcess ? "ja" : "nein", false);
            rt.Add("Logische Prozessoren (.NET)", Environment.ProcessorCount, false);
            sections.Add(rt);

            // The notes section is appended last and only when at least one source failed, joining
            // all recorded names with commas.
            lock (readErrors)
            {
                if (readErrors.Count > 0)
                {
                    var note = new Section { Name = "Hinweise" };
                    note.Add("Nicht lesbar", string.Join(", ", readErrors), false);
                    note.Add("Bedeutung", "Diese Quellen konnten nicht gelesen werden (zum Beispiel WMI-Dienst aus oder fehlende Rechte). Leere Bereiche sind dann kein Beweis, dass nichts vorhanden ist.", false);
                    sections.Add(note);
                }
            }

            return sections;
        }

        private static string RegionInfoName()
        {
            // Any exception while reading the current region gives an empty name instead of
            // aborting Collect.
            try { return RegionInfo.CurrentRegion.DisplayName; }
            catch { return ""; }
        }
    }
}
