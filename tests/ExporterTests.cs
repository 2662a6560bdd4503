/*
 * Checks Exporter's three formats and Section.Add on small hand-built sections, without reading
 * any WMI data. Sample holds one ordinary value and one sensitive value. SaveAndRead writes the
 * sections to a temporary file through Exporter.Save, reads the text back, and deletes the file
 * even when Save throws.
 */
using System.Collections.Generic;
using System.IO;
using SoldeLix;
using Xunit;

// Collector keeps its notes in a static list and the window tests share one display, so the
// tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeLix.Tests
{
    public class ExporterTests
    {
        private static List<Section> Sample()
        {
            var s = new Section { Name = "Mainboard" };
            s.Add("Hersteller", "ASUSTeK");
            // The third argument marks the row as sensitive. Its 11 characters are masked to
            // "****89" in the exports unless full output is asked for.
            s.Add("Seriennummer", "MB123456789", true);
            return new List<Section> { s };
        }

        private static string SaveAndRead(string format, List<Section> data, bool full)
        {
            string path = Path.GetTempFileName();
            try
            {
                Exporter.Save(path, format, data, full);
                return File.ReadAllText(path);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// The format name is matched without regard to case, as the "JSON" case shows.
        /// </summary>
        [Theory]
        [InlineData("txt", "Seriennummer: ****89")]
        [InlineData("JSON", "\"value\": \"****89\"")]
        [InlineData("html", "<td>****89</td>")]
        public void SaveMasksSensitiveValuesUnlessFull(string format, string masked)
        {
            var data = Sample();
            string text = SaveAndRead(format, data, false);
            Assert.Contains(masked, text);
            Assert.Contains("ASUSTeK", text);
            Assert.DoesNotContain("MB123456789", text);
            Assert.Contains("MB123456789", SaveAndRead(format, data, true));
            // Masking applies only to the output: the section's own value is still unmasked after
            // both exports.
            Assert.Equal("MB123456789", data[0].Items[1].Value);
        }

        [Fact]
        public void JsonEscapesQuotesBackslashesAndControlCharacters()
        {
            var s = new Section { Name = "Test" };
            s.Add("Pfad", "C:\\Daten \"neu\"\tx\u0001y");
            string json = Exporter.ToJson(new List<Section> { s }, true);
            Assert.Contains("\"value\": \"C:\\\\Daten \\\"neu\\\"\\tx\\u0001y\"", json);
        }

        [Fact]
        public void HtmlEncodesMarkupInKeysAndValues()
        {
            var s = new Section { Name = "Test" };
            s.Add("<b>Name</b>", "a & <script>");
            string html = Exporter.ToHtml(new List<Section> { s }, true);
            Assert.Contains("<td>&lt;b&gt;Name&lt;/b&gt;</td><td>a &amp; &lt;script&gt;</td>", html);
            // No raw tag may survive anywhere in the page, not only in the cell checked above.
            Assert.DoesNotContain("<script>", html);
        }

        [Fact]
        public void AddReplacesEmptyAndPlaceholderValues()
        {
            var s = new Section { Name = "Test" };
            s.Add("a", null);
            s.Add("b", "   ");
            s.Add("c", "To Be Filled By O.E.M.");
            s.Add("d", "  Default string ");
            s.Add("e", " 1234 ");
            // Values are trimmed first, so padded placeholders still match. Null, blank and both
            // placeholder texts become "nicht verfügbar", while " 1234 " is kept as "1234".
            Assert.Equal(new[] { "nicht verfügbar", "nicht verfügbar", "nicht verfügbar", "nicht verfügbar", "1234" },
                s.Items.ConvertAll(i => i.Value));
        }
    }
}
