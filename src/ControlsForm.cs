/*
 * Edits an input_config file that maps PS4 button names to keyboard keys and controller inputs.
 * The constructor builds one row per Defaults entry, each an Action with per-player keyboard slots
 * and one shared controller input. LoadBindings then fills these from the file, and ShowValues
 * copies them into the controls. Clicking a key box starts a capture that ProcessCmdKey completes
 * on the next key press. Lines the editor does not show are collected in keepLines while loading,
 * and Save appends them unchanged when it rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KmohLauncher
{
    // The controls editor. Binding format (input_config):
    //   <PS4 button> = <keyboard key or controller input>    # options = enter
    //   <PS4 button>:<player> = ...                          # another player
    // Keyboard keys are per player (Player 1 lines have no ":n" suffix); controller buttons are
    // shared, since every controller connects as its own player.
    class ControlsForm : Form
    {
        /// <summary>
        /// Each row holds the output name written in the file, the label, the default key, the
        /// default alternate key and the default controller input. A null fifth entry marks a stick
        /// direction, which gets no controller list. Row order sets both the display order and the
        /// order lines are written.
        /// </summary>
        static readonly string[][] Defaults = {
            new[] { "cross",    "✕ Cross",     "kp2", "n",    "cross" },
            new[] { "circle",   "○ Circle",    "kp6", "b",    "circle" },
            new[] { "square",   "□ Square",    "kp4", "v",    "square" },
            new[] { "triangle", "△ Triangle",  "kp8", "c",    "triangle" },
            new[] { "l1",       "L1",          "q",   "",     "l1" },
            new[] { "r1",       "R1",          "u",   "",     "r1" },
            new[] { "l2",       "L2",          "e",   "",     "l2" },
            new[] { "r2",       "R2",          "o",   "",     "r2" },
            new[] { "l3",       "L3",          "x",   "",     "l3" },
            new[] { "r3",       "R3",          "m",   "",     "r3" },
            new[] { "options",  "OPTIONS",     "enter", "",   "options" },
            new[] { "touchpad_center", "Touchpad", "space","","back" },
            new[] { "pad_up",   "D-pad Up",    "up",  "",     "pad_up" },
            new[] { "pad_down", "D-pad Down",  "down","",     "pad_down" },
            new[] { "pad_left", "D-pad Left",  "left","",     "pad_left" },
            new[] { "pad_right","D-pad Right", "right","",    "pad_right" },
            // Analog stick directions only get keyboard keys; a controller's sticks always
            // move the sticks.
            new[] { "axis_left_y_minus",  "Left stick Up",    "w", "", null },
            new[] { "axis_left_y_plus",   "Left stick Down",  "s", "", null },
            new[] { "axis_left_x_minus",  "Left stick Left",  "a", "", null },
            new[] { "axis_left_x_plus",   "Left stick Right", "d", "", null },
            new[] { "axis_right_y_minus", "Right stick Up",   "i", "", null },
            new[] { "axis_right_y_plus",  "Right stick Down", "k", "", null },
            new[] { "axis_right_x_minus", "Right stick Left", "j", "", null },
            new[] { "axis_right_x_plus",  "Right stick Right","l", "", null },
        };

        // Controller inputs the "Controller" column can be bound to. Shared by every player's
        // pad. e.g. Xbox 360 A = cross.
        static readonly string[] PadInputs = {
            "(none)", "cross", "circle", "square", "triangle",
            "l1", "r1", "l2", "r2", "l3", "r3",
            "options", "back", "pad_up", "pad_down", "pad_left", "pad_right",
        };
        /// <summary>
        /// Parallel to PadInputs: combo index i shows PadNames[i] and stands for PadInputs[i], so
        /// both arrays must keep the same length and order.
        /// </summary>
        static readonly string[] PadNames = {
            "(none)", "A / ✕", "B / ○", "X / □", "Y / △",
            "LB / L1", "RB / R1", "LT / L2", "RT / R2", "Left stick press / L3",
            "Right stick press / R3", "Start / OPTIONS", "Back / View / Touchpad",
            "D-pad Up", "D-pad Down", "D-pad Left", "D-pad Right",
        };
        // Inputs recognised as controller bindings (vs. keyboard keys) when reading the file.
        static readonly HashSet<string> PadInputSet = new HashSet<string>(
            PadInputs.Skip(1).Concat(new[] { "axis_left_x", "axis_left_y", "axis_right_x",
                "axis_right_y", "share", "touchpad_left", "touchpad_right", "touchpad_center",
                "lpaddle_high", "lpaddle_low", "rpaddle_high", "rpaddle_low" }));

        /// <summary>
        /// One row of the editor: its defaults, its current bindings and the controls that show
        /// them.
        /// </summary>
        class Action
        {
            /// <summary>
            /// Output is the left-hand name in the file and Name is the label shown; the Def fields
            /// come from Defaults.
            /// </summary>
            public string Name, Output, DefKey1, DefKey2, DefPad;
            /// <summary>
            /// Always four entries whatever maxPlayers is, so a file suffix of 1 to 4 always has a
            /// slot.
            /// </summary>
            public string[] Key1 = new string[4], Key2 = new string[4];   // per player: index = player - 1
            /// <summary>
            /// An empty string writes no controller line. After SetDefaults, stick rows hold null
            /// here because their DefPad is null.
            /// </summary>
            public string Pad;
            public Button BtnKey1, BtnKey2;
            /// <summary>
            /// Null for stick rows.
            /// </summary>
            public ComboBox CbPad;
        }
        /// <summary>
        /// Kept in Defaults order, which ShowValues and Save iterate.
        /// </summary>
        readonly List<Action> actions = new List<Action>();
        /// <summary>
        /// Trimmed file lines that Save appends unchanged after its own output.
        /// </summary>
        readonly List<string> keepLines = new List<string>();
        readonly string path;
        /// <summary>
        /// Clamped to 1..4; for example, 0 becomes 1 and 6 becomes 4.
        /// </summary>
        readonly int maxPlayers;
        /// <summary>
        /// Zero-based index into Key1/Key2 used by SetKey and ShowValues. It stays 0 when there is
        /// only one player.
        /// </summary>
        int player;
        /// <summary>
        /// Created only when maxPlayers &gt; 1.
        /// </summary>
        ComboBox cbPlayer;

        /// <summary>
        /// Used by Down to tell right from left modifier keys.
        /// </summary>
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);

        public ControlsForm(string inputConfigPath, string gameTitle, int players)
        {
            path = inputConfigPath;
            maxPlayers = Math.Max(1, Math.Min(4, players));

            Text = "Controls - " + gameTitle;
            Theme.Apply(this);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 640);
            KeyPreview = true;
            ShowIcon = false;

            Controls.Add(new Label { Text = "Controls", Font = Theme.TitleFont, ForeColor = Theme.Text, Location = new Point(16, 10), AutoSize = true });
            hint = new Label
            {
                Text = "Click a keyboard box and press a key (right-click clears it). Pick controller buttons from the lists.\n" +
                       "Analog sticks on a controller always move the sticks.",
                ForeColor = Theme.Dim, Font = Theme.Small,
                Location = new Point(18, 50), Size = new Size(610, 34),
            };
            Controls.Add(hint);

            // With a single player there is no picker, so player stays 0 and the shorter hint
            // stays.
            if (maxPlayers > 1)
            {
                hint.Text = "Keyboard keys are set per player (choose the player on the right). Controller buttons apply to every\n" +
                            "controller, and each controller is its own player. Click a box and press a key; right-click clears it.";
                Theme.Label(this, "Keyboard keys for", 330, 14, 120).ForeColor = Theme.Text;
                cbPlayer = Theme.Combo(this, 452, 16, 172, Enumerable.Range(1, maxPlayers).Select(i => "Player " + i).ToArray());
                cbPlayer.SelectedIndex = 0;
                cbPlayer.SelectedIndexChanged += (s, e) =>
                {
                    StopCapture();                // rebinding a key mid-capture belongs to the previous player
                    player = cbPlayer.SelectedIndex;
                    ShowValues();
                };
            }

            var header = new Panel { Location = new Point(16, 88), Size = new Size(608, 24), BackColor = Theme.Back };
            Controls.Add(header);
            // The x positions line up with the row controls: key boxes at 166 and 286, combo at
            // 406.
            var cols = new[] {
                Tuple.Create("PS4 button", 8),
                Tuple.Create("Keyboard", 170),
                Tuple.Create("Keyboard (alt.)", 290),
                Tuple.Create(maxPlayers > 1 ? "Controller (all)" : "Controller", 410),
            };
            foreach (var c in cols)
                header.Controls.Add(new Label { Text = c.Item1, ForeColor = Theme.Accent, Font = Theme.SectionFont, Location = new Point(c.Item2, 2), AutoSize = true });

            var list = new Panel { Location = new Point(16, 114), Size = new Size(608, 460), AutoScroll = true, BackColor = Theme.Panel };
            list.Paint += (s, e) => { using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, list.Width - 1, list.Height - 1); };
            Controls.Add(list);

            // Rows are 34 pixels apart starting at y = 8. The list panel scrolls to show rows
            // below its 460-pixel height.
            int row = 8;
            foreach (var d in Defaults)
            {
                var a = new Action { Output = d[0], Name = d[1], DefKey1 = d[2], DefKey2 = d[3], DefPad = d[4] };
                actions.Add(a);
                list.Controls.Add(new Label { Text = a.Name, ForeColor = Theme.Text, Location = new Point(8, row + 5), Size = new Size(155, 20) });
                a.BtnKey1 = KeyButton(list, a, 1, 166, row);
                a.BtnKey2 = KeyButton(list, a, 2, 286, row);
                if (a.DefPad != null)
                {
                    a.CbPad = Theme.Combo(list, 406, row + 1, 175, PadNames);
                    // A choice is kept at once, so the next redraw (a key box clicked, another
                    // player chosen) shows it instead of the value loaded before. Index 0
                    // ("(none)") becomes "", which writes no line, unless the file's input is one the
                    // list lacks (share, a paddle): that one is kept until another is chosen.
                    a.CbPad.SelectedIndexChanged += (s, e) =>
                    {
                        if (a.CbPad.SelectedIndex > 0) a.Pad = PadInputs[a.CbPad.SelectedIndex];
                        else if (Array.IndexOf(PadInputs, a.Pad) > 0) a.Pad = "";
                    };
                }
                else
                    list.Controls.Add(new Label { Text = "analog stick", ForeColor = Theme.Dim, Font = Theme.Small, Location = new Point(410, row + 6), AutoSize = true });
                row += 34;
            }

            var reset = Theme.Button(this, "Reset to defaults", 16, 590, 150, 32, false);
            // Only the in-memory bindings change, for every player and the controller; nothing is
            // written until Save.
            reset.Click += (s, e) => { StopCapture(); SetDefaults(); ShowValues(); };
            var cancel = Theme.Button(this, "Cancel", 404, 590, 100, 32, false);
            cancel.Click += (s, e) => Close();
            var save = Theme.Button(this, "Save", 512, 590, 112, 32, true);
            // On failure Save shows the error in hint, and the dialog stays open.
            save.Click += (s, e) => { if (Save()) { DialogResult = DialogResult.OK; Close(); } };

            // Runs after the rows exist, because ShowValues writes into each row's controls.
            LoadBindings();
            ShowValues();
        }

        /// <summary>
        /// A field so that Save can report errors in it.
        /// </summary>
        Label hint;

        /// <summary>
        /// Slot 1 or 2 selects Key1 or Key2 of the current player. A left click starts a capture,
        /// and a right click clears the slot.
        /// </summary>
        Button KeyButton(Control parent, Action a, int slot, int x, int y)
        {
            var b = Theme.Button(parent, "", x, y, 112, 28, false);
            // The right button is handled on MouseUp because Button.Click is raised only for the
            // left button.
            b.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) { SetKey(a, slot, ""); StopCapture(); } };
            b.Click += (s, e) =>
            {
                // Ends any other capture first, so only one box is ever highlighted.
                StopCapture();
                capturing = b; capturingAction = a; capturingSlot = slot;
                b.Text = "press a key...";
                b.BackColor = Theme.AccentDark;
            };
            return b;
        }

        /// <summary>
        /// While this is non-null, ProcessCmdKey consumes the next key for capturingAction and
        /// capturingSlot.
        /// </summary>
        Button capturing;
        Action capturingAction;
        int capturingSlot;

        /// <summary>
        /// Restores the box colour and redraws, so the box shows its binding instead of the prompt.
        /// capturingAction and capturingSlot are left as they were but are unused once capturing is
        /// null.
        /// </summary>
        void StopCapture()
        {
            if (capturing != null) capturing.BackColor = Theme.Field;
            capturing = null;
            ShowValues();
        }

        void SetKey(Action a, int slot, string key)
        {
            if (slot == 1) a.Key1[player] = key; else a.Key2[player] = key;
        }

        /// <summary>
        /// Player 1 gets the default keys and players 2 to 4 get none. The controller input returns
        /// to its default, which is null for stick rows.
        /// </summary>
        void SetDefaults()
        {
            foreach (var a in actions)
            {
                for (int p = 0; p < 4; p++)
                {
                    a.Key1[p] = p == 0 ? a.DefKey1 : "";
                    a.Key2[p] = p == 0 ? a.DefKey2 : "";
                }
                a.Pad = a.DefPad;
            }
        }

        /// <summary>
        /// While capturing, every key is consumed. Escape and keys KeyName cannot name end the
        /// capture without any change. A named key is first removed from every action, slot and
        /// player, so binding W for player 2 also clears player 1's default Left stick Up.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (capturing != null)
            {
                // Masking with Keys.KeyCode drops modifier flags, so Shift+A gives "a".
                var key = KeyName(keyData & Keys.KeyCode);
                if ((keyData & Keys.KeyCode) == Keys.Escape) { StopCapture(); return true; }
                if (key != null)
                {
                    // A key can only be bound to one control at a time: move it.
                    foreach (var a in actions)
                        for (int p = 0; p < 4; p++)
                        {
                            if (a.Key1[p] == key) a.Key1[p] = "";
                            if (a.Key2[p] == key) a.Key2[p] = "";
                        }
                    SetKey(capturingAction, capturingSlot, key);
                }
                StopCapture();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The high bit of GetAsyncKeyState is set while the key is held down.
        /// </summary>
        static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        /// <summary>
        /// Returns the config file's name for a key, or null if there is none. The ranges use
        /// offsets: F5 becomes "f5" and NumPad7 becomes "kp7".
        /// </summary>
        static string KeyName(Keys k)
        {
            if (k >= Keys.A && k <= Keys.Z) return ((char)('a' + (k - Keys.A))).ToString();
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
            if (k >= Keys.F1 && k <= Keys.F12) return "f" + (1 + (k - Keys.F1));
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "kp" + (k - Keys.NumPad0);
            switch (k)
            {
                case Keys.Return:    return "enter";
                case Keys.Space:     return "space";
                case Keys.Tab:       return "tab";
                case Keys.Back:      return "backspace";
                case Keys.Delete:    return "delete";
                case Keys.Insert:    return "insert";
                case Keys.Home:      return "home";
                case Keys.End:       return "end";
                case Keys.PageUp:    return "pgup";
                case Keys.PageDown:  return "pgdown";
                case Keys.Up:        return "up";
                case Keys.Down:      return "down";
                case Keys.Left:      return "left";
                case Keys.Right:     return "right";
                // Shift, Ctrl and Alt arrive as generic codes, so the side is chosen by checking
                // whether the right-hand key is held; otherwise the left is assumed.
                case Keys.ShiftKey:  return Down((int)Keys.RShiftKey) ? "rshift" : "lshift";
                case Keys.ControlKey:return Down((int)Keys.RControlKey) ? "rctrl" : "lctrl";
                case Keys.Menu:      return Down((int)Keys.RMenu) ? "ralt" : "lalt";
                case Keys.CapsLock:  return "capslock";
                case Keys.Decimal:   return "kpperiod";
                case Keys.Divide:    return "kpslash";
                case Keys.Multiply:  return "kpasterisk";
                case Keys.Subtract:  return "kpminus";
                case Keys.Add:       return "kpplus";
                case Keys.Oemtilde:  return "grave";
                case Keys.OemMinus:  return "minus";
                case Keys.Oemplus:   return "equals";
                case Keys.OemOpenBrackets: return "lbracket";
                case Keys.OemCloseBrackets: return "rbracket";
                case Keys.OemPipe:   return "backslash";
                case Keys.OemSemicolon: return "semicolon";
                case Keys.OemQuotes: return "apostrophe";
                case Keys.Oemcomma:  return "comma";
                case Keys.OemPeriod: return "period";
                case Keys.OemQuestion:return "slash";
                default:             return null;
            }
        }

        /// <summary>
        /// Display text for a key. For example, "" becomes "-", "kp2" becomes "Num 2", "w" becomes
        /// "W", and "pgup" becomes "Pgup".
        /// </summary>
        static string Pretty(string key)
        {
            if (string.IsNullOrEmpty(key)) return "-";
            if (key.StartsWith("kp") && key.Length == 3) return "Num " + key.Substring(2);
            if (key.Length == 1) return key.ToUpperInvariant();
            return char.ToUpperInvariant(key[0]) + key.Substring(1);
        }

        void ShowValues()
        {
            foreach (var a in actions)
            {
                // The box being captured keeps its "press a key..." prompt.
                if (a.BtnKey1 != capturing) a.BtnKey1.Text = Pretty(a.Key1[player]);
                if (a.BtnKey2 != capturing) a.BtnKey2.Text = Pretty(a.Key2[player]);
                if (a.CbPad != null)
                {
                    // A controller input that is not in PadInputs is shown as "(none)" and still saved.
                    int i = Array.IndexOf(PadInputs, string.IsNullOrEmpty(a.Pad) ? "(none)" : a.Pad);
                    // Setting SelectedIndex raises the combo handler. For an input missing from
                    // PadInputs, such as "share", index 0 leaves Pad unchanged, because that
                    // handler only clears inputs found in the list.
                    a.CbPad.SelectedIndex = i >= 0 ? i : 0;
                }
            }
        }

        // --- Load / save ---

        void LoadBindings()
        {
            // Defaults first, so a missing file or an output with no lines keeps its defaults.
            SetDefaults();
            if (!File.Exists(path)) return;

            // Holds "output:slot" tags for rows already reset by the file, plus "output:pad" once
            // a controller line is seen. The first line for a row and player replaces its defaults
            // instead of adding to them. For example, "cross = z" then "cross = x" clears kp2 and
            // n, then sets z and x.
            var filled = new HashSet<string>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Comment lines are not kept; Save writes its own headers.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var output = line.Substring(0, eq).Trim();
                var input = line.Substring(eq + 1).Trim();

                // "cross:2 = ..." binds player 2's; everything else applies to player 1.
                int slot = 0;
                int colon = output.IndexOf(':');
                // A colon at position 0 is not treated as a suffix. A bad suffix such as "cross:7"
                // is kept verbatim.
                if (colon > 0)
                {
                    int p;
                    if (!int.TryParse(output.Substring(colon + 1).Trim(), out p) || p < 1 || p > 4)
                    { keepLines.Add(line); continue; }
                    slot = p - 1;
                    output = output.Substring(0, colon).Trim();
                }

                var action = actions.FirstOrDefault(x => x.Output == output);
                // Any input containing a colon counts as a controller input; the keyboard names
                // from KeyName never contain one.
                bool isPad = PadInputSet.Contains(input) || input.Contains(":");
                // Outputs with no row, such as analog_deadzone, are kept. Stick outputs with no
                // row, such as axis_left_x, are kept only if their input is a controller input or
                // the name has "deadzone".
                if (action == null)
                {
                    // Keep sensitivity tweaks and anything else we do not surface here.
                    bool stickOutput = output.StartsWith("axis_left_") || output.StartsWith("axis_right_");
                    if (!stickOutput || output.Contains("deadzone")) keepLines.Add(line);
                    else if (isPad) keepLines.Add(line);   // drop legacy keyboard stick bindings
                    continue;
                }
                // Lines for players beyond the count, controller lines with a player suffix and
                // controller lines on stick directions are kept verbatim.
                if (isPad && colon > 0 || (slot >= maxPlayers || (isPad && action.DefPad == null)))
                { keepLines.Add(line); continue; }

                // For example, "cross:1" for player 2's Cross.
                string tag = output + ":" + slot;
                if (!filled.Contains(tag))
                {
                    action.Key1[slot] = "";
                    action.Key2[slot] = "";
                    // Controller buttons are global: the first pad line decides them for
                    // every player.
                    if (slot == 0 && action.DefPad != null && !filled.Contains(output + ":pad"))
                        action.Pad = "";
                    filled.Add(tag);
                }
                // A third keyboard line for the same row and player is ignored, because both slots
                // are already full.
                if (isPad) { action.Pad = input; filled.Add(output + ":pad"); }
                else if (string.IsNullOrEmpty(action.Key1[slot])) action.Key1[slot] = input;
                else if (string.IsNullOrEmpty(action.Key2[slot])) action.Key2[slot] = input;
            }
        }

        /// <summary>Writes the current bindings without asking, and reports success.</summary>
        public bool SaveNow() { return Save(); }

        bool Save()
        {
            // Rebuilds the whole file in this order: keyboard blocks for each player up to
            // maxPlayers, then the controller block, the four whole-axis lines, the kept lines and
            // default dead-zones.
            var lines = new List<string>
            {
                "# Written by the KAMEN RIDER PC launcher (Controls). Format: <PS4 button> = <key or controller input>",
                "",
                "# Keyboard",
            };
            for (int p = 0; p < maxPlayers; p++)
            {
                if (p > 0) { lines.Add(""); lines.Add("# Keyboard - player " + (p + 1)); }
                // Player 1 gets no suffix; player 2 writes lines such as "cross:2 = z".
                var tag = p == 0 ? "" : ":" + (p + 1);
                foreach (var a in actions)
                {
                    if (!string.IsNullOrEmpty(a.Key1[p])) lines.Add(a.Output + tag + " = " + a.Key1[p]);
                    if (!string.IsNullOrEmpty(a.Key2[p])) lines.Add(a.Output + tag + " = " + a.Key2[p]);
                }
            }
            lines.Add("");
            lines.Add("# Controller");
            // Stick rows are skipped through their null DefPad.
            foreach (var a in actions)
                if (a.DefPad != null && !string.IsNullOrEmpty(a.Pad))   // global: no ":n" suffix
                    lines.Add(a.Output + " = " + a.Pad);

            // Compared as exact trimmed text against the kept lines, so a kept copy is not written
            // twice.
            foreach (var keep in new[] { "axis_left_x = axis_left_x", "axis_left_y = axis_left_y",
                                         "axis_right_x = axis_right_x", "axis_right_y = axis_right_y" })
                if (!keepLines.Contains(keep)) lines.Add(keep);
            lines.Add("");
            // Kept lines are appended in the order they were read.
            lines.AddRange(keepLines);

            // Keep the joystick dead-zone.
            if (!keepLines.Any(l => l.StartsWith("analog_deadzone")))
            {
                // Added only when no kept line starts with analog_deadzone.
                lines.Add("analog_deadzone = leftjoystick, 5, 127");
                lines.Add("analog_deadzone = rightjoystick, 5, 127");
            }

            try
            {
                // Creates the folder if it is missing. Any exception is reported below instead of
                // being thrown.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines.ToArray());
                return true;
            }
            catch (Exception e)
            {
                // The hint label switches to the error colour, and returning false keeps the
                // dialog open.
                hint.ForeColor = Theme.Error;
                hint.Text = "Could not save: " + e.Message;
                return false;
            }
        }
    }
}
