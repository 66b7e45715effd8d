using System;
using GameStruct;

namespace TordeTec
{
    /// <summary>One line of the game log (GameLog): its category, text, colour and time.</summary>
    public class GameLogEntry
    {
        public GameLogCategory Category;
        public string Message;
        /// <summary>Index into GameLogUI's grade colours; -1 uses the category colour.</summary>
        public int ColorIdx = -1;
        public DateTime Time;
    }
}
