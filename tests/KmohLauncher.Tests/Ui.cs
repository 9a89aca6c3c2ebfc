using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KmohLauncher.Tests {
    // Drives the launcher's forms as a user does, in the test's output folder, which is the launcher's
    // folder here (MainForm.Root).
    internal static class Ui {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly string Root = (string)typeof(MainForm).GetField("Root", Any).GetValue(null);

        public static string Path_(params string[] parts) { return Path.Combine(new[] { Root }.Concat(parts).ToArray()); }

        // Folders picked in a folder dialog: its tree shows no hidden folder, and the launcher's may be in one.
        public static readonly string Outside = Path.Combine(Path.GetTempPath(), "kmoh-launcher-tests");

        // A launcher folder as on a first start: no user/ or game/ left from another test.
        public static void Clean() {
            foreach (string d in new[] { Path_("user"), Path_("game"), Outside })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        public static MainForm Start() {
            MainForm f = new MainForm();
            f.Show();
            return f;
        }

        public static T Get<T>(object o, string name) {
            Type t = o as Type ?? o.GetType();
            return (T)t.GetField(name, Any).GetValue(o is Type ? null : o);
        }

        public static object Call(object o, string name, params object[] args) {
            Type t = o as Type ?? o.GetType();
            try { return t.GetMethod(name, Any).Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        // Clicks the card of Games[game].
        public static void Choose(MainForm f, int game) {
            Call(Get<List<GameCard>>(f, "cards")[game], "OnClick", EventArgs.Empty);
        }

        public static IEnumerable<Control> All(Control root) {
            foreach (Control c in root.Controls) {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control {
            return All(root).OfType<T>().First(c => c.Text == text);
        }

        private static Exception dialogFailure;      // what failed in a dialog, thrown once the click that opened it returns

        public static void Click(Control root, string text) { Press(Find<Button>(root, text)); }

        public static void Press(Button button) {
            button.PerformClick();
            Exception e = dialogFailure;
            dialogFailure = null;
            if (e != null) throw e;
        }

        public static string Status(MainForm f) { return Get<Label>(f, "lblStatus").Text; }

        // Runs act on the next modal window (a dialog or message box) once it is open, while the
        // caller's click waits for it to close.
        public static void OnDialog(Action<Form> act) {
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate {
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
                if (d == null) return;
                t.Stop();
                t.Dispose();
                // A failure closes the dialog, so the test goes on to report it instead of waiting.
                try { act(d); } catch (Exception e) { dialogFailure = e; d.Close(); }
            };
            t.Start();
        }

        // Picks a folder in the folder dialog that opens next, as a user does: down its tree from the
        // file system's root under My Computer, then OK.
        public static void PickFolder(string dir) {
            OnDialog(d => {
                TreeView tree = All(d).OfType<TreeView>().First();
                TreeNode node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "My Computer");
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => (string)n.GetType().GetProperty("RealPath").GetValue(n, null) == "/");
                foreach (string part in dir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().First(n => n.Text == part);
                }
                tree.SelectedNode = node;
                Click(d, "OK");
            });
        }

        public static Dictionary<string, string> Ini() {
            return File.ReadAllLines(Path_("user", "kmoh_launcher.ini")).Select(l => l.Split(new[] { '=' }, 2))
                       .ToDictionary(p => p[0], p => p[1]);
        }

        // A game folder (below game/, or where a full path says): eboot.bin and a sce_sys/param.sfo with the given text entries and one integer
        // entry, laid out as MainForm.ReadSfo reads it.
        public static string Game(string dir, params string[] keyValues) {
            string full = Path_("game", dir);
            Directory.CreateDirectory(Path.Combine(full, "sce_sys"));
            File.WriteAllText(Path.Combine(full, "eboot.bin"), "");
            List<string> keys = new List<string> { "APP_VER" };
            List<byte[]> data = new List<byte[]> { BitConverter.GetBytes(0x0102) };
            for (int i = 0; i < keyValues.Length; i += 2) { keys.Add(keyValues[i]); data.Add(Encoding.UTF8.GetBytes(keyValues[i + 1] + "\0")); }
            MemoryStream keyTable = new MemoryStream(), dataTable = new MemoryStream(), entries = new MemoryStream();
            for (int k = 0; k < keys.Count; k++) {
                entries.Write(BitConverter.GetBytes((ushort)keyTable.Length), 0, 2);
                entries.Write(BitConverter.GetBytes((ushort)(k == 0 ? 0x0404 : 0x0204)), 0, 2);
                entries.Write(BitConverter.GetBytes(data[k].Length), 0, 4);
                entries.Write(BitConverter.GetBytes(data[k].Length), 0, 4);
                entries.Write(BitConverter.GetBytes((int)dataTable.Length), 0, 4);
                byte[] name = Encoding.ASCII.GetBytes(keys[k] + "\0");
                keyTable.Write(name, 0, name.Length);
                dataTable.Write(data[k], 0, data[k].Length);
            }
            int keyStart = 20 + (int)entries.Length, dataStart = keyStart + (int)keyTable.Length;
            MemoryStream sfo = new MemoryStream();
            foreach (int v in new[] { 0x46535000, 0x101, keyStart, dataStart, keys.Count }) sfo.Write(BitConverter.GetBytes(v), 0, 4);
            entries.WriteTo(sfo);
            keyTable.WriteTo(sfo);
            dataTable.WriteTo(sfo);
            File.WriteAllBytes(Path.Combine(full, "sce_sys", "param.sfo"), sfo.ToArray());
            return full;
        }
    }
}
