/*
 * Wraps the launcher's calls to the online service: login, session counts, party actions, and
 * uploading match sessions and rounds, plus a check of game-to-launcher version compatibility.
 * Login fills StaticUserInfo, whose email, session key and arena name every later request body
 * reads, so login must succeed before the other calls are useful. Each network method builds a
 * fresh HttpClient per attempt and makes at most three attempts, stopping on the first success
 * status and only tracing or logging failures. Session upload first rebuilds the shared roundInfo
 * and sessionInfo objects from the live ArenaUDPMessaging stats, then posts the session and, only
 * after that succeeds, the round.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Reflection;
using SimpleJSON;
using TorveTix.Helpers;

namespace TorveTix
{
    static class ArenaAppManager
    {

        /// <summary>
        /// Holds the most recent party list; GetOnlinePartiesAsync replaces the whole object on
        /// success and leaves the previous one in place on failure.
        /// </summary>
        public static Parties onlineParties = new();

        /// <summary>
        /// Sends the credentials and, on a success status, turns the reply into UserInfo and stores
        /// it as the shared user state; nothing is returned, so callers see failure only through
        /// that state.
        /// </summary>
        public static async Task LoginOnlineAsync(string email, string password)
        {
            // The counter rises once per failed attempt, so the loop runs for 0, 1 and 2 and at
            // most three requests go out; after three failures it reaches 3 and the final check
            // reports exhaustion.
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new(new WinHttpHandler());
                httpClient.Timeout = TimeSpan.FromSeconds(10);


                // The JSON body is sent with a GET request.
                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(ConstLibrary.LOGIN_URL),
                    Content = new StringContent("{\"email\": " + JsonConvert.ToString(email) + ", \"password\" : " + JsonConvert.ToString(password) + "}"),
                };
                // The traced body masks the password, and later traces mask the hash, session key
                // and JSON, so secrets stay out of the trace output.
                Trace.WriteLine("-------------------------------");
                Trace.WriteLine(ConstLibrary.LOGIN_URL);
                Trace.WriteLine("{\"email\": \"" + email + "\", \"password\" : \"***\"}");
                Trace.WriteLine(request.ToString());
                Trace.WriteLine("-------------------------------");

                try
                {
                    Trace.WriteLine("------------------------------- Trying response");

                    var response = await httpClient.SendAsync(request);
                    string responseString = await response.Content.ReadAsStringAsync();
                    // Finding "success" in the body only adds a trace line; whether login counts
                    // as done is decided by the status code below.
                    if (responseString.Contains("success"))
                    {
                        Trace.WriteLine("-------------- Response string: ***");
                        Trace.WriteLine("Login Online Success ----------------------------");
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        // The reply is parsed with SimpleJSON and then printed back to text so
                        // Newtonsoft can bind it to UserInfo; a non-JSON body throws here and is
                        // handled as a failed attempt.
                        JSONNode json = JSON.Parse(responseString);
                        UserInfo userInfo = JsonConvert.DeserializeObject<UserInfo>(json.ToString());

                        Trace.WriteLine("User Info: ");
                        Trace.WriteLine("HashPassword: ***");
                        Trace.WriteLine("Email: " + userInfo.Email);
                        Trace.WriteLine("BubbleID: " + userInfo.BubbleID);
                        Trace.WriteLine("ArenaName: " + userInfo.ArenaName);
                        Trace.WriteLine("Subscription: " + userInfo.Subscription);
                        Trace.WriteLine($"IsValid: {userInfo.IsValid}");
                        Trace.WriteLine("UserStream: " + userInfo.UserStream);
                        Trace.WriteLine("SessionKey: ***");
                        Trace.WriteLine($"UserSignedUp: {userInfo.UserSignedUp}");
                        Trace.WriteLine("User Email: " + userInfo.Authentication.Email.Email);                   
                        Trace.WriteLine("-------------- JSON string: ***");
                        // User info must be stored before the logger starts, because the logger is
                        // named from StaticUserInfo.ArenaName, which this call fills.
                        StaticUserInfo.SetStaticUserInfo(userInfo);
                        Logging.InitializeLogger(StaticUserInfo.ArenaName);
                        Trace.WriteLine(" ----- Login Online Success ----");

                        break;//Exit the loop after a successful request
                    }else
                    {
                        Trace.WriteLine(responseString);
                        Logging.LogBubbleException("login bubble error : " + responseString);
                        // Each failed attempt clears the stored email, so a failed login leaves no
                        // email behind for the session requests that read it.
                        StaticUserInfo.Email = null;
                        retryCount++;
                    }
                }
                catch (Exception e)
                {
                    Logging.LogBubbleException(e.Message);
                    Trace.WriteLine("Login Online : Exception : " + e.Message);
                    StaticUserInfo.Email = null;
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Login Online : Request failed after maximum retries.");
            }
        }

        //-------------- Getting session numbers by playing

        public static async Task GetSessionInformation(ActionButtons ab, string game)
        {
            // Uses the same three-attempt loop as login; the email and session key come from the
            // state that login stored.
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new(new WinHttpHandler());
                httpClient.Timeout = TimeSpan.FromSeconds(10);


                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(ConstLibrary.GET_SESSIONS_URL),
                    Content = new StringContent("{\"email\": " + JsonConvert.ToString(StaticUserInfo.Email) + ", \"gamename\" : \"" + game + "\", \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}"),
                };

                try
                {
                    var response = await httpClient.SendAsync(request);
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        JSONNode json = JSON.Parse(responseString);
                        // Shows the "sessions" field of the reply in the button's text; a failure
                        // status shows "--" instead, while an exception leaves the previous text
                        // unchanged.
                        ab.Sessions.Text = json["sessions"].ToString();
                        Trace.WriteLine("Get Sessions number Success game : " + game);
                        break;//Exit the loop after a successful request
                    }else
                    {
                        Logging.LogBubbleException("Bubble error Fetching Session : " + responseString);

                        ab.Sessions.Text = "--";
                        retryCount++;
                    }
                }
                catch (Exception e)
                {
                    Logging.LogBubbleException("Bubble exception Fetching Session : " + e.Message);
                    Trace.WriteLine("Get Sessions number : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Get Sessions : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Downloads the game's compatibility record, saves it next to the game's data as
        /// gameCompatibility.json, and compares its launcher version bounds with this assembly's
        /// version; true means the launcher may run the game.
        /// </summary>
        public static async Task<bool> GetGameCompatibilityInformation(string gameName, string version)
        {
            try
            {
                using WebClient client = new WebClient();
                client.Encoding = System.Text.Encoding.UTF8;
                // Game name and version go into the query string as given, with no URL encoding.
                string url = $"{GlobalValues.DownloadDomain}getcompatibility.php?game={gameName}&version={version}";
                string responseBody = await client.DownloadStringTaskAsync(url);

                // The record is written to disk before the version check, so the saved file
                // reflects the server even when the result is false.
                GameCompatibility compatibility = JsonConvert.DeserializeObject<GameCompatibility>(responseBody)!;
                GlobalFunctions.SerializeFile(GlobalValues.PhenomenaDataPath + gameName, "\\gameCompatibility.json", compatibility, compatibility.GetType());

                Version? launcherVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // If a bound fails to parse it stays null and sets no limit: with Version's
                // operators a null minimum never exceeds the launcher version, and a null maximum
                // is not compared.
                Version.TryParse(compatibility.minlauncher, out Version? minVersionAllowed);
                Version.TryParse(compatibility.maxlauncher, out Version? maxVersionAllowed);

                if (minVersionAllowed > launcherVersion) { Trace.WriteLine("Launcher is not Compatible : Min version is more than launcher version"); return false; }
                // The maximum is inclusive: a launcher equal to maxlauncher passes, and only a
                // strictly lower maximum rejects it.
                if (maxVersionAllowed != null && maxVersionAllowed < launcherVersion) { Trace.WriteLine("Launcher is not Compatible : Max version is less than launcher version"); return false; }

                return true;
            }
            catch (Exception e)
            {
                // Any download, parse or file error is treated as compatible, so an unreachable
                // server never blocks launching.
                Trace.WriteLine("Get Game Compatibility : Exception : " + e.Message);
                return true;
            }
        }
        /// <summary>
        /// Fetches the arena's parties and rebuilds their player lists; a failure status counts as
        /// a failed attempt but, unlike an exception, writes no trace.
        /// </summary>
        public static async Task GetOnlinePartiesAsync()
        {
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new(new WinHttpHandler());
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(ConstLibrary.GET_PARTIES_URL),
                    Content = new StringContent("{\"arena\": \"" + StaticUserInfo.ArenaName + "\", \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}"),
                };

                try
                {
                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();

                        // The deserialized result replaces the shared field whole, so code holding
                        // the earlier Parties object keeps the old data.
                        onlineParties = JsonConvert.DeserializeObject<Parties>(responseContent)!;


                        // The player lists are rebuilt right after the replacement, before any
                        // caller reads the new object.
                        onlineParties.UpdatePlayerList();

                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Get Online Parties : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Get Online Parties : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Asks the server to end a party. Being async void, it returns to the caller at the first
        /// await, and the caller cannot await the result or learn whether it succeeded.
        /// </summary>
        public static async void EndPartyAsync(int partyIDToEnd)
        {
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                StringContent content = new StringContent("{\"partyid\" : \"" + partyIDToEnd.ToString() + "\", \"arena\": \"" + StaticUserInfo.ArenaName + "\", \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.END_PARTY_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("End party success : " + response);
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("End Party : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("End Party : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Asks the server to remove a named player from a party, with the same three-attempt loop;
        /// the player name is inserted into the body as given.
        /// </summary>
        public static async void RemovePlayerFromPartyAsync(int partyID, string playername)
        {
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                StringContent content = new StringContent("{\"partyid\": \"" + partyID.ToString() + "\", \"player\" : \"" + playername + "\", \"arena\" : \"" + StaticUserInfo.ArenaName + "\", \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.LEAVE_PARTY_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Remove player from party success :" + response);
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Remove player from party : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Remove player from party : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Tells the server that a party's game has started; like the other party calls, the
        /// outcome only reaches the trace.
        /// </summary>
        public static async void MarkPartyAsInGameAsync(int partyIDInGame)
        {
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                StringContent content = new StringContent("{\"partyid\" : \"" + partyIDInGame.ToString() + "\", \"arena\": \"" + StaticUserInfo.ArenaName + "\", \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.PARTY_INPROGRESS_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Mark party as in game success : " + response);
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Mark party as in game : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Mark party as in game : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Asks the server to reset a party, sending the party id as a quoted string along with the
        /// arena and session key.
        /// </summary>
        public static async void ResetPartyAsync(int partyID)
        {
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                StringContent content = new StringContent("{ \"partyid\" : \"" + partyID.ToString() + "\", \"arena\": \"" + StaticUserInfo.ArenaName + "\", \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.RESET_PARTY_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Reset party success : " + response);
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Reset party : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Reset party : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Asks the server to delete a party; a failure status and an exception each use up one of
        /// the three attempts.
        /// </summary>
        public static async void DeletePartyAsync(int partyIDToDelete)
        {
            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                StringContent content = new StringContent("{\"partyid\" : \"" + partyIDToDelete.ToString() + "\", \"arena\": \"" + StaticUserInfo.ArenaName + "\",  \"sessionkey\" : \"" + StaticUserInfo.SessionKey + "\"}");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.DELETE_PARTY_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Delete party success : " + response);
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Delete party : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Delete party : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Identifier that groups one uploaded session with its rounds; it is null until
        /// SendSessionOnline first runs.
        /// </summary>
        public static string? sessionID;

        /// <summary>
        /// Hashes the arena name joined with the current local time text and keeps the decimal form
        /// of the 32-bit result, which may start with a minus sign.
        /// </summary>
        public static void SetSessionID()
        {
            sessionID = (StaticUserInfo.ArenaName + DateTime.Now.ToString()).GetHashCode().ToString();
        }

        /// <summary>
        /// Uploads the finished match as a session record and then its round, but only when the
        /// current game is "Versus"; any other game returns at once without a request.
        /// </summary>
        public static async void SendSessionOnline()
        {
            if (ArenaUDPMessaging.ArenaGameStats.gameName != "Versus")
                return;

            // Order matters: SetRoundInfo fills roundInfo.playerinfo, which SetSessionInfo reads
            // to build the red and blue player lists, and it picks up the new session id only when
            // SendRoundOnline calls it again.
            SetSessionID();
            SetRoundInfo();
            SetSessionInfo();

            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                var json = JsonConvert.SerializeObject(sessionInfo);
                Trace.WriteLine(json);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.SESSIONS_FORM_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Send Session online success : " + response);
                        // The round is posted only after the session post succeeds, so a round
                        // never goes up without its session.
                        SendRoundOnline();
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Send session online : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if (retryCount > 2)
            {
                Trace.WriteLine("Send sessions online : Request failed after maximum retries.");
            }
        }

        /// <summary>
        /// Posts the current round record; it rebuilds roundInfo first, so the posted data reflects
        /// the stats at the moment of the call.
        /// </summary>
        public static async void SendRoundOnline()
        {
            if (ArenaUDPMessaging.ArenaGameStats.gameName != "Versus")
                return;

            SetRoundInfo();

            int retryCount = 0;

            while (retryCount <= 2) // Retry up to MAX_RETRIES times
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                var json = JsonConvert.SerializeObject(roundInfo);
                Trace.WriteLine(json);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                try
                {
                    var response = await httpClient.PostAsync(ConstLibrary.ROUND_FORM_URL, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Send Round online success : " + response);
                        break;//Exit the loop after a successful request
                    }
                    retryCount++;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Send Round online : Exception : " + e.Message);
                    retryCount++;
                }
            }
            if(retryCount > 2)
            {
                Trace.WriteLine("Send round online : Request failed after maximum retries.");
            }
        }

        public static async void SendOmegaProtocolScore(ArenaGameStats arenaGameStats)
        {
        }

        /// <summary>
        /// Combines three typed dictionaries into one object-valued dictionary in order: strings,
        /// then ints, then floats. Because it uses Add, a key present in two inputs throws
        /// ArgumentException instead of overwriting.
        /// </summary>
        public static Dictionary<string, object> Merge(Dictionary<string, string> dictionaryString, Dictionary<string, int> dictionaryInt, Dictionary<string, float> dictionaryFloat)
        {
            Dictionary<string, object> mergedDictionary = new Dictionary<string, object>();

            foreach (var kvp in dictionaryString)
            {
                mergedDictionary.Add(kvp.Key, kvp.Value);
            }

            foreach (var kvp in dictionaryInt)
            {
                mergedDictionary.Add(kvp.Key, kvp.Value);
            }

            foreach (var kvp in dictionaryFloat)
            {
                mergedDictionary.Add(kvp.Key, kvp.Value);
            }

            return mergedDictionary;
        }

        /// <summary>
        /// Shared records that SetRoundInfo and SetSessionInfo fill in place and the send methods
        /// serialize; each rebuild overwrites the previous contents.
        /// </summary>
        public static RoundInfo roundInfo = new();
        public static SessionInfo sessionInfo = new();

        /// <summary>
        /// Fills the session record from the session id, the saved map list and the team rosters in
        /// roundInfo, so SetRoundInfo must run first for the rosters to be current.
        /// </summary>
        public static void SetSessionInfo()
        {
            sessionInfo.session = sessionID;
            // The date is the UTC day, month and year joined by hyphens with no zero padding, the
            // same format SetRoundInfo uses for the round time.
            sessionInfo.date = DateTime.UtcNow.Day.ToString() + "-" + DateTime.UtcNow.Month.ToString() + "-" + DateTime.UtcNow.Year.ToString();
            // The round count is the number of saved maps, not the number of rounds played.
            sessionInfo.numberrounds = GameSettings.savedMapList.Count();
            sessionInfo.red = GetTeamPlayer("red");
            sessionInfo.blue = GetTeamPlayer("blue");
            sessionInfo.arena = StaticUserInfo.ArenaName;
        }

        /// <summary>
        /// Joins the names of the team's players in roundInfo, each followed by a comma, so two
        /// players give a value like "x,y,"; with no match it returns "No Player".
        /// </summary>
        public static string GetTeamPlayer(string team)
        {
            var playersInTeam = "";
            foreach (var playerinfo in roundInfo.playerinfo)
            {
                if (playerinfo.team == team)
                {
                    playersInTeam += playerinfo.playername + ",";
                }
            }

            if (playersInTeam.Equals(""))
                return "No Player";

            return playersInTeam;
        }

        /// <summary>
        /// Rebuilds roundInfo from the live game stats: session id, round number, score, map, date,
        /// arena and one PlayerInfo per player with its result. A missing stat key throws into the
        /// catch, which only logs, so roundInfo can be left half updated.
        /// </summary>
        public static void SetRoundInfo()
        {
            try
            {
                // Copies whatever session id sessionInfo holds now; in SendSessionOnline the first
                // call still sees the previous id, and the call from SendRoundOnline sees the new
                // one.
                roundInfo.session = sessionInfo.session;
                roundInfo.roundnumber = ArenaUDPMessaging.ArenaGameStats.currentRound;

                // Only the red key is checked, and the score is then read from both teams as
                // "red-blue", for example "3-2".
                if (ArenaUDPMessaging.ArenaGameStats.TeamStats.ContainsKey("red"))
                {
                    roundInfo.score = ArenaUDPMessaging.ArenaGameStats.TeamStats["red"].intStats["redTeamVictoryScore"].ToString() + "-" + ArenaUDPMessaging.ArenaGameStats.TeamStats["blue"].intStats["blueTeamVictoryScore"].ToString();
                }
                else
                {
                    roundInfo.score = "No scores";
                }

                roundInfo.map = ArenaUDPMessaging.ArenaGameStats.currentMap;
                roundInfo.time = DateTime.UtcNow.Day.ToString() + "-" + DateTime.UtcNow.Month.ToString() + "-" + DateTime.UtcNow.Year.ToString();
                roundInfo.arena = StaticUserInfo.ArenaName;

                // The list is cleared before refilling so players from an earlier round do not
                // remain.
                roundInfo.playerinfo.Clear();

                foreach (var PlayerStats in ArenaUDPMessaging.ArenaGameStats.PlayersStats.Values)
                {
                    // Experience and distance walked are always sent as zero; the result comes
                    // from team scores when they exist, and FindWinner overwrites it otherwise.
                    roundInfo.playerinfo.Add(new PlayerInfo(PlayerStats.stringStats["arenaPlayerName"],
                        PlayerStats.stringStats["team"],
                        PlayerStats.intStats["kills"],
                        PlayerStats.intStats["deaths"],
                        0,
                        PlayerStats.intStats["totalShotsFired"],
                        PlayerStats.intStats["headshotHits"],
                        PlayerStats.floatStats["damageGiven"],
                        0f,
                        roundInfo.score.Equals("No scores") ? 0 : WinningTeam(PlayerStats.stringStats["team"])));
                }

                // Without team scores the winner is decided by kills instead.
                if (roundInfo.score.Equals("No scores"))
                {
                    FindWinner();
                }
                    
            }
            catch
            {
                Logging.Log("Exception while trying to send sessions data");
            }
        }

        /// <summary>
        /// Returns 1 if the given team won and 0 if it lost, based on the two victory scores. On a
        /// tie red gets 0 and blue gets 1; for example, red 3 and blue 3 gives red 0 and blue 1.
        /// Any other team name gives -1.
        /// </summary>
        public static int WinningTeam(string team)
        {
            if (team == "red")
            {
                if(ArenaUDPMessaging.ArenaGameStats.TeamStats["red"].intStats["redTeamVictoryScore"] > ArenaUDPMessaging.ArenaGameStats.TeamStats["blue"].intStats["blueTeamVictoryScore"])
                    return 1;

                return 0;
            }
            if (team == "blue")
            {
                if (ArenaUDPMessaging.ArenaGameStats.TeamStats["red"].intStats["redTeamVictoryScore"] > ArenaUDPMessaging.ArenaGameStats.TeamStats["blue"].intStats["blueTeamVictoryScore"])
                    return 0;

                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Marks each player 1 if no one has more kills and 0 otherwise, so everyone tied at the
        /// top wins. For kills 5, 7 and 7 the results are 0, 1 and 1; an empty list changes
        /// nothing.
        /// </summary>
        public static void FindWinner()
        {
            for (int i = 0; i < roundInfo.playerinfo.Count; i++)
            {
                // The inner scan stops at the first player with more kills; if none is found, the
                // last comparison leaves the result at 1.
                foreach (var player in roundInfo.playerinfo)
                {
                    if (roundInfo.playerinfo[i].kills < player.kills)
                    {
                        roundInfo.playerinfo[i].result = 0;
                        break;
                    }
                    else
                    {
                        roundInfo.playerinfo[i].result = 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Session record sent as JSON; Newtonsoft uses the field names as written for the keys, so
    /// renaming a field changes what the server receives.
    /// </summary>
    public class SessionInfo
    {
        public string session;
        public string date;
        public int numberrounds;
        public string red;
        public string blue;
        public string arena;
        public int roundtime;
        public string gamemode;
    };

    /// <summary>
    /// Round record sent as JSON, with one PlayerInfo per player; map and killsummary start with
    /// defaults so they serialize even when not set.
    /// </summary>
    public class RoundInfo
    {
        public string session;
        public int roundnumber;
        public string score;
        public string time;
        public string arena;
        public string map = "";
        public string killsummary = "Undefined";
        public List<PlayerInfo> playerinfo = new();
    };

    /// <summary>
    /// One player's round stats; the constructor's parameter order differs from the field order, so
    /// arguments must follow the parameters. Result is 1 for a win, 0 for a loss and -1 for an
    /// unknown team.
    /// </summary>
    public class PlayerInfo
    {
        public PlayerInfo(string playername, string team, int kills, int deaths, int xp, int shotsfired, int headshots, float damagedealt, float distancewalked, int result)
        {
            this.playername = playername;
            this.team = team;
            this.kills = kills;
            this.deaths = deaths;
            this.xp = xp;
            this.shotsfired = shotsfired;
            this.headshots = headshots;
            this.damagedealt = damagedealt;
            this.distancewalked = distancewalked;
            this.result = result;
        }
        public string playername;
        public int kills;
        public int deaths;
        public int xp;
        public int shotsfired;
        public int headshots;
        public float damagedealt;
        public float distancewalked;
        public int result;
        public string team;
    };

    /// <summary>
    /// Holds a party id with team stats and a list of per-player stats as object-valued
    /// dictionaries, the shape that Merge produces; the constructor starts both collections empty
    /// rather than null.
    /// </summary>
    public class OmegaProtocolDatas
    {
        public int PartyID;
        public Dictionary<string, object> TeamStats;
        public List<Dictionary<string, object>> PlayerStats;

        public OmegaProtocolDatas()
        {
            TeamStats = new Dictionary<string, object>();
            PlayerStats = new List<Dictionary<string, object>>();
        }
    }
}
