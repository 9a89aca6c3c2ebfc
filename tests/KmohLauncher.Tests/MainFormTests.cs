using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace KmohLauncher.Tests {
    public class MainFormTests {
        /// <summary>
        /// Games is read by reflection from MainForm. In these tests index 0 is memory of heroez
        /// (kmoh) and index 1 is Climax Fighters (krcf).
        /// </summary>
        private static readonly GameInfo[] Games = Ui.Get<GameInfo[]>(typeof(MainForm), "Games");

        public MainFormTests() { Ui.Clean(); }

        [Fact]
        public void Start_OpensOnTheLastGameWithItsArt() {
            using (MainForm f = Ui.Start()) {
                List<GameCard> cards = Ui.Get<List<GameCard>>(f, "cards");
                Assert.Equal(2, cards.Count);
                // With no last_game saved, the first card is selected.
                Assert.True(cards[0].Selected);
                Assert.Equal(Games[0].Title, Ui.Get<Label>(f, "lblTitle").Text);
                Assert.NotNull(Ui.Get<PictureBox>(f, "picLogo").Image);
                // The player count is shown only for Climax Fighters.
                Assert.False(Ui.Get<ComboBox>(f, "cbPlayers").Visible);
            }
            File.WriteAllText(Ui.Path_("user", "kmoh_launcher.ini"), "last_game=krcf\n");
            using (MainForm f = Ui.Start()) {
                Assert.Equal(Games[1].Title, Ui.Get<Label>(f, "lblTitle").Text);
                Assert.Same(Games[1].WindowIcon, f.Icon);
                Assert.True(Ui.Get<ComboBox>(f, "cbPlayers").Visible);
            }
        }

        [Fact]
        public void Start_ImportsConfigJsonOnceAndMovesTheOldGameDir() {
            Directory.CreateDirectory(Ui.Path_("user"));
            string dump = Ui.Game("dump");
            File.WriteAllText(Ui.Path_("user", "config.json"), "{\"GPU\":{\"full_screen\":true,\"full_screen_mode\":\"Fullscreen\"," +
                "\"window_width\":1920,\"window_height\":1080,\"internal_screen_height\":720,\"fsr_enabled\":true,\"vblank_frequency\":120," +
                "\"present_mode\":\"Mailbox\"},\"General\":{\"console_language\":10},\"Input\":{\"is_circle_enter\":true}}");
            File.WriteAllText(Ui.Path_("user", "kmoh_launcher.ini"), "game_dir=" + dump + "\n");
            using (MainForm f = Ui.Start()) {
                // These are the indices that the config.json values above import as.
                Assert.Equal(new[] { 2, 2, 0, 1, 1, 2, 1 }, new[] { "cbMode", "cbWindow", "cbRender", "cbUpscale", "cbFps", "cbLang", "cbConfirm" }
                    .Select(c => Ui.Get<ComboBox>(f, c).SelectedIndex));
                // The "Mailbox" present mode imports as vsync off.
                Assert.False(Ui.Get<CheckBox>(f, "chkVsync").Checked);
                Assert.Equal(dump, Ui.Get<TextBox>(f, "txtGame").Text);
                f.Close();
            }
            // The old game_dir key is gone from the ini after close.
            Assert.False(Ui.Ini().ContainsKey("game_dir"));
            File.WriteAllText(Ui.Path_("user", "config.json"), "{\"GPU\":{\"full_screen\":false}}");
            // The import happens only once. A later config.json saying windowed leaves the saved
            // cbMode at 2.
            using (MainForm f = Ui.Start()) Assert.Equal(2, Ui.Get<ComboBox>(f, "cbMode").SelectedIndex);
        }

        [Fact]
        public void ChooseGame_ShowsItsOptionsAndKeepsTheOthers() {
            using (MainForm f = Ui.Start()) {
                Ui.Get<ComboBox>(f, "cbLang").SelectedIndex = 3;
                Ui.Choose(f, 1);
                Assert.Equal(Games[1].Title, Ui.Get<Label>(f, "lblTitle").Text);
                Assert.Same(Games[1].WindowIcon, f.Icon);
                Assert.True(Ui.Get<ComboBox>(f, "cbPlayers").Visible);
                // Climax Fighters has no frame-rate choice, while memory of heroez offers two.
                Assert.False(Ui.Get<ComboBox>(f, "cbFps").Enabled);
                // Language is kept per game: Climax Fighters starts at 0, and memory of heroez
                // returns to 3.
                Assert.Equal(0, Ui.Get<ComboBox>(f, "cbLang").SelectedIndex);
                Ui.Choose(f, 0);
                Assert.Equal(3, Ui.Get<ComboBox>(f, "cbLang").SelectedIndex);
                Assert.False(Ui.Get<ComboBox>(f, "cbPlayers").Visible);
                Assert.Equal(2, Ui.Get<ComboBox>(f, "cbFps").Items.Count);
            }
        }

        [Fact]
        public void GameFolder_IsFoundFromParamSfoForItsOwnGameOnly() {
            string fighters = Ui.Game("a", "TITLE_ID", "CUSA09534");
            string heroez = Ui.Game("b", "TITLE", "KAMEN RIDER memory of heroez");
            using (MainForm f = Ui.Start()) {
                // Each game picks only its own folder: memory of heroez by title and Climax
                // Fighters by title id.
                Assert.Equal(heroez, Ui.Get<TextBox>(f, "txtGame").Text);
                Ui.Choose(f, 1);
                Assert.Equal(fighters, Ui.Get<TextBox>(f, "txtGame").Text);
            }
        }

        [Fact]
        public void Browse_RefusesAFolderWithoutEbootOrOfTheOtherGame() {
            string fighters = Ui.Game(Path.Combine(Ui.Outside, "a"), "TITLE_ID", "CUSA09534");
            string empty = Path.Combine(Ui.Outside, "empty");
            Directory.CreateDirectory(empty);
            using (MainForm f = Ui.Start()) {
                Ui.PickFolder(fighters);
                Ui.Click(f, "Browse...");
                // A folder holding the other game is refused with both titles named.
                Assert.Equal("That folder is KAMEN RIDER Climax Fighters, not KAMEN RIDER memory of heroez.", Ui.Status(f));
                Ui.Choose(f, 1);
                Ui.PickFolder(empty);
                Ui.Click(f, "Browse...");
                // A folder is refused when it has no eboot.bin, whatever game is selected.
                Assert.Equal("That folder has no eboot.bin.", Ui.Status(f));
                Ui.PickFolder(fighters);
                Ui.Click(f, "Browse...");
                Assert.Equal("Game folder set.", Ui.Status(f));
            }
        }

        [Fact]
        public void Options_AreKeptPerGameOnClose() {
            using (MainForm f = Ui.Start()) {
                Ui.Get<ComboBox>(f, "cbWindow").SelectedIndex = 3;
                Ui.Get<ComboBox>(f, "cbFps").SelectedIndex = 1;
                Ui.Choose(f, 1);
                Ui.Get<ComboBox>(f, "cbPlayers").SelectedIndex = 2;
                Ui.Get<CheckBox>(f, "chkFpsCounter").Checked = true;
                f.Close();
            }
            Dictionary<string, string> ini = Ui.Ini();
            Assert.Equal(new[] { "3", "1", "3", "1", "krcf", "" },          // the default cache folder is kept as ""
                         new[] { "kmoh.window_size", "kmoh.fps60", "krcf.players", "krcf.fps_counter", "last_game", "cache_dir" }.Select(k => ini[k]));
            Assert.Contains("\"Player 4\"", File.ReadAllText(Ui.Path_("user", "users.json")));      // and the player names
            using (MainForm f = Ui.Start()) {
                Assert.Equal(2, Ui.Get<ComboBox>(f, "cbPlayers").SelectedIndex);
                Assert.True(Ui.Get<CheckBox>(f, "chkFpsCounter").Checked);
                Ui.Choose(f, 0);
                Assert.Equal(3, Ui.Get<ComboBox>(f, "cbWindow").SelectedIndex);
            }
        }

        [Fact]
        public void ParamSfo_IsReadAndRecognised() {
            // The title id wins over the title's words; the integer entry is skipped.
            string dir = Ui.Game("x", "TITLE_ID", "CUSA09534", "TITLE", "memory of heroez");
            Dictionary<string, string> sfo = (Dictionary<string, string>)Ui.Call(typeof(MainForm), "ReadSfo", Path.Combine(dir, "sce_sys", "param.sfo"));
            Assert.Equal(new[] { "TITLE", "TITLE_ID" }, sfo.Keys.OrderBy(k => k));
            // The title id CUSA09534 outweighs the memory of heroez words in the title.
            Assert.Same(Games[1], Ui.Call(typeof(MainForm), "Identify", dir));
            // The Japanese title alone also identifies Climax Fighters.
            Assert.Same(Games[1], Ui.Call(typeof(MainForm), "Identify", Ui.Game("y", "TITLE", "仮面ライダー クライマックスファイターズ")));
            // An unknown title id and title identify no game.
            Assert.Null(Ui.Call(typeof(MainForm), "Identify", Ui.Game("z", "TITLE_ID", "CUSA00001", "TITLE", "other")));
            // Anything but a PSF header reads as no entries.
            File.WriteAllText(Path.Combine(dir, "sce_sys", "param.sfo"), "not a param.sfo file");
            Assert.Null(Ui.Call(typeof(MainForm), "Identify", dir));
        }

        [Fact]
        public void HandEditedIndexes_AreClampedToTheLists() {
            Directory.CreateDirectory(Ui.Path_("user"));
            // Out-of-range saved indices are clamped: window size 7 becomes 4, language -3 becomes
            // 0, and players 9 becomes 3.
            File.WriteAllText(Ui.Path_("user", "kmoh_launcher.ini"), "kmoh.window_mode=0\nkmoh.window_size=7\nkmoh.language=-3\nkrcf.players=9\n");
            using (MainForm f = Ui.Start()) {
                Assert.Equal(4, Ui.Get<ComboBox>(f, "cbWindow").SelectedIndex);
                Assert.Equal(0, Ui.Get<ComboBox>(f, "cbLang").SelectedIndex);
                Ui.Choose(f, 1);
                Assert.Equal(3, Ui.Get<ComboBox>(f, "cbPlayers").SelectedIndex);
            }
        }
    }
}
