/*
 * Gathers a German-labelled hardware and system inventory of the local Windows machine and returns
 * it as an ordered list of named sections. Collect drives everything: it runs WMI queries through
 * Q and reads their properties through P. It also pulls values from the registry, the network and
 * power APIs, WinForms screen data and a kernel32 call, and turns raw numbers into text with
 * Bytes, Dt, MemType and CpuArch. The helpers swallow failures and return an empty list, an empty
 * string or zero, so a missing class, property or permission shows up as a blank or placeholder
 * value instead of an exception. Mask is public and is applied by the exporter to hide sensitive
 * values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SoldeLix
{
    public static class Collector
    {
        /// <summary>
        /// Reports through its ref parameter how the machine booted; Collect shows 1 as
        /// Legacy-BIOS, 2 as UEFI and anything else as unknown.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(ref uint firmwareType);

        // ---------------- Hilfsfunktionen ----------------

        public static string Mask(string v)
        {
            // Null and empty come back unchanged. Values of up to four characters become just
            // "****", and longer ones keep only their last two characters, e.g. "ABC12345" gives
            // "****45", so the length of the original is never shown.
            if (string.IsNullOrEmpty(v)) return v;
            return v.Length <= 4 ? "****" : "****" + v.Substring(v.Length - 2);
        }

        /// <summary>
        /// Runs SELECT * on a WMI class in the given namespace, with the where text appended
        /// verbatim, e.g. Q("Win32_LogicalDisk", @"root\cimv2", "DriveType=3"). Any exception is
        /// swallowed, so callers get an empty list when the class or namespace is unavailable or
        /// access is denied. If enumeration fails midway, the objects read so far are still
        /// returned.
        /// </summary>
        private static List<ManagementObject> Q(string cls, string scope = @"root\cimv2", string where = null)
        {
            var list = new List<ManagementObject>();
            try
            {
                string q = "SELECT * FROM " + cls + (where != null ? " WHERE " + where : "");
                using (var s = new ManagementObjectSearcher(scope, q))
                {
                    // Caps each query at eight seconds so a slow WMI provider cannot hold up
                    // Collect for long.
                    s.Options.Timeout = TimeSpan.FromSeconds(8);
                    using (var results = s.Get()) foreach (ManagementObject o in results) list.Add(o);
                }
            }
            catch { /* nicht verfuegbar */ }
            return list;
        }

        /// <summary>
        /// Reads a WMI property as trimmed text. A null value and a missing property, which throws,
        /// both become "", which is why Collect tests for "" instead of null.
        /// </summary>
        private static string P(ManagementBaseObject o, string name)
        {
            try
            {
                var val = o[name];
                return val == null ? "" : val.ToString().Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches PB, e.g. 1536 gives
        /// 1.5 KB and 8388608 gives 8.0 MB. Plain bytes are shown without decimals and larger units
        /// with one, using the current culture's decimal separator; negative input stays in B.
        /// </summary>
        public static string Bytes(double b)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            while (b >= 1024 && i < units.Length - 1) { b /= 1024; i++; }
            return b.ToString(i == 0 ? "0" : "F1", CultureInfo.CurrentCulture) + " " + units[i];
        }

        /// <summary>
        /// Parses with invariant culture and returns 0 on failure, so an empty or missing WMI value
        /// reads as 0 and the callers' "&gt; 0" checks turn it into an empty entry.
        /// </summary>
        private static double D(string s)
        {
            double r;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out r) ? r : 0;
        }

        /// <summary>
        /// Converts a WMI CIM datetime string to day.month.year hours:minutes in German notation.
        /// An empty or malformed string makes the converter throw and yields "".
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

        /// <summary>
        /// Opens the 64-bit registry view even from a 32-bit process, so HKLM SOFTWARE paths are
        /// not redirected to WOW6432Node. A missing key, a missing value or an access error all
        /// yield "".
        /// </summary>
        private static string RegStr(RegistryHive hive, string path, string name)
        {
            try
            {
                using (var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = b.OpenSubKey(path))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return v == null ? "" : v.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Maps the SMBIOS memory type number from Win32_PhysicalMemory to a DDR generation name.
        /// "" and "0" give an empty string, and any other unlisted code is shown as "Typ" plus the
        /// number.
        /// </summary>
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
                default: return code == "" || code == "0" ? "" : "Typ " + code;
            }
        }

        /// <summary>
        /// Translates the Win32_Processor Architecture code to a name; unlisted codes are returned
        /// unchanged.
        /// </summary>
        private static string CpuArch(string code)
        {
            switch (code)
            {
                case "0": return "x86";
                case "5": return "ARM";
                case "9": return "x64";
                case "12": return "ARM64";
                default: return code;
            }
        }

        /// <summary>
        /// Reads the .NET Framework 4 Release number and checks descending thresholds, so the first
        /// match wins: 528040 up to 533319 gives "4.8". A missing or non-numeric value gives "",
        /// and releases below the lowest threshold show the raw number.
        /// </summary>
        private static string NetFx()
        {
            int rel;
            string sr = RegStr(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
            if (!int.TryParse(sr, out rel)) return "";
            if (rel >= 533320) return "4.8.1 oder neuer";
            if (rel >= 528040) return "4.8";
            if (rel >= 461808) return "4.7.2";
            return "4.x (Release " + rel + ")";
        }

        // ---------------- Hauptsammlung ----------------

        public static List<Section> Collect()
        {
            // Sections are appended in a fixed order, System first and Laufzeit und Prozesse last,
            // and the exporters write them in that order. Each block only fills its own Section,
            // so a failed lookup in one leaves the others intact.
            var res = new List<Section>();
            // German culture supplies the decimal comma for GHz, percentage and battery values;
            // Bytes uses the current culture instead.
            var de = CultureInfo.GetCultureInfo("de-DE");

            // System
            var sys = new Section { Name = "System" };
            // The operating system object is kept in os because the Arbeitsspeicher section reads
            // its memory counters later; if the query returns nothing, both blocks skip their WMI
            // entries.
            var os = Q("Win32_OperatingSystem").FirstOrDefault();
            if (os != null)
            {
                sys.Add("Betriebssystem", P(os, "Caption"));
                sys.Add("Version / Build", P(os, "Version") + " (Build " + P(os, "BuildNumber") + ")");
                sys.Add("Architektur", P(os, "OSArchitecture"));
                sys.Add("Installiert am", Dt(P(os, "InstallDate")));
                sys.Add("Letzter Start", Dt(P(os, "LastBootUpTime")));
                // Uptime is recomputed from the raw boot time. The try covers an empty
                // LastBootUpTime, for which the converter throws. Example: 2 days, 3 hours and 5
                // minutes give "2 Tage, 3 Std., 5 Min.".
                try
                {
                    TimeSpan up = DateTime.Now - ManagementDateTimeConverter.ToDateTime(P(os, "LastBootUpTime"));
                    sys.Add("Betriebszeit", (int)up.TotalDays + " Tage, " + up.Hours + " Std., " + up.Minutes + " Min.");
                }
                catch { }
            }
            // These come from Environment, not WMI, so they are added even when the WMI queries
            // return nothing.
            sys.Add("Computername", Environment.MachineName, true);
            sys.Add("Benutzername", Environment.UserName, true);

            var cs = Q("Win32_ComputerSystem").FirstOrDefault();
            if (cs != null)
            {
                sys.Add("Hersteller", P(cs, "Manufacturer"));
                sys.Add("Modell", P(cs, "Model"));
                sys.Add("Systemtyp", P(cs, "SystemType"));
                sys.Add("Domäne / Arbeitsgruppe", P(cs, "Domain"), true);
            }

            var bios = Q("Win32_BIOS").FirstOrDefault();
            if (bios != null)
            {
                sys.Add("BIOS/UEFI-Hersteller", P(bios, "Manufacturer"));
                sys.Add("BIOS/UEFI-Version", P(bios, "SMBIOSBIOSVersion"));
                sys.Add("BIOS/UEFI-Datum", Dt(P(bios, "ReleaseDate")));
                sys.Add("Seriennummer (BIOS)", P(bios, "SerialNumber"), true);
            }

            // A false return adds no Startmodus entry. The catch covers the P/Invoke itself
            // failing, for example when kernel32 does not export the function.
            try
            {
                uint fw = 0;
                if (GetFirmwareType(ref fw))
                    sys.Add("Startmodus", fw == 2 ? "UEFI" : (fw == 1 ? "Legacy-BIOS" : "unbekannt"));
            }
            catch { }

            // RegionInfoName guards the region lookup separately, so an exception there leaves an
            // empty region after the slash instead of aborting Collect.
            sys.Add("Sprache / Region", CultureInfo.InstalledUICulture.DisplayName + " / " + RegionInfoName());
            sys.Add("Zeitzone", TimeZoneInfo.Local.DisplayName);
            res.Add(sys);

            // Prozessor
            var cpuSec = new Section { Name = "Prozessor" };
            int ci = 0;
            foreach (ManagementObject c in Q("Win32_Processor"))
            {
                ci++;
                // The count comes from a fresh Win32_Processor query on each pass. With two
                // processors the keys read "CPU 1: Name", "CPU 2: Name"; with one they are just
                // "Name".
                string pre = Q("Win32_Processor").Count > 1 ? "CPU " + ci + ": " : "";
                cpuSec.Add(pre + "Name", P(c, "Name"));
                cpuSec.Add(pre + "Hersteller", P(c, "Manufacturer"));
                cpuSec.Add(pre + "Kerne / Threads", P(c, "NumberOfCores") + " / " + P(c, "NumberOfLogicalProcessors"));
                // MaxClockSpeed is in MHz, so 3600 becomes "3,60 GHz"; 0 or an unparsable value
                // leaves the entry empty.
                cpuSec.Add(pre + "Max. Takt", D(P(c, "MaxClockSpeed")) > 0 ? (D(P(c, "MaxClockSpeed")) / 1000.0).ToString("0.00", de) + " GHz" : "");
                cpuSec.Add(pre + "Architektur", CpuArch(P(c, "Architecture")));
                cpuSec.Add(pre + "Sockel", P(c, "SocketDesignation"));
                // The cache sizes are in KB and are multiplied by 1024 before Bytes, so 512 shows
                // as 512 KB and 8192 as 8 MB with one decimal.
                cpuSec.Add(pre + "L2-Cache", D(P(c, "L2CacheSize")) > 0 ? Bytes(D(P(c, "L2CacheSize")) * 1024.0) : "");
                cpuSec.Add(pre + "L3-Cache", D(P(c, "L3CacheSize")) > 0 ? Bytes(D(P(c, "L3CacheSize")) * 1024.0) : "");
                // P returns the boolean as "True" or "False"; any other result, including a
                // missing property, leaves the value empty.
                cpuSec.Add(pre + "Virtualisierung in Firmware", P(c, "VirtualizationFirmwareEnabled") == "True" ? "aktiv" : (P(c, "VirtualizationFirmwareEnabled") == "False" ? "aus" : ""));
            }
            // An empty placeholder keeps the section from being empty when no processor could be
            // read.
            if (cpuSec.Items.Count == 0) cpuSec.Add("Prozessor", "");
            res.Add(cpuSec);

            // Arbeitsspeicher
            var ram = new Section { Name = "Arbeitsspeicher" };
            if (os != null)
            {
                // Both counters are in KB and are converted to bytes. With a total of 16000000 KB
                // and 4000000 KB free, usage is (16000000 - 4000000) / 16000000 = 75 %; a zero
                // total skips the division.
                double total = D(P(os, "TotalVisibleMemorySize")) * 1024, free = D(P(os, "FreePhysicalMemory")) * 1024;
                ram.Add("Gesamt (nutzbar)", Bytes(total));
                ram.Add("Frei", Bytes(free));
                ram.Add("Auslastung", total > 0 ? ((total - free) / total * 100).ToString("0", de) + " %" : "");
                ram.Add("Virtueller Speicher gesamt", Bytes(D(P(os, "TotalVirtualMemorySize")) * 1024));
            }
            // Each page file gets its own entry under the same key; AllocatedBaseSize is already
            // in MB.
            foreach (ManagementObject pf in Q("Win32_PageFileUsage"))
                ram.Add("Auslagerungsdatei", P(pf, "Name") + " (" + P(pf, "AllocatedBaseSize") + " MB)");
            int mi = 0;
            foreach (ManagementObject m in Q("Win32_PhysicalMemory"))
            {
                mi++;
                // ConfiguredClockSpeed is preferred, and Speed is the fallback when it is empty;
                // if both are empty the MHz part is omitted.
                string speed = P(m, "ConfiguredClockSpeed");
                if (speed == "") speed = P(m, "Speed");
                // Capacity is in bytes, so 8589934592 shows as 8 GB with one decimal.
                ram.Add("Modul " + mi, Bytes(D(P(m, "Capacity"))) + ", " + MemType(P(m, "SMBIOSMemoryType")) + (speed != "" ? " " + speed + " MHz" : "")
                    + ", " + P(m, "Manufacturer") + " " + P(m, "PartNumber") + " (" + P(m, "DeviceLocator") + ")");
            }
            res.Add(ram);

            // Mainboard
            var mb = new Section { Name = "Mainboard" };
            // Without a baseboard object, a single empty placeholder entry is added instead.
            var base2 = Q("Win32_BaseBoard").FirstOrDefault();
            if (base2 != null)
            {
                mb.Add("Hersteller", P(base2, "Manufacturer"));
                mb.Add("Produkt", P(base2, "Product"));
                mb.Add("Version", P(base2, "Version"));
                mb.Add("Seriennummer", P(base2, "SerialNumber"), true);
            }
            else mb.Add("Mainboard", "");
            res.Add(mb);

            // Grafik
            var gpu = new Section { Name = "Grafik" };
            int gi = 0;
            foreach (ManagementObject g in Q("Win32_VideoController"))
            {
                gi++;
                // Unlike the processor keys, GPU keys are always numbered, even with a single
                // adapter.
                string pre = "GPU " + gi + ": ";
                gpu.Add(pre + "Name", P(g, "Name"));
                gpu.Add(pre + "Treiberversion", P(g, "DriverVersion"));
                gpu.Add(pre + "Treiberdatum", Dt(P(g, "DriverDate")));
                double vram = D(P(g, "AdapterRAM"));
                // AdapterRAM is a 32-bit field that saturates at uint.MaxValue, so a value that high
                // is flagged as possibly larger.
                gpu.Add(pre + "Videospeicher (laut WMI)", vram > 0 ? Bytes(vram) + (vram >= uint.MaxValue ? " (WMI-Grenze 4 GB, tatsächlich evtl. mehr)" : "") : "");
                // The parts are joined even when empty, so a missing resolution shows as " x  @
                // Hz".
                gpu.Add(pre + "Auflösung", P(g, "CurrentHorizontalResolution") + " x " + P(g, "CurrentVerticalResolution") + " @ " + P(g, "CurrentRefreshRate") + " Hz");
            }
            if (gi == 0) gpu.Add("Grafik", "");
            res.Add(gpu);

            // Bildschirme
            var scr = new Section { Name = "Bildschirme" };
            try
            {
                // DeviceName has the form \\.\DISPLAY1; trimming the leading backslashes and dots
                // leaves DISPLAY1 as the key.
                foreach (Screen sc in Screen.AllScreens)
                    scr.Add(sc.DeviceName.TrimStart('\\', '.'), sc.Bounds.Width + " x " + sc.Bounds.Height + ", " + sc.BitsPerPixel + " Bit" + (sc.Primary ? ", primär" : ""));
            }
            catch { }
            if (scr.Items.Count == 0) scr.Add("Bildschirme", "");
            res.Add(scr);

            // Laufwerke
            var disk = new Section { Name = "Laufwerke" };
            int di = 0;
            foreach (ManagementObject d in Q("Win32_DiskDrive"))
            {
                di++;
                string pre = "Datenträger " + di + ": ";
                disk.Add(pre + "Modell", P(d, "Model"));
                disk.Add(pre + "Größe", Bytes(D(P(d, "Size"))));
                disk.Add(pre + "Schnittstelle", P(d, "InterfaceType"));
                disk.Add(pre + "Medientyp", P(d, "MediaType"));
                disk.Add(pre + "Seriennummer", P(d, "SerialNumber"), true);
            }
            // DriveType=3 restricts the logical disks to local fixed drives, so removable, optical
            // and network drives are left out.
            foreach (ManagementObject l in Q("Win32_LogicalDisk", @"root\cimv2", "DriveType=3"))
            {
                double size = D(P(l, "Size")), free = D(P(l, "FreeSpace"));
                // Usage is computed only for a nonzero size: 500 GB with 100 GB free gives "80 %
                // belegt". The volume name and its comma are left out when the name is empty.
                disk.Add("Laufwerk " + P(l, "DeviceID"), (P(l, "VolumeName") != "" ? P(l, "VolumeName") + ", " : "")
                    + P(l, "FileSystem") + ", " + Bytes(size) + ", frei " + Bytes(free) + (size > 0 ? " (" + ((size - free) / size * 100).ToString("0", de) + " % belegt)" : ""));
            }
            if (disk.Items.Count == 0) disk.Add("Laufwerke", "");
            res.Add(disk);

            // Netzwerk
            var net = new Section { Name = "Netzwerk" };
            // One try wraps the whole loop, so an exception on one adapter also drops the adapters
            // after it, while entries already added remain.
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback and tunnel interfaces are skipped; every other interface is listed
                    // whether it is up or not.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    string pre = ni.Name + ": ";
                    net.Add(pre + "Beschreibung", ni.Description);
                    net.Add(pre + "Typ / Status", ni.NetworkInterfaceType.ToString() + " / " + ni.OperationalStatus.ToString());
                    // Speed is in bits per second and is integer-divided, so 1000000000 becomes
                    // 1000 Mbit/s; a speed of 0 or less adds no entry.
                    if (ni.Speed > 0) net.Add(pre + "Geschwindigkeit", (ni.Speed / 1000000).ToString() + " Mbit/s");
                    net.Add(pre + "MAC-Adresse", ni.GetPhysicalAddress().ToString(), true);
                    // Addresses are listed only for interfaces that are up, and only IPv4 ones.
                    // Each unicast, gateway and DNS address gets its own entry under a repeated
                    // key.
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        var props = ni.GetIPProperties();
                        foreach (var ip in props.UnicastAddresses.Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            net.Add(pre + "IPv4", ip.Address.ToString(), true);
                        foreach (var gw in props.GatewayAddresses.Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            net.Add(pre + "Gateway", gw.Address.ToString(), true);
                        foreach (var dns in props.DnsAddresses.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            net.Add(pre + "DNS", dns.ToString(), true);
                    }
                }
            }
            catch { }
            if (net.Items.Count == 0) net.Add("Netzwerk", "");
            res.Add(net);

            // Akku
            var bat = new Section { Name = "Akku und Energie" };
            try
            {
                PowerStatus ps = SystemInformation.PowerStatus;
                bat.Add("Stromquelle", ps.PowerLineStatus == PowerLineStatus.Online ? "Netzbetrieb" : (ps.PowerLineStatus == PowerLineStatus.Offline ? "Akkubetrieb" : "unbekannt"));
                if (ps.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery)
                {
                    // BatteryLifePercent is a fraction from 0 to 1, so 0.85 becomes 85 %; a value
                    // outside that range leaves the entry empty.
                    bat.Add("Akkuladung", ps.BatteryLifePercent >= 0 && ps.BatteryLifePercent <= 1 ? (ps.BatteryLifePercent * 100).ToString("0", de) + " %" : "");
                    bat.Add("Akkustatus", ps.BatteryChargeStatus.ToString());
                    // BatteryLifeRemaining is in seconds, and an entry is added only for a
                    // positive value; 5400 seconds shows as "1:30 Std.".
                    if (ps.BatteryLifeRemaining > 0)
                        bat.Add("Restlaufzeit", TimeSpan.FromSeconds(ps.BatteryLifeRemaining).ToString(@"h\:mm") + " Std.");
                }
                else bat.Add("Akku", "kein Akku erkannt (Desktop-PC)");
            }
            catch { }
            res.Add(bat);

            // Sicherheit
            var sec = new Section { Name = "Sicherheit" };
            // The registry values are compared as text, and only "1" and "0" are decisive. A
            // missing key or value, which RegStr returns as "", is reported as not determinable.
            string sb = RegStr(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            sec.Add("Secure Boot", sb == "1" ? "aktiv" : (sb == "0" ? "aus" : "nicht ermittelbar"));
            string uac = RegStr(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
            sec.Add("Benutzerkontensteuerung (UAC)", uac == "1" ? "aktiv" : (uac == "0" ? "aus" : "nicht ermittelbar"));
            // Security Center lists one object per registered antivirus product. An empty result,
            // whether none is registered or the namespace is unavailable, gives a single
            // placeholder.
            var av = Q("AntiVirusProduct", @"root\SecurityCenter2");
            foreach (ManagementObject a in av) sec.Add("Virenschutz", P(a, "displayName"));
            if (av.Count == 0) sec.Add("Virenschutz", "nicht ermittelbar");
            var tpm = Q("Win32_Tpm", @"root\CIMV2\Security\MicrosoftTpm").FirstOrDefault();
            // SpecVersion is a comma-separated list, and only its first part is shown. A failed
            // query, which may need administrator rights, yields null and the fallback text.
            sec.Add("TPM", tpm != null ? "vorhanden, Version " + P(tpm, "SpecVersion").Split(',')[0] : "nicht ermittelbar (benötigt ggf. Administratorrechte)");
            res.Add(sec);

            // Laufzeit
            var rt = new Section { Name = "Laufzeit und Prozesse" };
            rt.Add(".NET Framework", NetFx());
            rt.Add("Laufende Prozesse", Process.GetProcesses().Length);
            rt.Add("64-Bit-Prozess", Environment.Is64BitProcess ? "ja" : "nein");
            rt.Add("Logische Prozessoren (.NET)", Environment.ProcessorCount);
            res.Add(rt);

            return res;
        }

        /// <summary>
        /// The try turns a failing current-region lookup into an empty string inside the System
        /// section's language line.
        /// </summary>
        private static string RegionInfoName()
        {
            try { return System.Globalization.RegionInfo.CurrentRegion.DisplayName; }
            catch { return ""; }
        }
    }
}
