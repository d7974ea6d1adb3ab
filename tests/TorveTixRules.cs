/*
 * Pins the rules for parsing party names, building round summaries, scoring team wins and merging
 * stat dictionaries. The helpers build ArenaStats objects and install a whole game in the static
 * ArenaUDPMessaging.ArenaGameStats, which the ArenaAppManager calls then read, so each test calls
 * SetGame before anything it checks. Because that state is static, the class sits in the
 * "TorveTix" xUnit collection, so its tests never run in parallel with the others in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TorveTix.Tests
{
    /// <summary>The rules that the groups and the statistics upload rest on.</summary>
    [Collection("TorveTix")]
    public class TorveTixRules
    {
        /// <summary>
        /// Deaths, shots, headshots and damage are fixed, so players in a test differ only by name,
        /// team and kills.
        /// </summary>
        static ArenaStats Player(string name, string team, int kills)
        {
            var stats = new ArenaStats();
            stats.stringStats["arenaPlayerName"] = name;
            stats.stringStats["team"] = team;
            stats.intStats["kills"] = kills;
            stats.intStats["deaths"] = 1;
            stats.intStats["totalShotsFired"] = 10;
            stats.intStats["headshotHits"] = 2;
            stats.floatStats["damageGiven"] = 50.5f;
            return stats;
        }

        static ArenaStats TeamScore(string team, int score)
        {
            var stats = new ArenaStats();
            // The key is the team name plus a suffix, so "red" gives "redTeamVictoryScore".
            stats.intStats[team + "TeamVictoryScore"] = score;
            return stats;
        }

        /// <summary>
        /// A null redScore leaves TeamStats empty, which is the no-scores case. blueScore is read
        /// only when redScore has a value, and passing red without blue throws from .Value.
        /// </summary>
        internal static void SetGame(string gameName, int? redScore, int? blueScore, params ArenaStats[] players)
        {
            var game = new ArenaGameStats { gameName = gameName, currentRound = 2, currentMap = "Canyon" };
            if (redScore.HasValue)
            {
                game.TeamStats["red"] = TeamScore("red", redScore.Value);
                game.TeamStats["blue"] = TeamScore("blue", blueScore.Value);
            }
            for (int i = 0; i < players.Length; i++)
            {
                // Players are keyed p0, p1 and so on, in argument order.
                game.PlayersStats["p" + i] = players[i];
            }
            // This replaces the whole game, so no state is left over from an earlier test.
            ArenaUDPMessaging.ArenaGameStats = game;
        }

        [Fact]
        public void SetPlayerListReadsBracketedNamesAndAppends()
        {
            // The empty brackets "[]" add no entry.
            var party = new Party { players = "[Ann][Bob Lee][]" };
            party.SetPlayerList();
            Assert.Equal(new[] { "Ann", "Bob Lee" }, party.playerList);

            // The second call appends to the list rather than replacing it.
            party.players = "[Cy]";
            party.SetPlayerList();
            Assert.Equal(new[] { "Ann", "Bob Lee", "Cy" }, party.playerList);
        }

        [Fact]
        public void RoundWithTeamScoresGivesScoreRostersAndTeamResults()
        {
            SetGame("Versus", 3, 1, Player("Ann", "red", 1), Player("Bob", "blue", 9), Player("Cy", "red", 0));

            ArenaAppManager.SetRoundInfo();

            RoundInfo round = ArenaAppManager.roundInfo;
            Assert.Equal("3-1", round.score);
            Assert.Equal(2, round.roundnumber);
            Assert.Equal("Canyon", round.map);
            // Red won 3-1, so Ann and Cy get 1 and Bob, on blue, gets 0.
            Assert.Equal(new[] { 1, 0, 1 }, round.playerinfo.Select(p => p.result));
            Assert.Equal(9, round.playerinfo[1].kills);
            // Names are joined with a trailing comma, and a team with no players gives "No
            // Player".
            Assert.Equal("Ann,Cy,", ArenaAppManager.GetTeamPlayer("red"));
            Assert.Equal("Bob,", ArenaAppManager.GetTeamPlayer("blue"));
            Assert.Equal("No Player", ArenaAppManager.GetTeamPlayer("green"));

            // A second call still leaves three entries, so the list is rebuilt rather than added
            // to.
            ArenaAppManager.SetRoundInfo();
            Assert.Equal(3, round.playerinfo.Count);
        }

        [Fact]
        public void RoundWithoutTeamScoresIsWonByTheMostKillsTiesIncluded()
        {
            SetGame("Versus", null, null, Player("Ann", "red", 5), Player("Bob", "blue", 5), Player("Cy", "red", 2));

            ArenaAppManager.SetRoundInfo();

            Assert.Equal("No scores", ArenaAppManager.roundInfo.score);
            // Ann and Bob tie on 5 kills and both get 1, while Cy with 2 kills gets 0.
            Assert.Equal(new[] { 1, 1, 0 }, ArenaAppManager.roundInfo.playerinfo.Select(p => p.result));
        }

        [Fact]
        public void WinningTeamGivesTiesToBlueAndMinusOneToOtherTeams()
        {
            // A 2-2 tie counts as a win for blue, and a team that is not playing gets -1.
            SetGame("Versus", 2, 2);
            Assert.Equal(0, ArenaAppManager.WinningTeam("red"));
            Assert.Equal(1, ArenaAppManager.WinningTeam("blue"));
            Assert.Equal(-1, ArenaAppManager.WinningTeam("green"));

            SetGame("Versus", 4, 2);
            Assert.Equal(1, ArenaAppManager.WinningTeam("red"));
            Assert.Equal(0, ArenaAppManager.WinningTeam("blue"));
        }

        [Fact]
        public void MergeJoinsTheThreeDictionariesAndRefusesARepeatedKey()
        {
            var merged = ArenaAppManager.Merge(new Dictionary<string, string> { ["team"] = "red" }, new Dictionary<string, int> { ["kills"] = 3 }, new Dictionary<string, float> { ["damage"] = 1.5f });
            Assert.Equal(new Dictionary<string, object> { ["team"] = "red", ["kills"] = 3, ["damage"] = 1.5f }, merged);

            // "kills" appears in both the string and the int dictionary, so the merge throws.
            Assert.Throws<ArgumentException>(() => ArenaAppManager.Merge(new Dictionary<string, string> { ["kills"] = "x" }, new Dictionary<string, int> { ["kills"] = 3 }, new Dictionary<string, float>()));
        }
    }
}
