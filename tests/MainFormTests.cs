/*
 * Drives the real MainForm through its controls. Each test shows a fresh form, waits until the
 * status bar reports a finished load, then works the tabs, the filter box, the sensitive-data
 * checkbox, the tree rows and the buttons. It reads the results back from control texts and the
 * clipboard. Controls are found by what a user sees, such as a button's text or the bottom-docked
 * label, rather than by field names. The data comes from the same file as CollectorTests, and the
 * assembly-wide setting in ExporterTests keeps these tests from running side by side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SoldeLix;
using Xunit;

namespace SoldeLix.Tests
{
    // Shows the window under Xvfb, as Program starts it, and finds its controls as a user sees them.
    public class MainFormTests : IDisposable
    {
        private readonly MainForm form;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", CollectorTests.Data);
            form = new MainForm();
            form.Show();
            // The form is filled while messages are pumped, so every test starts only after the
            // "Fertig in " status has appeared.
            WaitUntil(() => Status.Text.StartsWith("Fertig in "));
        }

        public void Dispose() { form.Close(); form.Dispose(); }

        private static void WaitUntil(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                // This fails the test after 30 seconds instead of hanging it. DoEvents lets the
                // form handle its queued messages between checks.
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "Zeitüberschreitung");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Walks every nested control depth-first, yielding each parent before its children.
        /// </summary>
        private IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var child in All(c)) yield return child;
            }
        }

        private T Find<T>(Func<T, bool> match) where T : Control { return All(form).OfType<T>().First(match); }
        private Label Status { get { return Find<Label>(l => l.Dock == DockStyle.Bottom); } }
        private TabControl Tabs { get { return Find<TabControl>(t => true); } }
        private TextBox Filter { get { return Find<TextBox>(t => t.AccessibleName == "Filter"); } }
        private CheckBox Sensitive { get { return Find<CheckBox>(c => c.Text == "Sensible Daten anzeigen"); } }
        private Button ButtonNamed(string text) { return Find<Button>(b => b.Text == text); }
        /// <summary>
        /// Each tab page holds exactly one tree view, and Single throws if there is none or more
        /// than one.
        /// </summary>
        private TreeView Tree { get { return Tabs.SelectedTab.Controls.OfType<TreeView>().Single(); } }
        private string[] TabNames { get { return Tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray(); } }

        private List<string> Rows()
        {
            // Top-level nodes are section headings, so only their children, the "Key: Value" rows,
            // are returned.
            return Tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToList();
        }

        private void SelectTab(string name) { Tabs.SelectedTab = Tabs.TabPages.Cast<TabPage>().Single(p => p.Text == name); }

        [Fact]
        public void ShownFormLoadsSectionsWithMaskedValuesAndLoadBars()
        {
            // Alle Bereiche comes first and is selected, followed by one tab per collected section
            // in Collector's order.
            Assert.Equal(new[] { "Alle Bereiche", "System", "Prozessor", "Arbeitsspeicher", "Mainboard", "Grafik", "Bildschirme",
                "Laufwerke", "Netzwerk", "Akku und Energie", "Sicherheit", "Laufzeit und Prozesse", "Hinweise" }, TabNames);
            Assert.Equal(0, Tabs.SelectedIndex);
            Assert.Contains("Seriennummer: ****78", Rows());
            Assert.DoesNotContain(Rows(), r => r.Contains("M80-B7012345678"));
            // The memory load also appears as a label in the tab, with two spaces after the key
            // and no space before the percent sign.
            Assert.Contains(All(Tabs.SelectedTab), c => c is Label && c.Text == "Auslastung  75%");
        }

        [Fact]
        public void FilterKeepsMatchingRowsAndTabs()
        {
            Filter.Text = "kingston";
            // The filter ignores case and drops every section tab without a matching row, while
            // Alle Bereiche always stays.
            Assert.Equal(new[] { "Alle Bereiche", "Arbeitsspeicher" }, TabNames);
            var row = Assert.Single(Rows());
            Assert.StartsWith("Modul 1: ", row);
            Assert.EndsWith("Kingston KVR16N11/8 (ChannelA-DIMM0)", row);
            Filter.Text = "";
            Assert.Equal(13, TabNames.Length);
        }

        [Fact]
        public void FilterKeepsFocusWhileTabsAreRebuilt()
        {
            Filter.Focus();
            WaitUntil(() => Filter.Focused);
            Filter.Text = "x";
            Application.DoEvents();
            // Typing rebuilds the tabs, and the filter box must still hold the focus afterwards so
            // the user can keep typing.
            Assert.True(Filter.Focused);
        }

        [Fact]
        public void F5FromRowOfSectionTabReloadsAndKeepsTab()
        {
            SelectTab("Mainboard");
            Tree.Focus();
            Tree.SelectedNode = Tree.Nodes[0].Nodes[0];
            WaitUntil(() => Tree.Focused);
            // OnKeyDown is protected, so F5 is sent to the form by reflection while a Mainboard
            // row has the focus. After the reload, the same tab must be selected again.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(Keys.F5) });
            WaitUntil(() => Status.Text.StartsWith("Fertig in "));
            Assert.Equal("Mainboard", Tabs.SelectedTab.Text);
        }

        [Fact]
        public void SensitiveCheckBoxUnmasksValuesAndChangesBanner()
        {
            Sensitive.Checked = true;
            Assert.Contains("Seriennummer: M80-B7012345678", Rows());
            Assert.Contains(All(form), c => c is Label && c.Text.StartsWith("Sensible Daten werden angezeigt"));
            Sensitive.Checked = false;
            Assert.Contains("Seriennummer: ****78", Rows());
            Assert.Contains(All(form), c => c is Label && c.Text.StartsWith("Seriennummern und MAC-Adressen sind maskiert."));
        }

        [Fact]
        public void CopyPutsShownRowsOnClipboard()
        {
            SelectTab("Mainboard");
            Filter.Text = "Serien";
            ButtonNamed("Kopieren").PerformClick();
            string text = Clipboard.GetText();
            // Only the rows left by the filter in the selected tab are copied, under a "== Section
            // ==" heading, and they stay masked as on screen.
            Assert.Contains("== Mainboard ==" + Environment.NewLine + "Seriennummer: ****78" + Environment.NewLine, text);
            Assert.DoesNotContain("Hersteller", text);
            Assert.DoesNotContain("== Laufwerke ==", text);
            Assert.Equal("Angezeigte Daten kopiert.", Status.Text);
        }

        [Fact]
        public void DoubleClickAndContextMenuCopyOneValue()
        {
            SelectTab("Mainboard");
            var rows = Tree.Nodes[0].Nodes;
            var args = new TreeNodeMouseClickEventArgs(rows[0], MouseButtons.Left, 2, 0, 0);
            // The double-click is raised through the protected handler. It copies only the row's
            // value, not its key.
            typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Tree, new object[] { args });
            Assert.Equal("ASRock", Clipboard.GetText());
            Tree.SelectedNode = rows[1];
            // The context menu does the same for the selected row and also reports it in the
            // status bar.
            Tree.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == "Wert kopieren").PerformClick();
            Assert.Equal("B360M Pro4", Clipboard.GetText());
            Assert.Equal("Wert kopiert.", Status.Text);
        }

        [Fact]
        public void ActionsAreDisabledAndReadableWhileLoading()
        {
            var actions = new[] { "Aktualisieren", "Kopieren", "Text speichern", "JSON speichern", "HTML speichern" }.Select(ButtonNamed).ToList();
            // Clicking Aktualisieren starts a reload and disables all five actions at once, before
            // any data is collected.
            actions[0].PerformClick();
            Assert.All(actions, b => Assert.False(b.Enabled));
            Assert.Equal("Erfasse Systemdaten…", Status.Text);
            var copy = actions[1];
            using (var bmp = new Bitmap(copy.Width, copy.Height))
            {
                copy.DrawToBitmap(bmp, new Rectangle(0, 0, copy.Width, copy.Height));
                // The disabled button is still painted in the theme: its edge in the Theme.Border
                // colour and its inside in a fixed dark colour.
                Assert.Equal(Color.FromArgb(102, 117, 135).ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.FromArgb(37, 45, 55).ToArgb(), bmp.GetPixel(2, 2).ToArgb());
            }
            WaitUntil(() => Status.Text.StartsWith("Fertig in "));
            Assert.All(actions, b => Assert.True(b.Enabled));
        }
    }
}
