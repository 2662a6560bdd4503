/*
 * The window's dark palette, fonts and button styles, in one place so that MainForm and
 * ReadableButton agree on the panels they are drawn on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SoldeLix
{
    public static class Theme
    {
        public static readonly Font Body = new Font("Segoe UI", 9.5f);
        // Monospaced, so that the keys and values in the trees line up.
        public static readonly Font Mono = new Font(FontFamily.GenericMonospace, 9.5f);

        public static readonly Color Surface = Color.FromArgb(24, 30, 38);
        public static readonly Color Surface2 = Color.FromArgb(31, 39, 49);
        public static readonly Color Accent = Color.FromArgb(62, 198, 255);
        public static readonly Color Border = Color.FromArgb(102, 117, 135);
        public static readonly Color Text = Color.FromArgb(234, 242, 255);
        public static readonly Color Warning = Color.FromArgb(255, 196, 70);

        /// <summary>
        /// Colours the control and all its children; input fields get the lighter surface.
        /// </summary>
        public static void Apply(Control c)
        {
            c.BackColor = c is TextBox ? Surface2 : Surface;
            c.ForeColor = Text;
            foreach (Control child in c.Controls) Apply(child);
        }

        // Flat buttons, so that ReadableButton paints them when they are disabled.
        public static void Primary(Button b) { Flat(b, Accent, Surface, Accent); }
        public static void Outline(Button b) { Flat(b, Surface, Text, Border); }

        private static void Flat(Button b, Color back, Color fore, Color border)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border;
        }

        /// <summary>
        /// Mixes percent of the second colour into the first; 0 gives the first, 100 the second.
        /// </summary>
        public static Color Tint(Color baseColor, Color tint, int percent)
        {
            Func<int, int, int> mix = (a, b) => a + (b - a) * percent / 100;
            return Color.FromArgb(mix(baseColor.R, tint.R), mix(baseColor.G, tint.G), mix(baseColor.B, tint.B));
        }

        /// <summary>
        /// Green up to 70 %, the warning colour up to 90 %, red above.
        /// </summary>
        public static Color Occupancy(int percent)
        {
            if (percent <= 70) return Color.FromArgb(92, 200, 120);
            return percent <= 90 ? Warning : Color.FromArgb(240, 90, 90);
        }
    }
}
