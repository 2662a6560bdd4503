/*
 * Turns the sections from Collector.Collect into a text, JSON or HTML report and writes it to
 * disk. Save is the entry point: it runs Prepare, which copies the data and masks sensitive values
 * unless full is set. It then hands the copy to one of the three formatters and writes the result
 * as UTF-8 with a byte order mark. Each formatter starts with a header giving the tool version, a
 * local timestamp and whether sensitive data is included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SoldeLix
{
    public static class Exporter
    {
        /// <summary>
        /// Appears in the header of every report format.
        /// </summary>
        public const string Version = "1.1.1";

        /// <summary>
        /// Builds new Section and Item objects, so the collected list stays unchanged and can be
        /// exported again with the other masking choice. A value is replaced by Collector.Mask only
        /// when its item is Sensitive and full is false.
        /// </summary>
        public static List<Section> Prepare(List<Section> src, bool full)
        {
            return src.Select(s => new Section
            {
                Name = s.Name,
                Items = s.Items.Select(i => new Item
                {
                    Key = i.Key,
                    Sensitive = i.Sensitive,
                    Value = (i.Sensitive && !full) ? Collector.Mask(i.Value) : i.Value
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Local time, formatted with invariant culture, so the header looks the same regardless of
        /// the user's regional settings.
        /// </summary>
        private static string Stamp() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        public static string ToText(List<Section> data, bool full)
        {
            var sb = new StringBuilder();
            sb.AppendLine("SoldeLix " + Version + " - " + Stamp());
            sb.AppendLine("Sensible Daten: " + (full ? "enthalten" : "maskiert"));
            foreach (var s in data)
            {
                sb.AppendLine();
                sb.AppendLine("== " + s.Name + " ==");
                foreach (var it in s.Items) sb.AppendLine(it.Key + ": " + it.Value);
            }
            return sb.ToString();
        }

        private static string J(string s)
        {
            var sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 32) sb.Append("\\u" + ((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        public static string ToJson(List<Section> data, bool full)
        {
            var sb = new StringBuilder();
            sb.Append("{\n  \"tool\": \"SoldeLix " + Version + "\",\n  \"generated\": " + J(Stamp())
                + ",\n  \"sensitiveDataIncluded\": " + (full ? "true" : "false") + ",\n  \"sections\": [\n");
            // Commas are written only between elements, by comparing the index with the last
            // position, so the section list and each item list stay valid JSON, also when empty.
            for (int i = 0; i < data.Count; i++)
            {
                var s = data[i];
                sb.Append("    { \"name\": " + J(s.Name) + ", \"items\": [\n");
                for (int j = 0; j < s.Items.Count; j++)
                    sb.Append("      { \"key\": " + J(s.Items[j].Key) + ", \"value\": " + J(s.Items[j].Value) + " }"
                        + (j < s.Items.Count - 1 ? "," : "") + "\n");
                sb.Append("    ] }" + (i < data.Count - 1 ? "," : "") + "\n");
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }

        public static string ToHtml(List<Section> data, bool full)
        {
            // Every key, value, section name and the timestamp pass through HtmlEncode, so
            // collected text containing < or & cannot break the markup; only the constant Version
            // is inserted directly.
            Func<string, string> h = WebUtility.HtmlEncode;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<title>SoldeLix Bericht</title><style>");
            sb.Append("body{font:15px/1.5 Segoe UI,Arial,sans-serif;margin:24px auto;max-width:900px;padding:0 12px;background:#f4f7ff;color:#0b1a3a}"
                + "h1{font-size:1.4rem}h2{font-size:1.1rem;margin:1.6em 0 .4em;border-bottom:2px solid #3ec6ff}"
                + "table{border-collapse:collapse;width:100%;background:#fff}td{border:1px solid #c9d6f2;padding:5px 9px;vertical-align:top}"
                + "td:first-child{width:34%;font-weight:600;color:#33436b}.n{color:#43527a;font-size:.9rem}");
            // The dark colours apply when the viewer's system prefers a dark colour scheme.
            sb.Append("@media(prefers-color-scheme:dark){body{background:#050d1f;color:#eaf2ff}table{background:#0e1f45}td{border-color:#2a427a}td:first-child,.n{color:#b3c3e3}}</style></head><body>");
            sb.Append("<h1>SoldeLix Bericht</h1><p class=\"n\">Erstellt " + h(Stamp()) + " mit SoldeLix " + Version
                + ". Sensible Daten: " + (full ? "enthalten" : "maskiert") + ".</p>");
            foreach (var s in data)
            {
                sb.Append("<h2>" + h(s.Name) + "</h2><table>");
                foreach (var it in s.Items)
                    sb.Append("<tr><td>" + h(it.Key) + "</td><td>" + h(it.Value) + "</td></tr>");
                sb.Append("</table>");
            }
            sb.Append("</body></html>");
            return sb.ToString();
        }

        public static void Save(string path, string format, List<Section> raw, bool full)
        {
            var data = Prepare(raw, full);
            string content;
            // The format name is matched case-insensitively, and an unknown one throws before
            // anything is written.
            switch (format.ToLowerInvariant())
            {
                case "txt": content = ToText(data, full); break;
                case "json": content = ToJson(data, full); break;
                case "html": content = ToHtml(data, full); break;
                default: throw new ArgumentException("Unbekanntes Format: " + format + " (erlaubt: txt, json, html)");
            }
            // UTF8Encoding(true) writes a byte order mark, and an existing file at path is
            // overwritten.
            File.WriteAllText(path, content, new UTF8Encoding(true));
        }
    }
}
