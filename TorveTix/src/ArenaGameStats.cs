/*
 * Shared holders for the current game's statistics and for a list of strings.
 */
using System.Collections.Generic;

namespace TorveTix
{
    /// <summary>
    /// The statistics of the game being played, by team and by player.
    /// </summary>
    public class ArenaGameStats
    {
        public string gameName;
        public int currentRound;
        public string currentMap;
        /// <summary>
        /// Both dictionaries are keyed by string. Each ArenaStats keeps strings, ints and floats in
        /// separate dictionaries, so every stat keeps its type.
        /// </summary>
        public Dictionary<string, ArenaStats> TeamStats = new Dictionary<string, ArenaStats>();
        public Dictionary<string, ArenaStats> PlayersStats = new Dictionary<string, ArenaStats>();
    }

    public class ArenaStats
    {
        public Dictionary<string, string> stringStats = new Dictionary<string, string>();
        public Dictionary<string, int> intStats = new Dictionary<string, int>();
        public Dictionary<string, float> floatStats = new Dictionary<string, float>();
    }

    public static class ArenaUDPMessaging
    {
        /// <summary>
        /// One instance for the whole process, which any code can read or replace.
        /// </summary>
        public static ArenaGameStats ArenaGameStats = new ArenaGameStats();
    }

    public static class GameSettings
    {
        public static List<string> savedMapList = new List<string>();
    }
}
