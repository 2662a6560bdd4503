/*
 * Builds the main window, gathers system data on a worker task and shows it as one tab per section
 * plus a combined tab, each holding a value tree and up to four occupancy bars. Reload fills the
 * shared data list off the UI thread and hands the result back through BeginInvoke. Every later
 * view change, whether filter text, the sensitive checkbox or a reload, rebuilds all tabs through
 * Fill from that list. Copying all text reads only the tab and filter on screen through Current,
 * while saving writes the whole collected list. The checkbox state is passed to Exporter on each
 * rebuild, copy and save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldeLix
{
    // Hauptfenster: lokale Bereichsliste mit Suche, Kopieren und Export.
    public class MainForm : Form
    {
        /// <summary>
        /// Text of the first tab, which gathers every section; Fill and Current compare tab text
        /// against it, so a section with this exact name would also be treated as the combined tab.
        /// </summary>
        private const string AllName = "Alle Bereiche";
        /// <summary>
        /// Set while a collection runs, so Reload returns early and F5, Enter and the button cannot
        /// start a second one; it is only read and written on the UI thread.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Last successful collection result; it starts empty and is replaced only when a
        /// collection finishes without fault, so after an error the previous data stays.
        /// </summary>
        private List<Section> data = new List<Section>();
        /// <summary>
        /// Rebuilt from scratch by Fill; its Tag carries the context menu shared by all trees.
        /// </summary>
        private readonly TabControl sections = new TabControl();
        private readonly TextBox filter = new TextBox();
        private readonly CheckBox sens = new CheckBox();
        private readonly Label status = new Label();
        private readonly ProgressBar loadBar = new ProgressBar();
        private readonly Button btnRefresh = new ReadableButton();
        private readonly Button btnCopy = new ReadableButton();
        private readonly Button btnText = new ReadableButton();
        private readonly Button btnJson = new ReadableButton();
        private readonly Button btnHtml = new ReadableButton();
        private readonly Button btnHelp = new Button();
        private readonly ToolTip tips = new ToolTip();

        /// <summary>
        /// Builds, docks and wires all controls; no data is read here, because the first Reload
        /// runs from the Shown event.
        /// </summary>
        public MainForm()
        {
            Text = "SoldeLix " + Exporter.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new Size(760, 480);
            Size = new Size(1040, 680);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // ExtractAssociatedIcon can throw, for example when the path cannot be read; the
            // window then keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Banner above the tabs; its text is switched by the checkbox handler below.
            var mask = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(10, 8, 10, 4),
                Text = "Seriennummern und MAC-Adressen sind maskiert. Mit „Sensible Daten anzeigen“ oder --full einblenden.",
            };
            // Toolbar of two rows in 96 pixels: the action row docked to the top and the filter
            // row filling the rest.
            var bar = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Surface };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 8, 8, 4), WrapContents = false };
            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4), WrapContents = false };

            Setup(btnRefresh, "Aktualisieren", (s, e) => Reload());
            Setup(btnCopy, "Kopieren", (s, e) => CopyAll());
            Setup(btnText, "Text speichern", (s, e) => SaveFile("txt"));
            Setup(btnJson, "JSON speichern", (s, e) => SaveFile("json"));
            Setup(btnHtml, "HTML speichern", (s, e) => SaveFile("html"));
            Setup(btnHelp, "Hilfe", (s, e) => MessageBox.Show(this,
                "SoldeLix - Nutzung\n\n" +
                "OBERFLÄCHE\n" +
                "- Links einen Bereich wählen (oder 'Alle Bereiche'), rechts stehen die Werte.\n" +
                "- Filter: Suchbegriff eingeben, um Eigenschaften und Werte zu durchsuchen.\n" +
                "- Kopieren: kopiert die angezeigten Zeilen in die Zwischenablage.\n" +
                "- Speichern: als Text (.txt), JSON (.json) oder HTML-Bericht (.html).\n" +
                "- Doppelklick auf eine Zeile kopiert nur deren Wert.\n" +
                "- 'Sensible Daten anzeigen': blendet Seriennummern, MAC- und IP-Adressen, Benutzer- und Computernamen ein.\n" +
                "  Standardmäßig sind sie maskiert, damit Berichte gefahrlos weitergegeben werden können.\n\n" +
                "KOMMANDOZEILE\n" +
                "  SoldeLix.exe --export txt|json|html <Datei> [--full]\n" +
                "  SoldeLix.exe --help\n" +
                "  SoldeLix.exe --version\n" +
                "Beispiel (PowerShell):  .\\SoldeLix.exe --export html \"$env:USERPROFILE\\Desktop\\bericht.html\"\n" +
                "Mit --full werden sensible Daten NICHT maskiert. Berichte dann nicht öffentlich teilen.\n\n" +
                "DATENSCHUTZ\n" +
                "- Das Programm liest nur lokal und verändert nichts am System.\n" +
                "- Es nutzt keine Netzwerkverbindung und sendet keine Daten.\n" +
                "- Einige Werte (z. B. TPM) sind ohne Administratorrechte nicht lesbar; das Programm verlangt sie bewusst nicht.\n\n" +
                "Lizenz: MIT. Keine Gewährleistung.\n" +
                "Kontakt: https://contact.example/",
                "SoldeLix - Hilfe", MessageBoxButtons.OK, MessageBoxIcon.Information));
            filter.Width = 220;
            filter.Margin = new Padding(12, 5, 4, 0);
            // Every keystroke rebuilds all tabs; Fill gives the keyboard focus back to this box
            // afterwards.
            filter.TextChanged += (s, e) => Fill();
            filter.AccessibleName = "Filter";
            var label = new Label { Text = "Filter:", AutoSize = true, Margin = new Padding(8, 9, 0, 0) };
            sens.Text = "Sensible Daten anzeigen";
            sens.AutoSize = true;
            sens.Margin = new Padding(14, 8, 0, 0);
            // Toggling changes what Exporter.Prepare receives, so the tabs are rebuilt rather than
            // only repainted.
            sens.CheckedChanged += (s, e) =>
            {
                mask.Text = sens.Checked
                    ? "Sensible Daten werden angezeigt (Seriennummern, MAC/IP, Namen). Nicht öffentlich teilen."
                    : "Seriennummern und MAC-Adressen sind maskiert. Mit „Sensible Daten anzeigen“ oder --full einblenden.";
                Fill();
            };
            actions.Controls.AddRange(new Control[] { btnRefresh, btnCopy, btnText, btnJson, btnHtml });
            filters.Controls.AddRange(new Control[] { label, filter, sens, btnHelp });
            // filters is added before actions so the top-docked row is laid out first and the fill
            // panel takes the remaining height.
            bar.Controls.Add(filters);
            bar.Controls.Add(actions);

            sections.Dock = DockStyle.Fill;
            sections.AccessibleName = "Systembereiche";
            // Owner drawing lets the tabs use the theme colours; the selected tab gets the accent
            // colour for border and text.
            sections.DrawMode = TabDrawMode.OwnerDrawFixed;
            sections.DrawItem += (s, e) =>
            {
                var bounds = e.Bounds;
                bool sel = e.Index == sections.SelectedIndex;
                using (var brush = new SolidBrush(sel ? Theme.Surface2 : Theme.Surface)) e.Graphics.FillRectangle(brush, bounds);
                using (var pen = new Pen(sel ? Theme.Accent : Theme.Border)) e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                // EndEllipsis shortens section names that do not fit the fixed tab width.
                TextRenderer.DrawText(e.Graphics, sections.TabPages[e.Index].Text, Theme.Body, bounds, sel ? Theme.Accent : Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            // One menu serves every tree; Fill assigns it from sections.Tag, and its item copies
            // the node selected in the active tab.
            var menu = new ContextMenu();
            var copyItem = new MenuItem("Wert kopieren");
            copyItem.Click += (s, e) => CopySelectedValue();
            menu.MenuItems.Add(copyItem);
            sections.Tag = menu;

            status.Dock = DockStyle.Bottom;
            status.Height = 26;
            status.Padding = new Padding(8, 4, 0, 0);
            status.Text = "Erfasse Systemdaten…";
            // Marquee bar shown only while Reload waits for Collector.
            loadBar.Dock = DockStyle.Bottom;
            loadBar.Height = 16;
            loadBar.Style = ProgressBarStyle.Marquee;
            loadBar.MarqueeAnimationSpeed = 30;
            loadBar.Visible = false;

            // This button has no size, so it is never seen; it exists only so that Escape, through
            // CancelButton, closes the window (a hidden button is not clicked).
            var cancel = new Button { Size = Size.Empty, TabStop = false };
            cancel.Click += (s, e) => Close();
            CancelButton = cancel;
            // Enter triggers a refresh, like F5 below; KeyPreview lets the form receive F5 even
            // when a child control has focus.
            AcceptButton = btnRefresh;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F5) { Reload(); e.Handled = true; } };
            tips.SetToolTip(btnRefresh, "Systemdaten neu erfassen (F5).");
            tips.SetToolTip(btnCopy, "Kopiert den angezeigten Bericht. Ein einzelner Wert lässt sich im Baum per Doppelklick kopieren.");
            tips.SetToolTip(btnText, "Bericht als Text speichern.");
            tips.SetToolTip(btnJson, "Bericht als JSON speichern.");
            tips.SetToolTip(btnHtml, "Bericht als HTML speichern.");
            tips.SetToolTip(btnHelp, "Nutzung, Kommandozeile und Datenschutz.");
            tips.SetToolTip(sens, "Blendet Seriennummern, MAC-/IP-Adressen sowie Benutzer- und Computernamen ein. Standard: maskiert.");
            // Docking runs from the last added control to the first, so the progress bar sits at
            // the very bottom with the status line above it, the banner at the very top with the
            // toolbar under it, and the tabs fill what remains.
            Controls.Add(sections);
            Controls.Add(bar);
            Controls.Add(mask);
            Controls.Add(status);
            Controls.Add(loadBar);
            Controls.Add(cancel);
            Theme.Apply(this);
            Theme.Primary(btnRefresh);
            foreach (var b in new[] { btnCopy, btnText, btnJson, btnHtml, btnHelp }) Theme.Outline(b);
            mask.ForeColor = Theme.Warning;
            mask.BackColor = Theme.Tint(Theme.Surface, Theme.Warning, 12);
            // The first collection starts only once the window is shown, so the form appears first
            // and BeginInvoke has a window handle to post to.
            Shown += (s, e) => Reload();
        }

        /// <summary>
        /// Gives a toolbar button its text, auto size and spacing and attaches its click handler.
        /// </summary>
        private void Setup(Button b, string text, EventHandler click)
        {
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(0, 0, 6, 0);
            b.Padding = new Padding(8, 2, 8, 2);
            b.Click += click;
        }

        /// <summary>
        /// Copy and the three save buttons are switched together; the refresh button is handled
        /// separately by Reload.
        /// </summary>
        private void SetActionsEnabled(bool enabled)
        {
            btnCopy.Enabled = btnText.Enabled = btnJson.Enabled = btnHtml.Enabled = enabled;
        }

        /// <summary>
        /// Runs Collector.Collect on a thread-pool task; the continuation runs off the UI thread,
        /// so it posts back with BeginInvoke before touching controls or data.
        /// </summary>
        private void Reload()
        {
            if (loading) return;
            loading = true;
            btnRefresh.Enabled = false;
            SetActionsEnabled(false);
            status.Text = "Erfasse Systemdaten…";
            loadBar.Visible = true;
            var sw = Stopwatch.StartNew();
            Task.Run(() => Collector.Collect()).ContinueWith(t =>
            {
                BeginInvoke((Action)(() =>
                {
                    loading = false;
                    loadBar.Visible = false;
                    btnRefresh.Enabled = true;
                    // On failure the previous data is kept, but copy and save stay disabled and
                    // the status shows the innermost exception message.
                    if (t.IsFaulted)
                    {
                        SetActionsEnabled(false);
                        status.Text = "Fehler beim Lesen: " + t.Exception.GetBaseException().Message;
                        return;
                    }
                    data = t.Result;
                    SetActionsEnabled(true);
                    Fill();
                    // ElapsedMilliseconds is read after Fill, so the time shown covers collection,
                    // the wait for the UI thread and the tab rebuild.
                    status.Text = "Fertig in " + sw.ElapsedMilliseconds + " ms. Alles lokal, keine Netzwerkverbindung, nichts wird gesendet.";
                }));
            });
        }

        /// <summary>
        /// Returns the sections as shown: prepared with the checkbox state, narrowed to the
        /// selected tab unless it is the combined one, then to items whose key or value contains
        /// the trimmed filter text, ignoring case in the current culture. Sections left with no
        /// items are dropped. Example: filter "ram" on the combined tab keeps only items mentioning
        /// it, still grouped under their sections.
        /// </summary>
        private List<Section> Current()
        {
            var list = Exporter.Prepare(data, sens.Checked);
            // No selected tab counts as the combined tab.
            string sel = sections.SelectedTab == null ? AllName : sections.SelectedTab.Text;
            if (sel != null && sel != AllName) list = list.Where(s => s.Name == sel).ToList();
            string f = filter.Text.Trim();
            if (f.Length > 0)
            {
                list = list.Select(s => new Section { Name = s.Name, Items = s.Items.Where(i => i.Key.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0 || i.Value.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList() })
                    .Where(s => s.Items.Count > 0).ToList();
            }
            return list;
        }

        // Baut je Bereich einen Reiter mit Wertebaum; bis zu vier Auslastungswerte
        // erscheinen zusätzlich als Balken.
        private void Fill()
        {
            // The selection is remembered by tab text because every page is replaced; a tab that
            // disappears under the filter falls back to the first tab.
            string selectedTab = sections.SelectedTab == null ? AllName : sections.SelectedTab.Text;
            // Mono's TabControl takes the focus whenever its selected index changes, so the focus
            // is given back to Filter at the end. Its TabPages.Clear() also keeps the old index,
            // and a paint with fewer tabs than that index throws, so the selection is dropped first.
            bool filterFocused = filter.Focused;
            sections.SuspendLayout();
            sections.SelectedIndex = -1;
            var oldPages = sections.TabPages.Cast<TabPage>().ToList();
            sections.TabPages.Clear();
            // The removed pages are disposed with their trees, panels and labels.
            foreach (var oldPage in oldPages) oldPage.Dispose();
            // Same prepare and filter steps as Current, but over all sections, since every tab is
            // built at once.
            var visible = Exporter.Prepare(data, sens.Checked);
            string search = filter.Text.Trim();
            if (search.Length > 0)
            {
                visible = visible.Select(s => new Section
                {
                    Name = s.Name,
                    Items = s.Items.Where(i => i.Key.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0 || i.Value.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList(),
                }).Where(s => s.Items.Count > 0).ToList();
            }
            // The combined tab comes first and is built even when the filter leaves no section, so
            // at least one page exists.
            foreach (var name in new[] { AllName }.Concat(visible.Select(s => s.Name)))
            {
                var page = new TabPage(name) { BackColor = Theme.Surface, ForeColor = Theme.Text, UseVisualStyleBackColor = false };
                var tree = new TreeView
                {
                    Dock = DockStyle.Fill,
                    BackColor = Theme.Surface2,
                    ForeColor = Theme.Text,
                    BorderStyle = BorderStyle.None,
                    Font = Theme.Mono,
                    HideSelection = false,
                    ShowLines = true,
                    AccessibleName = "Werte: " + name,
                };
                // Every tree gets the one context menu built in the constructor.
                tree.ContextMenu = sections.Tag as ContextMenu;
                // Doppelklick kopiert den Wert des Eintrags.
                tree.NodeMouseDoubleClick += (s, e) => { if (e.Node.Tag is string value) CopyValue(value); };
                foreach (var section in visible.Where(s => name == AllName || s.Name == name))
                {
                    var child = new TreeNode(section.Name) { ForeColor = Theme.Accent };
                    foreach (var item in section.Items)
                    {
                        // Tag holds the bare value so copying leaves out the key prefix that the
                        // node text shows.
                        var node = new TreeNode(item.Key + ": " + item.Value) { Tag = item.Value };
                        int pct;
                        // Occupancy items are also coloured by their percentage inside the tree.
                        if (TryOccupancyPercent(item.Key, item.Value, out pct)) node.ForeColor = Theme.Occupancy(pct);
                        child.Nodes.Add(node);
                    }
                    tree.Nodes.Add(child);
                }
                tree.ExpandAll();
                page.Controls.Add(tree);
                // Bars come from the same sections as this tab's tree, taking items whose key
                // contains Auslastung or whose value contains % belegt, at most four, in list
                // order.
                var occupancy = visible.Where(s => name == AllName || s.Name == name)
                    .SelectMany(s => s.Items)
                    .Where(i => i.Key.IndexOf("Auslastung", StringComparison.OrdinalIgnoreCase) >= 0 || i.Value.IndexOf("% belegt", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(4)
                    .ToList();
                if (occupancy.Count > 0)
                {
                    var graphs = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Top,
                        Height = Math.Min(4, occupancy.Count) * 43 + 6,
                        FlowDirection = FlowDirection.TopDown,
                        WrapContents = false,
                        BackColor = Theme.Surface,
                        Padding = new Padding(8, 4, 8, 0),
                    };
                    foreach (var item in occupancy)
                    {
                        int pct;
                        // An item can match above yet yield no number, such as a load key whose
                        // value has no percent sign; it gets no row.
                        if (!TryOccupancyPercent(item.Key, item.Value, out pct)) continue;
                        // The bar is clamped to 0 to 100 while the label keeps the raw number, so
                        // 130 shows as 130% over a full bar.
                        int value = Math.Max(0, Math.Min(100, pct));
                        var row = new Panel { Width = 500, Height = 38, BackColor = Theme.Surface };
                        var lbl = new Label { Text = item.Key + "  " + pct + "%", Dock = DockStyle.Top, Height = 20, ForeColor = Theme.Occupancy(value), BackColor = Theme.Surface, Font = Theme.Body };
                        var bar = new Panel { Dock = DockStyle.Bottom, Height = 12, BackColor = Theme.Surface2 };
                        // The handler captures this row's clamped value; on a 500-pixel bar, 89
                        // fills 500 * 89 / 100 = 445 pixels.
                        bar.Paint += (s, ev) => { using (var brush = new SolidBrush(Theme.Occupancy(value))) ev.Graphics.FillRectangle(brush, 0, 0, bar.Width * value / 100, bar.Height); };
                        row.Controls.Add(lbl);
                        row.Controls.Add(bar);
                        graphs.Controls.Add(row);
                    }
                    // graphs is added after the tree, so it docks to the top first and the tree
                    // fills the space below it.
                    page.Controls.Add(graphs);
                }
                sections.TabPages.Add(page);
            }
            // Restores the remembered tab by its text; failing that, the first tab, the combined
            // one, is selected.
            foreach (TabPage page in sections.TabPages)
                if (page.Text == selectedTab) { sections.SelectedTab = page; break; }
            if (sections.SelectedTab == null && sections.TabPages.Count > 0) sections.SelectedIndex = 0;
            sections.ResumeLayout();
            if (filterFocused) filter.Focus();
        }

        // Liest die ganze Zahl direkt vor dem "%" aus, z. B. aus "89 % belegt".
        // Leerzeichen, Kommas und Punkte zwischen Zahl und "%" werden übersprungen.
        private static bool TryOccupancyPercent(string key, string value, out int pct)
        {
            pct = 0;
            if (string.IsNullOrEmpty(value)) return false;
            // Only values containing % belegt, or load keys containing Auslastung whose value has
            // a percent sign, are read; anything else returns false with pct 0.
            bool isOccupancy = value.IndexOf("% belegt", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isLoad = key != null && key.IndexOf("Auslastung", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf('%') >= 0;
            if (!isOccupancy && !isLoad) return false;
            int index = value.IndexOf('%');
            if (index < 0) return false;
            // Walks left from the first percent sign, first over spaces, commas and dots, then
            // over digits. In "89 % belegt" the sign is at index 3, the space at 2 is skipped, the
            // digits span 0 to 1 and "89" is parsed.
            int end = index - 1;
            while (end >= 0 && (char.IsWhiteSpace(value[end]) || value[end] == ',' || value[end] == '.')) end--;
            int digitsEnd = end;
            while (end >= 0 && char.IsDigit(value[end])) end--;
            // Of a decimal number such as "89,5 %" the whole part is read.
            if (end > 0 && (value[end] == ',' || value[end] == '.') && char.IsDigit(value[end - 1]))
            {
                // For "89,5 %" the first digit pass stops on the comma at index 2, so the digits
                // before it, "89", are taken instead of the fraction "5".
                digitsEnd = --end;
                while (end >= 0 && char.IsDigit(value[end])) end--;
            }
            // No digits before the percent sign, as in "% belegt" or "ab %", yields no number.
            if (digitsEnd < end + 1) return false;
            // Invariant parsing keeps the result independent of the user's culture; a digit run
            // too long for int makes TryParse fail.
            return int.TryParse(value.Substring(end + 1, digitsEnd - end), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pct);
        }

        /// <summary>
        /// Called by the context menu; copies the value of the node selected in the active tab's
        /// tree and does nothing for section headings, which carry no string Tag.
        /// </summary>
        private void CopySelectedValue()
        {
            var tree = sections.SelectedTab == null ? null : sections.SelectedTab.Controls.OfType<TreeView>().FirstOrDefault();
            var value = tree?.SelectedNode?.Tag as string;
            if (value == null) return;
            CopyValue(value);
        }

        private void CopyValue(string value)
        {
            // Clipboard access can throw, for example while another process holds the clipboard;
            // the message goes to the status line.
            try { Clipboard.SetText(value); status.Text = "Wert kopiert."; }
            catch (Exception ex) { status.Text = "Kopieren fehlgeschlagen: " + ex.Message; }
        }

        private void CopyAll()
        {
            // Copies what Current returns, so the text follows the selected tab and filter rather
            // than all collected data.
            try { Clipboard.SetText(Exporter.ToText(Current(), sens.Checked)); status.Text = "Angezeigte Daten kopiert."; }
            catch (Exception ex) { status.Text = "Kopieren fehlgeschlagen: " + ex.Message; }
        }

        private void SaveFile(string format)
        {
            // With sensitive data shown, the user must answer Yes before the file dialog opens;
            // masked saves ask nothing.
            if (sens.Checked && MessageBox.Show(this, "Der Bericht enthält sensible Angaben (Seriennummern, MAC/IP, Namen). Nicht öffentlich teilen. Fortfahren?", "Hinweis", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            using (var d = new SaveFileDialog())
            {
                // Any format other than html or json gets the text filter.
                d.Filter = format == "html" ? "HTML-Bericht (*.html)|*.html" : format == "json" ? "JSON-Bericht (*.json)|*.json" : "Textbericht (*.txt)|*.txt";
                d.FileName = "sysinfo-bericht." + format;
                d.DefaultExt = format;
                d.AddExtension = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Save receives the full collected list with the checkbox state, not the tab or
                // filter selection; errors appear in a dialog.
                try { Exporter.Save(d.FileName, format, data, sens.Checked); status.Text = "Gespeichert: " + d.FileName; }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Speichern fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
