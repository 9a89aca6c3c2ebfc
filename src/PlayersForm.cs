/*
 * Edits four player names for one game. The boxes start from the names passed in. Save writes each
 * trimmed name into Names, uses "Player n" for blank ones, and closes with OK. When the dialog is
 * cancelled, Names is never filled and keeps its null entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KmohLauncher
{
    // Per-game player names for multiplayer.
    class PlayersForm : Form
    {
        readonly TextBox[] boxes = new TextBox[4];
        /// <summary>
        /// Filled only by Save; read by the caller after an OK result.
        /// </summary>
        public readonly string[] Names = new string[4];

        /// <summary>
        /// Indexes 0 to 3 of names are read, and null entries show as empty boxes.
        /// </summary>
        public PlayersForm(string gameTitle, string[] names)
        {
            Text = "Players - " + gameTitle;
            Theme.Apply(this);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 362);
            ShowIcon = false;

            Controls.Add(new Label { Text = "Players", Font = Theme.TitleFont, ForeColor = Theme.Text, Location = new Point(16, 10), AutoSize = true });

            var group = Theme.Section(this, "Names", 16, 52, 428, 160);
            for (int p = 0; p < 4; p++)
            {
                Theme.Label(group, "Player " + (p + 1), 12, 10 + p * 36, 80);
                boxes[p] = Theme.TextBox(group, 100, 10 + p * 36, 312);
                // Limits typed names to 16 characters.
                boxes[p].MaxLength = 16;
                boxes[p].Text = names[p] ?? "";
            }
            Controls.Add(new Label
            {
                Text = "• Controllers join as Player 1-4 in the order they are connected.\n" +
                       "• \"Players at start\" lets players without a controller join with the keyboard;\n" +
                       "   set their keys in Controls... (choose the player there).\n" +
                       "• In game: F5 adds a player, F4 removes the last one.",
                ForeColor = Theme.Dim, Font = Theme.Small,
                Location = new Point(18, 244), Size = new Size(430, 62),
            });

            var cancel = Theme.Button(this, "Cancel", 224, 320, 100, 30, false);
            cancel.Click += (s, e) => Close();
            var save = Theme.Button(this, "Save", 332, 320, 112, 30, true);
            save.Click += (s, e) =>
            {
                for (int p = 0; p < 4; p++)
                {
                    var t = boxes[p].Text.Trim();
                    // For example, a box containing only spaces in row 3 gives "Player 3".
                    Names[p] = t.Length > 0 ? t : "Player " + (p + 1);
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            // Enter saves and Esc cancels.
            AcceptButton = save;
            CancelButton = cancel;
        }
    }
}
