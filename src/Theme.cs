using System.Drawing;
using System.Windows.Forms;

namespace KmohLauncher {
    // The dark look shared by the three forms, and helpers that make a styled control, add it to
    // its parent and return it.
    internal static class Theme {
        public static readonly Color Back = Color.FromArgb(22, 22, 26);
        public static readonly Color Panel = Color.FromArgb(32, 32, 38);
        public static readonly Color Field = Color.FromArgb(46, 46, 54);
        public static readonly Color Border = Color.FromArgb(68, 68, 78);
        public static readonly Color Text = Color.FromArgb(236, 236, 240);
        public static readonly Color Dim = Color.FromArgb(150, 150, 162);
        public static readonly Color Accent = Color.FromArgb(214, 38, 50);
        public static readonly Color AccentDark = Color.FromArgb(120, 24, 32);
        public static readonly Color Error = Color.FromArgb(255, 108, 108);

        /// <summary>
        /// These fonts are static and shared by every control that uses them, so no control may
        /// dispose one.
        /// </summary>
        public static readonly Font TitleFont = new Font("Segoe UI", 18f, FontStyle.Bold);
        public static readonly Font SectionFont = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        public static readonly Font Body = new Font("Segoe UI", 9f);
        public static readonly Font Small = new Font("Segoe UI", 8f);

        /// <summary>
        /// This sets only form-level colours and font. The helpers below set each control's own
        /// colours explicitly.
        /// </summary>
        public static void Apply(Form form) {
            form.BackColor = Back;
            form.ForeColor = Text;
            form.Font = Body;
        }

        public static Label Label(Control parent, string text, int x, int y, int width) {
            // The height is fixed at 24 px and the text is centred vertically within it. Only the
            // width comes from the caller.
            Label l = new Label { Text = text, ForeColor = Dim, BackColor = Color.Transparent, Location = new Point(x, y),
                                  Size = new Size(width, 24), TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(l);
            return l;
        }

        public static TextBox TextBox(Control parent, int x, int y, int width) {
            TextBox t = new TextBox { Location = new Point(x, y), Width = width, BackColor = Field, ForeColor = Text,
                                      BorderStyle = BorderStyle.FixedSingle };
            parent.Controls.Add(t);
            return t;
        }

        public static ComboBox Combo(Control parent, int x, int y, int width, string[] items) {
            // DropDownList allows only listed items. Nothing is selected here, so SelectedIndex
            // stays -1 until the caller sets it.
            ComboBox c = new ComboBox { Location = new Point(x, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList,
                                        FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Text };
            c.Items.AddRange(items);
            parent.Controls.Add(c);
            return c;
        }

        public static CheckBox Check(Control parent, string text, int x, int y) {
            CheckBox c = new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Text,
                                        BackColor = Color.Transparent };
            parent.Controls.Add(c);
            return c;
        }

        // A plain button has the Field background, which ControlsForm.StopCapture sets back.
        public static Button Button(Control parent, string text, int x, int y, int width, int height, bool primary = false) {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, height), FlatStyle = FlatStyle.Flat,
                                    BackColor = primary ? Accent : Field, ForeColor = Text, Cursor = Cursors.Hand,
                                    Font = primary ? SectionFont : Body };
            // The border colour only applies because FlatStyle is Flat.
            b.FlatAppearance.BorderColor = primary ? Accent : Border;
            parent.Controls.Add(b);
            return b;
        }

        // The title at (x, y) and, 22 px below it, a bordered panel of width x height, which is
        // returned. The border is drawn at the panel's current size, so it follows a resize.
        public static Panel Section(Control parent, string title, int x, int y, int width, int height) {
            parent.Controls.Add(new Label { Text = title, Font = SectionFont, ForeColor = Accent, BackColor = Color.Transparent,
                                            Location = new Point(x, y), AutoSize = true });
            // The panel starts 22 px lower so the section title above it keeps its own line.
            Panel p = new Panel { Location = new Point(x, y + 22), Size = new Size(width, height), BackColor = Panel };
            // DrawRectangle with a one-pixel pen covers one pixel past the size it is given, hence
            // the minus one. For a 300 x 100 panel the border runs from (0, 0) to (299, 99).
            // Drawing at full size would clip the right and bottom edges.
            p.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen pen = new Pen(Border)) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            parent.Controls.Add(p);
            return p;
        }
    }
}
