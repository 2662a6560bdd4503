/*
 * Starts SoldeLix.exe as a child process under mono, with the test data file in WMI_DATA, and
 * checks its console output and exit code. It covers the help, version and export commands. Exit
 * code 0 marks success, 2 a wrong or unknown option, and 1 an export that failed after its
 * arguments were accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SoldeLix.Tests
{
    // Runs SoldeLix.exe under Mono as a user does from a terminal.
    public class ProgramTests
    {
        private static int Run(out string output, params string[] args)
        {
            var info = new ProcessStartInfo("mono")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            info.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoldeLix.exe") + "\" " + string.Join(" ", args);
            info.EnvironmentVariables["WMI_DATA"] = CollectorTests.Data;
            using (var p = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits for it to exit.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            string output;
            Assert.Equal(0, Run(out output, "--help"));
            Assert.Contains("SoldeLix 1.1.1 - Systeminformationen", output);
            Assert.Contains("SoldeLix.exe --export <txt|json|html> <Datei> [--full]", output);
        }

        [Fact]
        public void VersionPrintsVersion()
        {
            string output;
            // Options are matched without regard to case, so "--VERSION" works.
            Assert.Equal(0, Run(out output, "--VERSION"));
            Assert.Equal("SoldeLix 1.1.1", output.Trim());
        }

        [Fact]
        public void ExportMasksSensitiveValuesUnlessFull()
        {
            string file = Path.Combine(Path.GetTempPath(), "soldelix-test.json"), output;
            try
            {
                Assert.Equal(0, Run(out output, "--export", "json", file));
                Assert.Equal("Gespeichert: " + file, output.Trim());
                string masked = File.ReadAllText(file);
                Assert.Contains("{ \"key\": \"Seriennummer\", \"value\": \"****78\" }", masked);
                Assert.Contains("\"sensitiveDataIncluded\": false", masked);
                // "--Full" is accepted in any case even after an extra argument, and the extra "x"
                // is ignored.
                Assert.Equal(0, Run(out output, "--export", "json", file, "x", "--Full"));
                Assert.Contains("{ \"key\": \"Seriennummer\", \"value\": \"M80-B7012345678\" }", File.ReadAllText(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ExportReportsWrongUsageAndUnknownFormat()
        {
            string output;
            // A missing file name is a usage error with code 2. An unknown format passes the
            // argument check and fails in the export with code 1.
            Assert.Equal(2, Run(out output, "--export", "json"));
            Assert.Equal("Fehler: --export <txt|json|html> <Datei> [--full]", output.Trim());
            Assert.Equal(1, Run(out output, "--export", "pdf", "bericht.pdf"));
            Assert.StartsWith("Fehler: Unbekanntes Format: pdf", output);
        }

        [Fact]
        public void UnknownOptionPrintsHelp()
        {
            string output;
            Assert.Equal(2, Run(out output, "--foo"));
            // An unknown option is named first and followed by the full help text.
            Assert.StartsWith("Unbekannte Option: --foo", output);
            Assert.Contains("SoldeLix.exe --help | --version", output);
        }
    }
}
