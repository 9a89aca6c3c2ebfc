using System.Drawing;

namespace KmohLauncher {
    // One game the launcher starts. MainForm.Games fills the fields, and Logo and WindowIcon once the
    // embedded art is loaded.
    internal class GameInfo {
        public string Key, TitleId, Title, Short, Players, Resource;
        public int MaxPlayers;
        public bool Native60;
        public string[] TitleWords;                     // lowercased words of the param.sfo title
        public Image Logo;
        public Icon WindowIcon;
    }
}
