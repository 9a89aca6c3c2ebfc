using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace KmohLauncher.Tests {
    public class DialogTests {
        private static readonly string Fighters = Ui.Path_("user", "input_config", "CUSA09534.ini");
        private static readonly string Heroez = Ui.Path_("user", "input_config", "CUSA17374.ini");

        public DialogTests() {
            Ui.Clean();
            Directory.CreateDirectory(Ui.Path_("user", "input_config"));
        }

        private static MainForm StartOn(string game) {
            File.WriteAllText(Ui.Path_("user", "kmoh_launcher.ini"), "last_game=" + game + "\n");
            return Ui.Start();
        }

        // The keyboard box of an action's first or second key.
        private static Button KeyBox(Form d, string output, int slot) {
            // This reads the dialog's private actions list by reflection. Each entry is expected
            // to have Output, BtnKey1 and BtnKey2, so renaming any of them breaks these tests.
            object a = ((IEnumerable)Ui.Get<object>(d, "actions")).Cast<object>().First(x => Ui.Get<string>(x, "Output") == output);
            return Ui.Get<Button>(a, slot == 1 ? "BtnKey1" : "BtnKey2");
        }

        /// <summary>
        /// Keys are fed straight to ProcessCmdKey, the path the dialog uses to take the next key
        /// while a box waits.
        /// </summary>
        private static void Press(Form d, Keys key) { Ui.Call(d, "ProcessCmdKey", new Message(), key); }

        private static void Bind(Form d, string output, int slot, Keys key) {
            KeyBox(d, output, slot).PerformClick();
            Press(d, key);
        }

        [Fact]
        public void Controls_BindsMovesClearsAndSaves() {
            using (MainForm f = StartOn("krcf")) {
                Ui.OnDialog(d => {
                    KeyBox(d, "cross", 1).PerformClick();
                    Assert.Equal("press a key...", KeyBox(d, "cross", 1).Text);
                    // Escape ends the wait and restores the box's previous key, here the default
                    // Num 2.
                    Press(d, Keys.Escape);
                    Assert.Equal("Num 2", KeyBox(d, "cross", 1).Text);
                    Ui.Get<ComboBox>(d, "cbPlayer").SelectedIndex = 1;
                    Bind(d, "cross", 1, Keys.W);                    // moves from Player 1's Left stick Up
                    Bind(d, "circle", 2, Keys.ShiftKey);
                    Ui.Get<ComboBox>(d, "cbPlayer").SelectedIndex = 0;
                    // After W moved to Player 2, Player 1's Left stick Up slot is empty and shows
                    // "-".
                    Assert.Equal("-", KeyBox(d, "axis_left_y_minus", 1).Text);
                    // A right-click clears that box. The saved file then lacks "triangle = c" but
                    // keeps the first key, kp8.
                    Ui.Call(KeyBox(d, "triangle", 2), "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                    Ui.Find<ComboBox>(d, "A / ✕").SelectedIndex = 2;  // the cross row's controller list
                    Bind(d, "l1", 2, Keys.F5);
                    Ui.Click(d, "Save");
                });
                Ui.Click(f, "Controls...");
                Assert.Equal("Controls saved for Climax Fighters.", Ui.Status(f));
            }
            // Player 2's lines carry a ":2" suffix after the action name.
            string[] lines = File.ReadAllLines(Fighters);
            Assert.Contains("cross:2 = w", lines);
            Assert.Contains("circle:2 = lshift", lines);
            Assert.Contains("l1 = f5", lines);
            // Choosing index 2 in the cross row's controller list writes "cross = circle".
            Assert.Contains("cross = circle", lines);
            Assert.Contains("triangle = kp8", lines);
            Assert.DoesNotContain("triangle = c", lines);
            Assert.DoesNotContain("axis_left_y_minus = w", lines);
        }

        [Fact]
        public void Controls_CancelWritesNothingAndResetRestoresTheDefaults() {
            File.WriteAllText(Heroez, "cross = z\n");
            using (MainForm f = StartOn("kmoh")) {
                Ui.OnDialog(d => { Bind(d, "cross", 1, Keys.Q); Ui.Click(d, "Cancel"); });
                Ui.Click(f, "Controls...");
                // Cancel leaves the file exactly as it was.
                Assert.Equal("cross = z\n", File.ReadAllText(Heroez));
                // Resetting before saving drops both the new Q binding and the file's "cross = z".
                // It writes the built-in defaults, which give Q to l1.
                Ui.OnDialog(d => { Bind(d, "cross", 1, Keys.Q); Ui.Click(d, "Reset to defaults"); Ui.Click(d, "Save"); });
                Ui.Click(f, "Controls...");
            }
            string[] lines = File.ReadAllLines(Heroez);
            Assert.Contains("cross = kp2", lines);
            Assert.Contains("cross = n", lines);
            Assert.Contains("l1 = q", lines);
            Assert.DoesNotContain("cross = z", lines);
        }

        [Fact]
        public void Controls_FileLinesReplaceDefaultsAndUnmodelledOnesAreKept() {
            // The memory of heroez file gives cross three keys, which is more than its two slots.
            // Its ":n" player lines and other settings are not modelled for this game.
            File.WriteAllLines(Heroez, new[] { "# mine", "cross = kp5", "cross = kp0", "cross = kp9", "square = cross", "triangle = share", "circle:2 = b",
                "cross:9 = n", "mouse_to_joystick = right", "axis_left_x = axis_left_x", "axis_right_x = k",
                "axis_left_y_minus = axis_left_y", "analog_deadzone = leftjoystick, 2, 127" });
            File.WriteAllLines(Fighters, new[] { "cross:2 = a", "cross:3 = square" });
            using (MainForm f = StartOn("kmoh")) {
                Ui.OnDialog(d => Ui.Click(d, "Save"));
                Ui.Click(f, "Controls...");
                Ui.Choose(f, 1);
                Ui.OnDialog(d => {
                    Ui.Get<ComboBox>(d, "cbPlayer").SelectedIndex = 1;
                    Assert.Equal("A", KeyBox(d, "cross", 1).Text);
                    // For Climax Fighters, "cross:2 = a" fills Player 2's first slot and leaves
                    // the second empty.
                    Assert.Equal("-", KeyBox(d, "cross", 2).Text);
                    Ui.Click(d, "Save");
                });
                Ui.Click(f, "Controls...");
            }
            // Generated keyboard and controller lines first, then the kept lines in the file's order.
            string[] lines = File.ReadAllLines(Heroez);
            // A "# Controller" line splits the file into its keyboard part and its controller
            // part.
            string[] keyboard = lines.TakeWhile(l => l != "# Controller").ToArray(), pad = lines.Skip(keyboard.Length + 1).ToArray();
            // Only the first two keys of an action are kept; kp9 is dropped.
            Assert.Equal(new[] { "cross = kp5", "cross = kp0" }, keyboard.Where(l => l.StartsWith("cross")));
            Assert.DoesNotContain(keyboard, l => l.StartsWith("square") || l == "axis_right_x = k");
            // An action named only with keys loses its controller default; an input the list lacks stays.
            Assert.Equal(new[] { "circle = circle", "square = cross", "triangle = share" }, pad.Take(3));
            Assert.Equal(new[] { "", "circle:2 = b", "cross:9 = n", "mouse_to_joystick = right", "axis_left_x = axis_left_x",
                                 "axis_left_y_minus = axis_left_y", "analog_deadzone = leftjoystick, 2, 127" }, lines.Skip(lines.Length - 7));
            // A kept line is written once, not once per save.
            Assert.Single(lines, "axis_left_x = axis_left_x");
            Assert.Contains("cross:3 = square", File.ReadAllLines(Fighters));
            Assert.Contains("cross:2 = a", File.ReadAllLines(Fighters));
        }

        [Fact]
        public void Players_NamesAreSavedToUsersJsonWithHomeFolders() {
            // The file holds extra fields, an extra user id and a top-level key, all of which must
            // survive the save.
            File.WriteAllText(Ui.Path_("user", "users.json"), "{\"Users\":{\"user\":[{\"user_id\":1000,\"user_name\":\"shadPS4\",\"user_color\":7}," +
                                                             "{\"user_id\":1005,\"user_name\":\"Guest\"}]},\"other\":1}");
            using (MainForm f = StartOn("krcf")) {
                Ui.OnDialog(d => {
                    TextBox[] boxes = Ui.Get<TextBox[]>(d, "boxes");
                    Assert.Equal("Player 1", boxes[0].Text);
                    boxes[1].Text = "Aki";
                    // A name of only spaces falls back to "Player 3".
                    boxes[2].Text = "  ";
                    Ui.Click(d, "Save");
                });
                Ui.Click(f, "Players...");
                Assert.Equal("Player names saved.", Ui.Status(f));
            }
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Ui.Path_("user", "users.json")));
            Dictionary<int, Dictionary<string, object>> users = ((IEnumerable)((Dictionary<string, object>)root["Users"])["user"])
                .Cast<Dictionary<string, object>>().ToDictionary(u => (int)u["user_id"]);
            // Players 1 to 4 are user ids 1000 to 1003. Id 1005 is not a player and keeps its
            // name.
            Assert.Equal(new[] { "Player 1", "Aki", "Player 3", "Player 4", "Guest" }, new[] { 1000, 1001, 1002, 1003, 1005 }.Select(i => users[i]["user_name"]));
            Assert.Equal(7, users[1000]["user_color"]);
            Assert.Equal(1, root["other"]);
            // A home folder is made for each player id, up to 1003.
            Assert.True(Directory.Exists(Ui.Path_("user", "home", "1003", "inputs")));
        }
    }
}
