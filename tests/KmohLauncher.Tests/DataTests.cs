using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace KmohLauncher.Tests {
    public class DataTests {
        /// <summary>
        /// xUnit makes a new instance for each test, so this reset runs before every test.
        /// </summary>
        public DataTests() { Ui.Clean(); }

        [Fact]
        public void ShaderCache_BrowseChangesTheFolderAndClearDeletesThisGamesCacheAfterAsking() {
            string oldCache = Ui.Path_("user", "cache"), newCache = Ui.Outside;
            Directory.CreateDirectory(Path.Combine(oldCache, "CUSA17374"));
            Directory.CreateDirectory(Path.Combine(newCache, "CUSA17374"));
            Directory.CreateDirectory(Path.Combine(newCache, "CUSA09534"));
            using (MainForm f = Ui.Start()) {
                Ui.PickFolder(newCache);
                // Two buttons read "Browse..."; the cache folder's is the last one in the control
                // list.
                Ui.Press(Ui.All(f).OfType<Button>().Last(b => b.Text == "Browse..."));
                Assert.Equal("Cache folder changed. The old cache stays in " + oldCache + " (copy it over to skip recompiling).", Ui.Status(f));
                // The dialog handler is registered before the click, because the confirmation is
                // modal and the click does not return until it is answered.
                Ui.OnDialog(d => Ui.Click(d, "Cancel"));
                Ui.Click(f, "Clear");
                // Cancel leaves the cache folder intact.
                Assert.True(Directory.Exists(Path.Combine(newCache, "CUSA17374")));
                Ui.OnDialog(d => Ui.Click(d, "OK"));
                Ui.Click(f, "Clear");
                Assert.Equal("Shader cache of memory of heroez cleared.", Ui.Status(f));
                Assert.False(Directory.Exists(Path.Combine(newCache, "CUSA17374")));
                // Only this game's title-id folder is removed; the other game's cache stays.
                Assert.True(Directory.Exists(Path.Combine(newCache, "CUSA09534")));
                f.Close();
            }
            // The new cache folder is stored in the ini when the form closes.
            Assert.Equal(newCache, Ui.Ini()["cache_dir"]);
        }

        [Fact]
        public void OpenButtons_CreateTheFolderAndShowIt() {
            Ui.Game("b", "TITLE_ID", "CUSA17374");
            using (MainForm f = Ui.Start())
                foreach (string button in new[] { "Open saves", "Open logs", "Open cache" }) Ui.Click(f, button);
            Assert.True(Directory.Exists(Ui.Path_("user", "home", "1000", "savedata", "CUSA17374")));
            Assert.True(Directory.Exists(Ui.Path_("user", "log")));
            Assert.True(Directory.Exists(Ui.Path_("user", "cache")));
        }

        [Fact]
        public void Credits_OpensNoticeOrSaysItIsMissing() {
            string notice = Ui.Path_("NOTICE.md");
            using (MainForm f = Ui.Start()) {
                Ui.Click(f, "Credits");
                Assert.Equal("", Ui.Status(f));
                // The finally block puts NOTICE.md back so that later tests still find it.
                File.Move(notice, notice + ".away");
                try {
                    Ui.Click(f, "Credits");
                    Assert.Equal("NOTICE.md not found.", Ui.Status(f));
                } finally { File.Move(notice + ".away", notice); }
            }
        }
    }
}
