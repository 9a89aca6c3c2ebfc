/*
 * A settings window that lets the user pick one of two games, edit display, language, control and
 * player options for it, and start an external emulator executable with them. Per-game options
 * live in the flat ini dictionary under keys prefixed with the game key. StoreGame copies the
 * controls into that dictionary and SelectGame copies them back out, guarded by the loading flag.
 * Play checks the folder and executable first. It then calls SaveLauncher to write the ini and
 * users.json, WriteRuntimeConfig to merge the choices into the emulator's JSON config, and starts
 * the process with environment variables. The constructor builds every control before LoadAll,
 * which fills them and lays them out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KmohLauncher {
    // The launcher for the shadPS4 builds of the Kamen Rider games.
    //   memory of heroez (CUSA17374): 30 FPS, optional 60 FPS.
    //   Climax Fighters  (CUSA09534): native 60 FPS, up to 4 players.
    //
    // All settings live in the user folder next to the launcher; kmoh-core.exe is started with the launcher's
    // directory as its current directory.
    internal class MainForm : Form {
        public const string Author = "Robin Vale";

        /// <summary>
        /// Every other path is derived from this base directory, so moving the launcher folder
        /// moves all of its data with it.
        /// </summary>
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string UserDir = Path.Combine(Root, "user");
        private static readonly string ConfigPath = Path.Combine(UserDir, "config.json");
        private static readonly string UsersPath = Path.Combine(UserDir, "users.json");
        private static readonly string LauncherIni = Path.Combine(UserDir, "kmoh_launcher.ini");
        private static readonly string InputDir = Path.Combine(UserDir, "input_config");
        private static readonly string DefaultCache = Path.Combine(UserDir, "cache");
        /// <summary>
        /// Play refuses to start when this file does not exist.
        /// </summary>
        private static readonly string Core = Path.Combine(Root, "bin", "kmoh-core.exe");

        /// <summary>
        /// Order matters: Games[0] is the fallback in LoadAll, and the card position comes from the
        /// index. Key prefixes the ini entries, and TitleId is compared with the param.sfo
        /// TITLE_ID. TitleWords are matched against the lowercased TITLE, so they must be
        /// lowercase.
        /// </summary>
        private static readonly GameInfo[] Games = new GameInfo[] {
            new GameInfo { Key = "kmoh", TitleId = "CUSA17374", Title = "KAMEN RIDER memory of heroez", Short = "memory of heroez",
                           Players = "1 player", MaxPlayers = 1, Native60 = false, Resource = "kmoh",
                           TitleWords = new string[] { "heroez", "ヒーローズ" } },
            new GameInfo { Key = "krcf", TitleId = "CUSA09534", Title = "KAMEN RIDER Climax Fighters", Short = "Climax Fighters",
                           Players = "1-4 players", MaxPlayers = 4, Native60 = true, Resource = "krcf",
                           TitleWords = new string[] { "climax fighters", "クライマックスファイターズ" } },
        };

        /// <summary>
        /// WindowModes holds the strings written to full_screen_mode and WindowModeNames holds the
        /// labels shown in cbMode; both are indexed alike, and index 0 also means full_screen is
        /// false.
        /// </summary>
        private static readonly string[] WindowModes = new string[] { "Windowed", "Fullscreen (Borderless)", "Fullscreen" };
        private static readonly string[] WindowModeNames = new string[] { "Windowed", "Borderless fullscreen", "Exclusive fullscreen" };
        /// <summary>
        /// The index into this array is what gets saved as window_size, so reordering it changes
        /// the meaning of saved values.
        /// </summary>
        private static readonly Size[] WindowSizes = new Size[] {
            new Size(1280, 720), new Size(1600, 900), new Size(1920, 1080), new Size(2560, 1440), new Size(3840, 2160) };
        /// <summary>
        /// Index 0 is 720p and index 1 is 1080p; the import in LoadAll maps any internal height
        /// below 1080 to index 0.
        /// </summary>
        private static readonly Size[] RenderSizes = new Size[] { new Size(1280, 720), new Size(1920, 1080) };
        /// <summary>
        /// The saved language is an index shared with LanguageNames, while the code at that index
        /// goes to console_language, e.g. index 2 writes 10.
        /// </summary>
        private static readonly int[] LanguageCodes = new int[] { 1, 0, 10, 9 };
        private static readonly string[] LanguageNames = new string[] {
            "English", "Japanese (日本語)", "Traditional Chinese (繁體中文)", "Korean (한국어)" };

        private const int W = 564, X = 18;                 // block width and left edge

        /// <summary>
        /// The whole parsed JSON is kept, so keys the launcher never touches are written back
        /// unchanged by WriteRuntimeConfig.
        /// </summary>
        private Dictionary<string, object> cfg;            // user/config.json
        /// <summary>
        /// Per-game keys look like "krcf.render", and global ones are cache_dir, close_on_launch
        /// and last_game; SaveLauncher writes them sorted.
        /// </summary>
        private readonly Dictionary<string, string> ini = new Dictionary<string, string>();   // launcher.ini
        private GameInfo game;
        /// <summary>
        /// True while LoadAll or SelectGame fill the controls, so StoreGame cannot store
        /// half-filled values.
        /// </summary>
        private bool loading;
        private readonly List<GameCard> cards = new List<GameCard>();
        /// <summary>
        /// Relayout stacks these in the order Block was called.
        /// </summary>
        private readonly List<Panel> blocks = new List<Panel>();   // the blocks that move when options hide/show
        /// <summary>
        /// Slot i holds the name of user_id 1000 + i.
        /// </summary>
        private readonly string[] playerNames = new string[4];

        private PictureBox picLogo;
        private Label lblTitle;
        private Panel optPanel;
        private Panel bottom;
        private Label lblPlayers;
        private Button btnPlayers;
        private TextBox txtGame, txtCache;
        private ComboBox cbMode, cbWindow, cbRender, cbUpscale, cbFps, cbLang, cbConfirm, cbPlayers;
        private CheckBox chkVsync, chkSharpen, chkFpsCounter, chkClose;
        private Label lblStatus, lblFpsNote;

        public MainForm() {
            Theme.Apply(this);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 760);

            // A missing or unreadable resource leaves Logo or WindowIcon null; SelectGame then
            // keeps the current window icon.
            foreach (GameInfo g in Games) { g.Logo = LoadImage(g.Resource + ".png"); g.WindowIcon = LoadIcon(g.Resource + ".ico"); }

            Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(600, 4), BackColor = Theme.Accent });   // accent stripe at the top

            picLogo = new PictureBox { Location = new Point(X, 16), Size = new Size(56, 56), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Back };
            Controls.Add(picLogo);
            lblTitle = new Label { Font = Theme.TitleFont, ForeColor = Theme.Text, Location = new Point(84, 16), AutoSize = true };
            Controls.Add(lblTitle);
            Controls.Add(new Label { Text = "PC port by " + Author + "   •   Vulkan", Font = Theme.Body, ForeColor = Theme.Accent,
                                     Location = new Point(87, 52), AutoSize = true });

            // The game chooser.
            for (int i = 0; i < Games.Length; i++) {
                // Cards are 276 wide and placed 288 apart, leaving a 12-pixel gap.
                GameCard card = new GameCard(Games[i]) { Location = new Point(X + i * 288, 86), Size = new Size(276, 64) };
                // A fresh local per iteration, so each delegate selects its own game rather than
                // the last one.
                GameInfo g = Games[i];
                card.Click += delegate { SelectGame(g); };
                cards.Add(card);
                Controls.Add(card);
            }

            Panel sec = Block("Game folder", 50);
            txtGame = Theme.TextBox(sec, 12, 12, 430);
            Button btnBrowse = Theme.Button(sec, "Browse...", 450, 11, 102, 28);
            btnBrowse.Click += delegate { BrowseGame(); };

            sec = Block("Display", 192);
            Theme.Label(sec, "Window mode", 12, 10, 130);
            cbMode = Theme.Combo(sec, 150, 10, 230, WindowModeNames);
            Theme.Label(sec, "Window size", 12, 46, 130);
            cbWindow = Theme.Combo(sec, 150, 46, 230, WindowSizes.Select(s => s.Width + " x " + s.Height).ToArray());
            Theme.Label(sec, "Render resolution", 12, 82, 130);
            cbRender = Theme.Combo(sec, 150, 82, 230, new string[] { "1280 x 720", "1920 x 1080 (PS4 maximum)" });
            Theme.Label(sec, "Upscaling", 12, 118, 130);
            cbUpscale = Theme.Combo(sec, 150, 118, 230, new string[] { "Off (bilinear)", "AMD FSR 1" });
            Theme.Label(sec, "Frame rate", 12, 154, 130);
            // Left empty here; SelectGame fills it for the chosen game.
            cbFps = Theme.Combo(sec, 150, 154, 230, new string[0]);
            chkVsync = Theme.Check(sec, "VSync", 400, 12);
            chkSharpen = Theme.Check(sec, "Sharpening (RCAS)", 400, 120);
            chkFpsCounter = Theme.Check(sec, "FPS counter", 400, 156);
            lblFpsNote = new Label { ForeColor = Theme.Dim, Font = Theme.Small, Location = new Point(400, 50), Size = new Size(155, 60),
                                     BackColor = Color.Transparent };
            sec.Controls.Add(lblFpsNote);

            sec = Block("Game options", 120);               // 120 with the player count, 84 without (resized after selection)
            optPanel = sec;
            Theme.Label(sec, "Language", 12, 10, 130);
            cbLang = Theme.Combo(sec, 150, 10, 230, LanguageNames);
            Theme.Label(sec, "Confirm button", 12, 46, 130);
            cbConfirm = Theme.Combo(sec, 150, 46, 230, new string[] { "Cross (✕) - Western", "Circle (○) - Japanese" });
            Button btnControls = Theme.Button(sec, "Controls...", 400, 9, 152, 30);
            btnControls.Click += delegate { EditControls(); };
            lblPlayers = Theme.Label(sec, "Players at start", 12, 82, 130);
            cbPlayers = Theme.Combo(sec, 150, 82, 230, new string[] { "1 player", "2 players", "3 players", "4 players" });
            btnPlayers = Theme.Button(sec, "Players...", 400, 81, 152, 30);
            btnPlayers.Click += delegate { EditPlayers(); };

            sec = Block("Data", 86);
            Theme.Label(sec, "Shader cache", 12, 10, 100);
            txtCache = Theme.TextBox(sec, 112, 10, 250);
            Button btnCache = Theme.Button(sec, "Browse...", 370, 9, 86, 28);
            btnCache.Click += delegate { BrowseCache(); };
            Button btnClear = Theme.Button(sec, "Clear", 462, 9, 90, 28);
            btnClear.Click += delegate { ClearShaderCache(); };
            Button btnSaves = Theme.Button(sec, "Open saves", 12, 46, 130, 28);
            // Saves are opened for user 1000 only, under the TitleId read from the game folder at
            // click time.
            btnSaves.Click += delegate { OpenFolder(Path.Combine(UserDir, "home", "1000", "savedata", TitleId())); };
            Button btnLogs = Theme.Button(sec, "Open logs", 150, 46, 130, 28);
            btnLogs.Click += delegate { OpenFolder(Path.Combine(UserDir, "log")); };
            Button btnCacheDir = Theme.Button(sec, "Open cache", 288, 46, 130, 28);
            btnCacheDir.Click += delegate { OpenFolder(CacheDir()); };
            Button btnCredits = Theme.Button(sec, "Credits", 426, 46, 126, 28);
            btnCredits.Click += delegate { ShowCredits(); };

            // Not part of blocks; Relayout places it under the last block.
            bottom = new Panel { Size = new Size(W, 74), BackColor = Theme.Back };
            Controls.Add(bottom);
            chkClose = Theme.Check(bottom, "Close the launcher when the game starts", 2, 12);
            Button play = Theme.Button(bottom, "PLAY", 402, 0, 162, 42, true);
            play.Click += delegate { Play(); };
            // Pressing Enter in the window runs Play.
            AcceptButton = play;
            lblStatus = new Label { Location = new Point(0, 50), Size = new Size(W, 20), ForeColor = Theme.Dim, Font = Theme.Small };
            bottom.Controls.Add(lblStatus);

            // Must come last: it fills the controls above and, through SelectGame and Relayout,
            // gives the blocks their positions.
            LoadAll();
        }

        // Creates a block holding a titled section and returns the section.
        private Panel Block(string title, int height) {
            // The outer panel is 22 pixels taller than the section; Relayout keeps that same
            // margin when it resizes the game-options block.
            Panel p = new Panel { Size = new Size(W, height + 22), BackColor = Theme.Back };
            Controls.Add(p);
            blocks.Add(p);
            // Callers add their controls to the returned section, so coordinates are relative to
            // it.
            return Theme.Section(p, title, 0, 0, W, height);
        }

        // Positions the game-options block, the bottom and the window from the game's options.
        private void Relayout() {
            bool mp = game != null && game.MaxPlayers > 1;
            lblPlayers.Visible = cbPlayers.Visible = btnPlayers.Visible = mp;
            // Rows sit 36 pixels apart (10, 46, 82), so dropping the players row takes 120 down to
            // 84.
            optPanel.Height = mp ? 120 : 84;            // the border follows the shrunk section
            optPanel.Parent.Height = optPanel.Height + 22;
            optPanel.Invalidate();

            // With four players the blocks land at 164, 246, 470 and 622; bottom goes to 742 and
            // the client height becomes 820 (784 for the one-player game).
            int y = 164;                                // the blocks above are always visible
            foreach (Panel block in blocks) { block.Location = new Point(X, y); y += block.Height + 10; }
            bottom.Location = new Point(X, y + 2);
            ClientSize = new Size(600, y + 80);

            Rectangle wa = Screen.FromControl(this).WorkingArea;    // keep the window fully on the work area
            // Moves the window up only, never above the top of the work area.
            if (Bottom > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
        }

        /// <summary>
        /// Returns null when the resource is missing or cannot be decoded.
        /// </summary>
        private static Image LoadImage(string name) {
            try {
                // Not disposed: the image reads from its stream for as long as it lives.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                return s == null ? null : Image.FromStream(s);
            } catch { return null; }
        }

        private static Icon LoadIcon(string name) {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    return s == null ? null : new Icon(s);
            } catch { return null; }
        }

        // Section of the runtime config, created when missing.
        private Dictionary<string, object> Section(string name) {
            // A missing section, or a value that is not an object, is replaced by an empty
            // dictionary stored in cfg, so later writes land in the file.
            object v;
            if (!cfg.TryGetValue(name, out v) || !(v is Dictionary<string, object>)) {
                v = new Dictionary<string, object>();
                cfg[name] = v;
            }
            return (Dictionary<string, object>)v;
        }

        /// <summary>
        /// Returns def for a null dictionary, a missing key, a null value or a failed conversion,
        /// e.g. asking for int on a non-numeric string.
        /// </summary>
        private static T Get<T>(Dictionary<string, object> d, string key, T def) {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
            try { return (T)Convert.ChangeType(v, typeof(T)); } catch { return def; }
        }

        /// <summary>
        /// Reads "&lt;game key&gt;.&lt;key&gt;", e.g. "kmoh.render"; a missing or non-numeric value
        /// gives def.
        /// </summary>
        private int GetInt(GameInfo g, string key, int def) {
            string v; int n;
            return ini.TryGetValue(g.Key + "." + key, out v) && int.TryParse(v, out n) ? n : def;
        }

        private string CacheDir() {
            // Blank text means the default cache under the user folder.
            string d = txtCache.Text.Trim();
            return d.Length == 0 ? DefaultCache : d;
        }

        // The game identifier read from the game folder's param.sfo, or the catalogue id before that.
        private string TitleId() {
            // ReadSfo returns an empty dictionary for a missing or unreadable file, so this falls
            // back cleanly.
            Dictionary<string, string> sfo = ReadSfo(Path.Combine(txtGame.Text.Trim(), "sce_sys", "param.sfo"));
            string id;
            // Only a 9-character TITLE_ID is used; otherwise the selected game's catalogue id, so
            // a game must already be selected.
            return sfo.TryGetValue("TITLE_ID", out id) && id.Length == 9 ? id : game.TitleId;
        }

        // Per-game input file.
        private string InputConfig() { return Path.Combine(InputDir, TitleId() + ".ini"); }

        private void LoadAll() {
            loading = true;
            // Created up front so the later writes of the ini, config and users files have a
            // folder.
            Directory.CreateDirectory(UserDir);
            try {
                // Any read or parse error leaves cfg null and it starts empty; the next
                // WriteRuntimeConfig then replaces the file.
                cfg = File.Exists(ConfigPath)
                    ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ConfigPath))
                    : null;
            } catch { cfg = null; }
            if (cfg == null) cfg = new Dictionary<string, object>();
            if (File.Exists(LauncherIni)) {
                foreach (string line in File.ReadAllLines(LauncherIni)) {
                    // Lines without '=' or starting with it are skipped, only the first '='
                    // splits, and a repeated key keeps the last value.
                    int eq = line.IndexOf('=');
                    if (eq > 0) ini[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }

            // Settings from the runtime config are imported once for memory of heroez; per-game settings are never overwritten.
            if (!ini.ContainsKey("kmoh.window_mode")) {
                Dictionary<string, object> gpu = Section("GPU"), gen = Section("General"), input = Section("Input");
                bool full = Get(gpu, "full_screen", false);
                // An unknown mode string gives -1 here.
                int m = Array.IndexOf(WindowModes, Get(gpu, "full_screen_mode", "Windowed"));
                int ww = Get(gpu, "window_width", 1280), wh = Get(gpu, "window_height", 720);
                int l = Array.IndexOf(LanguageCodes, Get(gen, "console_language", 1));
                // Fullscreen with an unknown mode becomes Math.Max(-1, 1) = 1 (borderless),
                // "Fullscreen" gives 2, and not fullscreen gives 0 whatever the mode.
                ini["kmoh.window_mode"] = (full ? Math.Max(m, 1) : 0).ToString();
                // A size not in WindowSizes gives -1, clamped to 0 (1280 x 720).
                ini["kmoh.window_size"] = Math.Max(0, Array.FindIndex(WindowSizes,
                    sz => sz.Width == ww && sz.Height == wh)).ToString();
                ini["kmoh.render"] = (Get(gpu, "internal_screen_height", 1080) < 1080 ? 0 : 1).ToString();
                ini["kmoh.fsr"] = Get(gpu, "fsr_enabled", false) ? "1" : "0";
                ini["kmoh.rcas"] = Get(gpu, "rcas_enabled", true) ? "1" : "0";
                // 120 or more reads as 60 FPS on, matching the 120 that WriteRuntimeConfig writes.
                ini["kmoh.fps60"] = Get(gpu, "vblank_frequency", 60) >= 120 ? "1" : "0";
                // Only "Fifo" counts as VSync on, the inverse of WriteRuntimeConfig.
                ini["kmoh.vsync"] = Get(gpu, "present_mode", "Fifo") == "Fifo" ? "1" : "0";
                ini["kmoh.fps_counter"] = Get(gen, "show_fps_counter", false) ? "1" : "0";
                // An unknown console_language becomes index 0, English.
                ini["kmoh.language"] = Math.Max(0, l).ToString();
                ini["kmoh.confirm"] = Get(input, "is_circle_enter", false) ? "1" : "0";
            }
            // An older global game_dir is moved to the first game's key and then removed, so it is
            // never written again.
            if (!ini.ContainsKey("kmoh.game_dir")) { string legacyDir; if (ini.TryGetValue("game_dir", out legacyDir)) ini["kmoh.game_dir"] = legacyDir; }
            ini.Remove("game_dir");

            string v;
            // A missing or empty cache_dir means the default, mirroring SaveLauncher, which stores
            // "" for the default.
            txtCache.Text = ini.TryGetValue("cache_dir", out v) && v.Length > 0 ? v : DefaultCache;
            string w;
            // The box stays checked unless close_on_launch is present and not "1".
            chkClose.Checked = !ini.TryGetValue("close_on_launch", out w) || w == "1";
            LoadPlayerNames();

            string last;
            ini.TryGetValue("last_game", out last);
            // Cleared before SelectGame, which sets and clears loading itself; with game still
            // null it stores nothing.
            loading = false;
            // An unknown or missing last_game falls back to the first game.
            SelectGame(Games.FirstOrDefault(g => g.Key == last) ?? Games[0]);
        }

        private void SelectGame(GameInfo g) {
            // Clicking the selected card again does nothing, so unsaved edits stay in the
            // controls.
            if (game == g) return;
            // The outgoing game's controls are stored under its own key before they are
            // overwritten.
            if (game != null) StoreGame();
            game = g;
            loading = true;

            Text = g.Title + " - PC  |  by " + Author;
            lblTitle.Text = g.Title;
            picLogo.Image = g.Logo;
            if (g.WindowIcon != null) Icon = g.WindowIcon;
            // Exactly one card ends up marked.
            foreach (GameCard card in cards) card.Selected = card.Game == g;

            txtGame.Text = FindGameDir(g);
            // Clamp keeps saved indexes in range, e.g. a saved window_size of 9 selects index 4.
            cbMode.SelectedIndex = Clamp(GetInt(g, "window_mode", 0), WindowModes.Length);
            cbWindow.SelectedIndex = Clamp(GetInt(g, "window_size", 0), WindowSizes.Length);
            cbRender.SelectedIndex = Clamp(GetInt(g, "render", 1), RenderSizes.Length);
            cbUpscale.SelectedIndex = Clamp(GetInt(g, "fsr", 0), 2);
            chkSharpen.Checked = GetInt(g, "rcas", 1) == 1;
            chkVsync.Checked = GetInt(g, "vsync", 1) == 1;
            chkFpsCounter.Checked = GetInt(g, "fps_counter", 0) == 1;
            cbLang.SelectedIndex = Clamp(GetInt(g, "language", 0), LanguageNames.Length);
            cbConfirm.SelectedIndex = Clamp(GetInt(g, "confirm", 0), 2);

            cbFps.Items.Clear();
            // A native-60 game gets one disabled item; its fps60 is never read or stored, and
            // WriteRuntimeConfig writes 60.
            if (g.Native60) {
                cbFps.Items.Add("60 FPS (original PS4)");
                cbFps.SelectedIndex = 0;
                cbFps.Enabled = false;
                lblFpsNote.Text = "This game runs at 60 FPS on PS4: no frame rate choice is needed.";
            } else {
                cbFps.Items.AddRange(new object[] { "30 FPS (original PS4)", "60 FPS (experimental)" });
                cbFps.SelectedIndex = Clamp(GetInt(g, "fps60", 0), 2);
                cbFps.Enabled = true;
                lblFpsNote.Text = "60 FPS is experimental: some areas can drop frames.";
            }
            // Stored as a player count, so count 3 selects index 2; the one-player game leaves
            // cbPlayers untouched and hidden.
            if (g.MaxPlayers > 1) cbPlayers.SelectedIndex = Clamp(GetInt(g, "players", 1) - 1, g.MaxPlayers);

            Relayout();
            loading = false;
            Status("");
        }

        /// <summary>
        /// Pins v to 0..count-1, e.g. Clamp(-3, 2) = 0 and Clamp(5, 2) = 1.
        /// </summary>
        private static int Clamp(int v, int count) { return Math.Max(0, Math.Min(count - 1, v)); }

        // Sets aside the current game's options when another game is selected.
        private void StoreGame() {
            if (game == null || loading) return;
            string p = game.Key + ".";
            // Stored even when blank; FindGameDir ignores a saved folder without eboot.bin.
            ini[p + "game_dir"] = txtGame.Text.Trim();
            ini[p + "window_mode"] = cbMode.SelectedIndex.ToString();
            ini[p + "window_size"] = cbWindow.SelectedIndex.ToString();
            ini[p + "render"] = cbRender.SelectedIndex.ToString();
            ini[p + "fsr"] = cbUpscale.SelectedIndex.ToString();
            ini[p + "rcas"] = chkSharpen.Checked ? "1" : "0";
            ini[p + "vsync"] = chkVsync.Checked ? "1" : "0";
            ini[p + "fps_counter"] = chkFpsCounter.Checked ? "1" : "0";
            ini[p + "language"] = cbLang.SelectedIndex.ToString();
            ini[p + "confirm"] = cbConfirm.SelectedIndex.ToString();
            if (!game.Native60) ini[p + "fps60"] = cbFps.SelectedIndex.ToString();
            // Saved as a count (index + 1), the form SelectGame reads back.
            if (game.MaxPlayers > 1) ini[p + "players"] = (cbPlayers.SelectedIndex + 1).ToString();
        }

        private bool SaveLauncher() {
            // Puts the current game's controls into ini before the file is written.
            StoreGame();
            try {
                Directory.CreateDirectory(UserDir);
                ini["last_game"] = game.Key;
                // Full paths are compared case-insensitively without trailing backslashes; a
                // folder equal to the default is stored as "", so a moved launcher uses its own
                // cache.
                ini["cache_dir"] = String.Equals(Path.GetFullPath(CacheDir()).TrimEnd('\\'),
                    Path.GetFullPath(DefaultCache).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ? "" : CacheDir();
                ini["close_on_launch"] = chkClose.Checked ? "1" : "0";
                // Ordinal key order keeps the file layout stable between saves.
                File.WriteAllLines(LauncherIni, ini.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                                    .Select(kv => kv.Key + "=" + kv.Value).ToArray());
                // A failure while writing users.json also lands in the catch below and returns
                // false, which stops Play.
                SavePlayerNames();
                return true;
            } catch (Exception ex) { Status("Could not save settings: " + ex.Message, true); return false; }
        }

        // Writes the emulator's settings to user\config.json.
        private bool WriteRuntimeConfig() {
            Dictionary<string, object> gpu = Section("GPU"), gen = Section("General"),
                                       input = Section("Input"), vulkan = Section("Vulkan"), log = Section("Log");

            // Relies on SelectGame having set every index; mode index 0 means full_screen is
            // false.
            gpu["full_screen"] = cbMode.SelectedIndex > 0;
            gpu["full_screen_mode"] = WindowModes[cbMode.SelectedIndex];
            gpu["window_width"] = WindowSizes[cbWindow.SelectedIndex].Width;
            gpu["window_height"] = WindowSizes[cbWindow.SelectedIndex].Height;
            gpu["internal_screen_width"] = RenderSizes[cbRender.SelectedIndex].Width;
            gpu["internal_screen_height"] = RenderSizes[cbRender.SelectedIndex].Height;
            gpu["fsr_enabled"] = cbUpscale.SelectedIndex == 1;
            gpu["rcas_enabled"] = chkSharpen.Checked;
            // 120 only for a 30 FPS game set to 60; LoadAll's import reads 120 or more back as
            // fps60.
            gpu["vblank_frequency"] = !game.Native60 && cbFps.SelectedIndex == 1 ? 120 : 60;
            gpu["present_mode"] = chkVsync.Checked ? "Fifo" : "Mailbox";

            gen["show_fps_counter"] = chkFpsCounter.Checked;
            gen["console_language"] = LanguageCodes[cbLang.SelectedIndex];
            gen["show_splash"] = false;
            gen["discord_rpc_enabled"] = false;                 // offline game, nothing to report
            input["is_circle_enter"] = cbConfirm.SelectedIndex == 1;
            input["use_unified_input_config"] = false;          // one input file per game, not one for both
            vulkan["pipeline_cache_enabled"] = true;
            log["sync"] = false;
            log["type"] = "msvc";

            // The whole cfg is serialised, so untouched sections and keys survive.
            try { File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(cfg)); return true; }
            catch (Exception ex) { Status("Could not save settings: " + ex.Message, true); return false; }
        }

        # region user names
        // The player names come from users.json; empty names and the emulator's default names become "Player N".
        private void LoadPlayerNames() {
            // Filled in a local array so a failed read leaves empty slots that get default names
            // below.
            string[] names = new string[4];
            try {
                if (File.Exists(UsersPath)) {
                    Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(UsersPath));
                    // A missing key or wrong shape throws here or in the loop and is swallowed;
                    // names read before that point are kept.
                    Dictionary<string, object> users = root["Users"] as Dictionary<string, object>;
                    foreach (object o in (System.Collections.IEnumerable)users["user"]) {
                        Dictionary<string, object> u = o as Dictionary<string, object>;
                        int id = Get(u, "user_id", 0);
                        // Ids outside 1000..1003 are ignored, and a repeated id keeps the last
                        // name.
                        if (id >= 1000 && id <= 1003) names[id - 1000] = Get(u, "user_name", "");
                    }
                }
            } catch { }
            for (int i = 0; i < 4; i++) {
                string n = names[i];
                // Blank names and names starting with the prefix tested here become "Player N",
                // e.g. slot 2 becomes "Player 3".
                if (string.IsNullOrWhiteSpace(n) || n.StartsWith("shadPS4", StringComparison.OrdinalIgnoreCase))
                    n = "Player " + (i + 1);
                playerNames[i] = n;
            }
        }

        // One account per player: the user_id matches the home folder, which gets its savedata, trophy and inputs folders.
        private void SavePlayerNames() {
            Dictionary<string, object> root = null;
            // An unreadable file gives an empty root, so its other content is not written back.
            try { if (File.Exists(UsersPath)) root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(UsersPath)); }
            catch { root = null; }
            if (root == null) root = new Dictionary<string, object>();

            Dictionary<string, object> users = root.ContainsKey("Users") ? root["Users"] as Dictionary<string, object> : null;
            if (users == null) { users = new Dictionary<string, object>(); root["Users"] = users; }

            List<object> list = new List<object>();
            // Existing entries are kept as they are, including unknown fields and ids beyond 1003.
            if (users.ContainsKey("user") && users["user"] is System.Collections.IEnumerable)
                list.AddRange(((System.Collections.IEnumerable)users["user"]).Cast<object>());

            for (int i = 0; i < 4; i++) {
                int id = 1000 + i;
                // The first entry with the matching id is updated; a missing one is appended with
                // colour and player_index i + 1.
                Dictionary<string, object> entry = list.OfType<Dictionary<string, object>>().FirstOrDefault(x => Get(x, "user_id", 0) == id);
                if (entry == null) {
                    entry = new Dictionary<string, object> { { "user_id", id }, { "user_color", i + 1 }, { "player_index", i + 1 } };
                    list.Add(entry);
                }
                string n = (playerNames[i] ?? "").Trim();
                // A blank name is saved as "Player N".
                entry["user_name"] = n.Length > 0 ? n : ("Player " + (i + 1));
                string home = Path.Combine(UserDir, "home", id.ToString());
                string[] subs = { "savedata", "trophy", "inputs" };
                // All four home folders are created on every save.
                foreach (string subDir in subs) Directory.CreateDirectory(Path.Combine(home, subDir));
            }
            users["user"] = list;
            // Write errors propagate; SaveLauncher and EditPlayers catch them.
            File.WriteAllText(UsersPath, new JavaScriptSerializer().Serialize(root));
        }
        # endregion

        # region game discovery
        // Reads the PARAM.SFO of a game folder.
        private static Dictionary<string, string> ReadSfo(string path) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try {
                if (!File.Exists(path)) return result;
                byte[] b = File.ReadAllBytes(path);
                // 20 bytes are needed for the header fields read next.
                if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46535000) return result;   // 'PSF\0' little-endian
                // The header holds the key table start at offset 8, the data table start at 12 and
                // the entry count at 16.
                int keyTable = BitConverter.ToInt32(b, 8), dataTable = BitConverter.ToInt32(b, 12), count = BitConverter.ToInt32(b, 16);
                for (int k = 0; k < count; k++) {
                    // Entries are 16 bytes from byte 20, so entry 2 starts at 52; they hold a key
                    // offset (u16 at 0), format (u16 at 2), data length (at 4) and data offset (at
                    // 12).
                    int e = 20 + k * 16;
                    int ko = BitConverter.ToUInt16(b, e), fmt = BitConverter.ToUInt16(b, e + 2);
                    int len = BitConverter.ToInt32(b, e + 4), doff = BitConverter.ToInt32(b, e + 12);
                    int s = keyTable + ko, z = Array.IndexOf(b, (byte)0, s);
                    // A key with no terminating zero ends the scan.
                    if (z < 0) break;
                    string name = Encoding.ASCII.GetString(b, s, z - s);
                    // Format 0x0404 entries are skipped; others become UTF-8 text without trailing
                    // zeros. A later duplicate name overwrites, and bad offsets throw into the
                    // catch, keeping the entries already read.
                    if (fmt != 0x0404) result[name] = Encoding.UTF8.GetString(b, dataTable + doff, len).TrimEnd('\0');
                }
            } catch { }
            return result;
        }

        private static GameInfo Identify(string dir) {
            string id, title;
            Dictionary<string, string> sfo = ReadSfo(Path.Combine(dir, "sce_sys", "param.sfo"));
            sfo.TryGetValue("TITLE_ID", out id);
            sfo.TryGetValue("TITLE", out title);
            title = (title ?? "").ToLowerInvariant();
            // A TITLE_ID match wins; otherwise the first game whose word occurs in the title, or
            // null.
            return Games.FirstOrDefault(g => g.TitleId == id)
                ?? Games.FirstOrDefault(g => g.TitleWords.Any(w => title.Contains(w)));
        }

        // Where the selected game's folder is: the saved one, or the folders of the "game" directory next to the launcher.
        private string FindGameDir(GameInfo g) {
            string saved;
            // A saved folder counts only while it still holds eboot.bin.
            if (ini.TryGetValue(g.Key + ".game_dir", out saved) && saved.Length > 0
                && File.Exists(Path.Combine(saved, "eboot.bin"))) return saved;

            string dir = Path.Combine(Root, "game");
            // The "game" folder itself is tried first, then its direct subfolders; the first one
            // with eboot.bin identified as this game wins, so unrecognised folders are never
            // picked.
            List<string> candidates = new List<string> { dir };
            try { if (Directory.Exists(dir)) candidates.AddRange(Directory.GetDirectories(dir)); } catch { }
            foreach (string c in candidates)
                if (File.Exists(Path.Combine(c, "eboot.bin")) && Identify(c) == g) return c;
            // An empty path means nothing was found; Play then asks for a folder.
            return "";
        }
        # endregion

        # region controls
        private void BrowseGame() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description =
                    "Select your " + game.Title + " dump (the folder with eboot.bin, base game + update merged)" }) {
                // The dialog opens at the current folder when it exists.
                if (Directory.Exists(txtGame.Text)) dlg.SelectedPath = txtGame.Text;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!File.Exists(Path.Combine(dlg.SelectedPath, "eboot.bin"))) { Status("That folder has no eboot.bin.", true); return; }
                GameInfo id = Identify(dlg.SelectedPath);
                // Only a folder recognised as the other game is refused; an unrecognised one is
                // accepted, the same rule Play applies.
                if (id != null && id != game) { Status("That folder is " + id.Title + ", not " + game.Title + ".", true); return; }
                txtGame.Text = dlg.SelectedPath;
                StoreGame();      // remember it for this game right away
                Status(id == null ? "Game folder set (the game could not be recognised from param.sfo)." : "Game folder set.");
            }
        }

        private void BrowseCache() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Folder for the compiled shader cache (a fast drive is best)",
                                                                       ShowNewFolderButton = true }) {
                if (Directory.Exists(CacheDir())) dlg.SelectedPath = CacheDir();
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string old = CacheDir();
                txtCache.Text = dlg.SelectedPath;
                // The old cache is left where it was: the user decides whether to move it, copy or clear it.
                bool has = Games.Any(g => Directory.Exists(Path.Combine(old, g.TitleId))) || Directory.Exists(Path.Combine(old, TitleId()));
                Status(has ? "Cache folder changed. The old cache stays in " + old
                             + " (copy it over to skip recompiling)." : "Cache folder changed.");
            }
        }

        private void EnsureInputConfig() {
            string file = InputConfig();
            // An existing controls file is never overwritten.
            if (File.Exists(file)) return;
            Directory.CreateDirectory(InputDir);
            string d = Path.Combine(InputDir, "default.ini");
            // A default.ini in the input folder is copied when present; otherwise a ControlsForm
            // on the target file is saved without being shown.
            if (File.Exists(d)) { File.Copy(d, file); return; }
            using (ControlsForm f = new ControlsForm(file, game.Title, game.MaxPlayers)) f.SaveNow();   // built-in defaults
        }

        private void EditControls() {
            // The file is created first so the dialog opens an existing file.
            try { EnsureInputConfig(); } catch (Exception ex) { Status("Could not prepare the controls file: " + ex.Message, true); return; }
            using (ControlsForm f = new ControlsForm(InputConfig(), game.Title, game.MaxPlayers)) {
                if (f.ShowDialog(this) == DialogResult.OK) Status("Controls saved for " + game.Short + ".");
            }
        }

        private void EditPlayers() {
            using (PlayersForm f = new PlayersForm(game.Title, playerNames)) {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Exactly four names are copied back into the shared array.
                Array.Copy(f.Names, playerNames, 4);
                try { SavePlayerNames(); Status("Player names saved."); }
                catch (Exception ex) { Status("Could not save the player names: " + ex.Message, true); }
            }
        }
        # endregion

        private void OpenFolder(string dir) {
            Directory.CreateDirectory(dir);
            // The path is quoted so spaces survive; the folder is created just before so it opens
            // even when new.
            Process.Start("explorer.exe", "\"" + dir + "\"");
        }

        private void ClearShaderCache() {
            if (MessageBox.Show(this, "Delete the compiled shader cache of " + game.Title + "? The next start will stutter while shaders are compiled again.",
                                "Clear shader cache", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            try {
                // Only this game's subfolder of the cache is removed, recursively; a missing one
                // is reported as cleared.
                string dir = Path.Combine(CacheDir(), TitleId());
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Status("Shader cache of " + game.Short + " cleared.");
            } catch (Exception ex) { Status("Could not clear the cache: " + ex.Message, true); }
        }

        private void ShowCredits() {
            string file = Path.Combine(Root, "NOTICE.md");
            if (File.Exists(file)) Process.Start("notepad.exe", "\"" + file + "\"");
            else Status("NOTICE.md not found.", true);
        }

        private void Play() {
            string dir = txtGame.Text.Trim();
            string eboot = Path.Combine(dir, "eboot.bin");
            // Checks run in order (eboot.bin, game identity, executable) and nothing is written
            // unless all pass.
            if (!File.Exists(eboot)) { Status("Choose your " + game.Short + " folder first (the one with eboot.bin).", true); return; }
            GameInfo id = Identify(dir);
            if (id != null && id != game) { Status("That folder is " + id.Title + ", not " + game.Title + ".", true); return; }
            if (!File.Exists(Core)) { Status("bin\\kmoh-core.exe is missing.", true); return; }
            // Short-circuit: the runtime config is not written when the launcher settings fail to
            // save.
            if (!SaveLauncher() || !WriteRuntimeConfig()) return;
            try {
                EnsureInputConfig();   // the game's controls file must exist before the start
                Directory.CreateDirectory(CacheDir());
                // The eboot path is passed quoted after -g, and the working directory is the
                // launcher's folder.
                ProcessStartInfo psi = new ProcessStartInfo(Core, "-g \"" + eboot + "\"") {
                    WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true };
                psi.EnvironmentVariables["SHADPS4_WINDOW_TITLE"] = game.Title;
                psi.EnvironmentVariables["SHADPS4_CACHE_DIR"] = CacheDir();
                // Set only for two or more players; a one-player start leaves the variable unset.
                if (game.MaxPlayers > 1 && cbPlayers.SelectedIndex > 0)
                    psi.EnvironmentVariables["SHADPS4_PLAYERS"] = (cbPlayers.SelectedIndex + 1).ToString();
                Process.Start(psi);
                Status("Starting " + game.Short + "... the first start compiles shaders and can stutter for a while.");
                // Closing runs OnFormClosing, which saves the launcher settings once more.
                if (chkClose.Checked) Close();
            } catch (Exception ex) { Status("Could not start the game: " + ex.Message, true); }
        }

        private void Status(string text, bool error = false) {
            // Errors use the error colour; other messages stay dim.
            lblStatus.ForeColor = error ? Theme.Error : Theme.Dim;
            lblStatus.Text = text;
        }

        /// <summary>
        /// Settings are saved on every close; a failure only sets the status text and the window
        /// still closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { SaveLauncher(); base.OnFormClosing(e); }
    }
}
