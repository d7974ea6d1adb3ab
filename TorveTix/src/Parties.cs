/*
 * Holds the parties fetched for the arena and turns each party's raw players string into a list of
 * names.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorveTix;

public class Parties
{
    public List<Party> parties = new List<Party>();

    /// <summary>
    /// Deserialize the players names 
    /// </summary>
    public void UpdatePlayerList()
    {
        foreach (Party party in parties)
        {
            party.SetPlayerList();
        }
    }
}

public class Party
{
    public int partyID;
    public string? partyName;
    public string? arenaName;
    public string? players;
    public List<string> playerList = new List<string>();

    /// <summary>
    /// Deserialize the players names 
    /// </summary>
    public void SetPlayerList()
    {
        string pattern = @"\[([^\[\]]+)\]";
        // Each bracketed run without nested brackets becomes one name, e.g. "[Ann][Bob]" gives Ann
        // and then Bob. Names are appended to playerList without clearing it, so calling this
        // twice lists them twice.
        MatchCollection matches = Regex.Matches(players, pattern);
        foreach (Match match in matches)
        {
            playerList.Add(match.Groups[1].Value);
        }
    }
}
