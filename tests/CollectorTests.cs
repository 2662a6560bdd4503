/*
 * Runs Collector.Collect against the test data file and checks the section names, the German
 * formatting of raw values, how unreadable sources are reported, and the helpers Mask and Bytes.
 * The constructor points WMI_DATA at wmi-test.txt, so ManagementObjectSearcher reads that file
 * instead of wmi.txt, and switches the thread culture to de-DE. xUnit builds a fresh instance for
 * each test, so every test starts this way, and Dispose puts the earlier culture back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SoldeLix;
using Xunit;

namespace SoldeLix.Tests
{
    public class CollectorTests : IDisposable
    {
        /// <summary>
        /// MainFormTests and ProgramTests use the same file, so the form and the child process see
        /// the same data as these tests.
        /// </summary>
        internal static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-test.txt");
        private readonly CultureInfo before = Thread.CurrentThread.CurrentCulture;

        public CollectorTests()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", Data);
            // The expected strings use decimal commas, such as "2,81 GHz" and "1,5 KB", so they
            // only match under a German culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        }

        public void Dispose() { Thread.CurrentThread.CurrentCulture = before; }

        private static string Value(Section s, string key) { return s.Items.Single(i => i.Key == key).Value; }

        [Fact]
        public void CollectNamesSectionsInOrderAndUnreadableSourcesUnderHinweise()
        {
            var sections = Collector.Collect();
            Assert.Equal(new[] { "System", "Prozessor", "Arbeitsspeicher", "Mainboard", "Grafik", "Bildschirme", "Laufwerke",
                "Netzwerk", "Akku und Energie", "Sicherheit", "Laufzeit und Prozesse", "Hinweise" }, sections.Select(s => s.Name));
            // A class that throws becomes the placeholder in its own section and is listed under
            // Hinweise with its exception type. Win32_Tpm must be absent from that list, so a
            // source that reads without error is not reported.
            Assert.Equal("nicht verfügbar", Value(sections[4], "Grafik"));
            string unreadable = Value(sections[11], "Nicht lesbar");
            Assert.Contains("Win32_VideoController (ManagementException)", unreadable);
            Assert.Contains("AntiVirusProduct (ManagementException)", unreadable);
            Assert.DoesNotContain("Win32_Tpm", unreadable);
        }

        [Fact]
        public void ProcessorAndMemoryAreFormattedFromRawValues()
        {
            var sections = Collector.Collect();
            var cpu = sections.Single(s => s.Name == "Prozessor");
            Assert.Equal("2,81 GHz", Value(cpu, "Max. Takt"));
            Assert.Equal("x64", Value(cpu, "Architektur"));
            Assert.Equal("1,5 MB", Value(cpu, "L2-Cache"));
            Assert.Equal("9,0 MB", Value(cpu, "L3-Cache"));
            Assert.Equal("aus", Value(cpu, "Virtualisierung in Firmware"));
            var mem = sections.Single(s => s.Name == "Arbeitsspeicher");
            Assert.Equal("75 %", Value(mem, "Auslastung"));
            Assert.Equal("8,0 GB, DDR3 1600 MHz, Kingston KVR16N11/8 (ChannelA-DIMM0)", Value(mem, "Modul 1"));
        }

        [Fact]
        public void DatesFixedDisksAndPlaceholdersAreRead()
        {
            var sections = Collector.Collect();
            var sys = sections.Single(s => s.Name == "System");
            // The expected time is built in UTC and then converted to local time, as
            // ManagementDateTimeConverter does, so it holds in any time zone.
            string installed = new DateTime(2024, 3, 15, 8, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            Assert.Equal(installed, Value(sys, "Installiert am"));
            Assert.Equal("nicht verfügbar", Value(sys, "Letzter Start"));
            // Letzter Start cannot be read here, and the uptime row is then left out entirely
            // rather than shown.
            Assert.DoesNotContain(sys.Items, i => i.Key == "Betriebszeit");
            var disks = sections.Single(s => s.Name == "Laufwerke");
            // Exactly one drive row, Laufwerk C:, is expected from the data.
            Assert.Equal(new[] { "Laufwerk C:" }, disks.Items.Select(i => i.Key));
            Assert.Equal("NTFS, 465,7 GB, frei 116,4 GB (75 % belegt)", disks.Items[0].Value);
            var board = sections.Single(s => s.Name == "Mainboard");
            Assert.Equal("nicht verfügbar", Value(board, "Version"));
            Assert.True(board.Items.Single(i => i.Key == "Seriennummer").Sensitive);
        }

        [Fact]
        public void MaskHidesShortValuesAndKeepsTwoCharactersOfLongOnes()
        {
            // Seven characters give only the four asterisks, while ten keep the last two:
            // "ABCDEFGH12" becomes "****12".
            Assert.Equal("****", Collector.Mask("ABCDEFG"));
            Assert.Equal("****12", Collector.Mask("ABCDEFGH12"));
            Assert.Equal("", Collector.Mask(""));
        }

        [Fact]
        public void BytesScalesByPowersOf1024()
        {
            Assert.Equal("512 B", Collector.Bytes(512));
            Assert.Equal("1,5 KB", Collector.Bytes(1536));
            Assert.Equal("16,0 GB", Collector.Bytes(16.0 * 1024 * 1024 * 1024));
            // Values below 1024 get no decimal ("512 B"), others get one. PB is the largest unit:
            // 2048 × 1024^5 bytes stay "2048,0 PB".
            Assert.Equal("2048,0 PB", Collector.Bytes(2048.0 * Math.Pow(1024, 5)));
        }
    }
}
