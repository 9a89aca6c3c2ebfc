using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace KmohLauncher.Tests {
    public class PlayTests {
        private static readonly string Core = Ui.Path_("bin", "kmoh-core.exe");
        private static readonly string CoreLog = Ui.Path_("user", "log", "kmoh-core.log");

        public PlayTests() { Ui.Clean(); }

        private static Dictionary<string, object> Config(string section) {
            Dictionary<string, object> cfg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Ui.Path_("user", "config.json")));
            return (Dictionary<string, object>)cfg[section];
        }

        // The core's stand-in runs on its own; its log is read once it has written a start's five lines.
        private static string[] CoreRuns(int runs) {
            Stopwatch w = Stopwatch.StartNew();
            while (w.Elapsed.TotalSeconds < 20 && (!File.Exists(CoreLog) || File.ReadAllLines(CoreLog).Length < runs * 5)) Thread.Sleep(100);
            return File.ReadAllLines(CoreLog);
        }

        [Fact]
        public void Play_RefusesAMissingOrWrongFolderAndAMissingCore() {
            string heroez = Ui.Game("b", "TITLE_ID", "CUSA17374"), fighters = Ui.Game("a", "TITLE_ID", "CUSA09534");
            // The finally block puts the core back for later tests.
            File.Move(Core, Core + ".away");
            try {
                using (MainForm f = Ui.Start()) {
                    TextBox txtGame = Ui.Get<TextBox>(f, "txtGame");
                    txtGame.Text = "";
                    Ui.Click(f, "PLAY");
                    Assert.Equal("Choose your memory of heroez folder first (the one with eboot.bin).", Ui.Status(f));
                    txtGame.Text = fighters;
                    Ui.Click(f, "PLAY");
                    Assert.Equal("That folder is KAMEN RIDER Climax Fighters, not KAMEN RIDER memory of heroez.", Ui.Status(f));
                    txtGame.Text = heroez;
                    Ui.Click(f, "PLAY");
                    Assert.Equal("bin\\kmoh-core.exe is missing.", Ui.Status(f));
                    Assert.True(f.Visible);
                }
            } finally { File.Move(Core + ".away", Core); }
            // A refused play writes neither config.json nor any controls file.
            Assert.False(File.Exists(Ui.Path_("user", "config.json")));
            Assert.False(Directory.Exists(Ui.Path_("user", "input_config")));
        }

        [Fact]
        public void Play_WritesTheSettingsAndStartsTheCore() {
            string heroez = Ui.Game("b", "TITLE_ID", "CUSA17374"), fighters = Ui.Game("a", "TITLE_ID", "CUSA09534");
            Directory.CreateDirectory(Ui.Path_("user", "input_config"));
            File.WriteAllText(Ui.Path_("user", "config.json"), "{\"GPU\":{\"null_gpu\":false},\"Keep\":{\"x\":1}}");
            File.WriteAllText(Ui.Path_("user", "input_config", "default.ini"), "cross = z\n");
            string heroezControls = Ui.Path_("user", "input_config", "CUSA17374.ini");
            using (MainForm f = Ui.Start()) {
                // These are the indices for cbMode, cbWindow and the other combos listed below, in
                // the same order.
                int[] picks = { 1, 2, 0, 1, 1, 3, 1 };
                string[] combos = { "cbMode", "cbWindow", "cbRender", "cbUpscale", "cbFps", "cbLang", "cbConfirm" };
                for (int i = 0; i < picks.Length; i++) Ui.Get<ComboBox>(f, combos[i]).SelectedIndex = picks[i];
                Ui.Get<CheckBox>(f, "chkSharpen").Checked = Ui.Get<CheckBox>(f, "chkVsync").Checked = false;
                Ui.Get<CheckBox>(f, "chkFpsCounter").Checked = true;
                Ui.Get<CheckBox>(f, "chkClose").Checked = false;
                Ui.Click(f, "PLAY");
                Assert.StartsWith("Starting memory of heroez...", Ui.Status(f));
                Assert.True(f.Visible);
                Assert.Equal("1", Ui.Ini()["kmoh.fps60"]);
                Dictionary<string, object> gpu = Config("GPU");
                // Window size 2 gives 1920x1080 and render 0 gives 1280x720. Fps 1 gives 120, and
                // vsync off gives Mailbox. Existing keys such as null_gpu keep their values.
                Assert.Equal(new object[] { true, "Fullscreen (Borderless)", 1920, 1080, 1280, 720, true, false, 120, "Mailbox", false },
                             new[] { "full_screen", "full_screen_mode", "window_width", "window_height", "internal_screen_width",
                                     "internal_screen_height", "fsr_enabled", "rcas_enabled", "vblank_frequency", "present_mode", "null_gpu" }
                                 .Select(k => gpu[k]));
                Assert.Equal(true, Config("General")["show_fps_counter"]);
                // Language index 3 is written as console_language 9.
                Assert.Equal(9, Config("General")["console_language"]);
                Assert.Equal(true, Config("Input")["is_circle_enter"]);
                // Sections the launcher does not write are kept.
                Assert.Equal(1, Config("Keep")["x"]);
                // A new controls file is copied from default.ini.
                Assert.Equal("cross = z\n", File.ReadAllText(heroezControls));
                Assert.True(Directory.Exists(Ui.Path_("user", "cache")));
                // The five log lines of one start: arguments, working folder, window title, cache
                // folder and player count, which is empty for memory of heroez.
                Assert.Equal(new[] { "args: [-g] [" + Path.Combine(heroez, "eboot.bin") + "]", "cwd: " + Ui.Root.TrimEnd('/'),
                                     "SHADPS4_WINDOW_TITLE=KAMEN RIDER memory of heroez", "SHADPS4_CACHE_DIR=" + Ui.Path_("user", "cache"),
                                     "SHADPS4_PLAYERS=" }, CoreRuns(1));

                // An existing controls file is kept; without default.ini a new one gets the built-in defaults.
                File.WriteAllText(heroezControls, "cross = y\n");
                File.Delete(Ui.Path_("user", "input_config", "default.ini"));
                Ui.Click(f, "PLAY");
                Assert.Equal("cross = y\n", File.ReadAllText(heroezControls));
                Ui.Choose(f, 1);
                Ui.Get<ComboBox>(f, "cbPlayers").SelectedIndex = 2;
                Ui.Get<CheckBox>(f, "chkClose").Checked = true;
                Ui.Click(f, "PLAY");
                // With close after launch checked, the form hides once the core starts.
                Assert.False(f.Visible);
            }
            // Climax Fighters has no frame-rate choice and is written as 60.
            Assert.Equal(60, Config("GPU")["vblank_frequency"]);
            string[] builtIn = File.ReadAllLines(Ui.Path_("user", "input_config", "CUSA09534.ini"));
            Assert.Contains("cross = kp2", builtIn);
            Assert.Contains("touchpad_center = back", builtIn);
            // Three PLAY clicks make three starts. Players index 2 is sent as 3.
            Assert.Equal("SHADPS4_PLAYERS=3", CoreRuns(3).Last());
        }
    }
}
