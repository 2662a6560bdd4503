using System;
using System.Collections.Generic;

namespace SoldeLix
{
    /// <summary>
    /// One displayed row. Value is never null when it is created through Section.Add.
    /// </summary>
    public class Item
    {
        public string Key;
        public string Value;
        // Sensitive items (serials, MACs, IPs, names) are masked until the user opts in.
        public bool Sensitive;
    }

    public class Section
    {
        public string Name;
        public List<Item> Items = new List<Item>();

        // CIM/WMI leref ungesetzte Seriennummern auf Desktops mit den Platzhaltern
        // "Default string", "To be filled by O.E.M.", "System Serial Number", "None"
        // und aehnlichem. Solche Werte werden nicht als echte Seriennummer ausgewiesen.
        private static bool IsPlaceholder(string v)
        {
            // Empty or whitespace-only values count as unavailable, because Add trims before this
            // check.
            if (v.Length == 0) return true;
            // The comparison ignores case, so "NONE" and "Default String" match as well.
            string x = v.ToLowerInvariant();
            return x == "default string" || x == "to be filled by o.e.m." || x == "system serial number"
                || x == "none" || x == "not applicable" || x == "o.e.m." || x == "default";
        }

        public void Add(string key, object value, bool sensitive = false)
        {
            // Null becomes an empty string and is then shown as "nicht verfügbar", like every
            // placeholder.
            string s = value == null ? "" : value.ToString().Trim();
            if (IsPlaceholder(s)) s = "nicht verfügbar";
            Items.Add(new Item { Key = key, Value = s, Sensitive = sensitive });
        }
    }
}
