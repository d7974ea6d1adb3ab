using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TorveTix.ArenaApp;
using Xunit;

namespace TorveTix.Tests
{
    /// <summary>
    /// The stand-in server of stubs/, started on a free port over a copy of tests/data, with the
    /// launcher's settings pointed at it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Data = Repo.NewTempDir();
        public readonly string Url;
        readonly Process server;

        public StandIn()
        {
            // Only top-level files are copied. The files/ folder starts empty, and tests place
            // archives in it.
            foreach (string file in Directory.GetFiles(Path.Combine(Repo.Root, "tests", "data")))
            {
                File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Path.Combine(Data, "files"));

            // Port 0 makes the system choose a free port, which is freed again for the server.
            // Another process could take it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The server is the net10.0 build under the same configuration as the tests.
            string dll = Path.Combine(Repo.Root, "stubs", "StandInServer", "bin", Repo.Meta("Configuration"), "net10.0", "StandInServer.dll");
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            startInfo.ArgumentList.Add(dll);
            startInfo.ArgumentList.Add(Data);
            startInfo.ArgumentList.Add(port.ToString());
            server = Process.Start(startInfo);
            // ReadLine blocks until the server prints its first line, so no test starts before the
            // listener is bound.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
            // The server prints a line for each request, and draining its output keeps those
            // writes from blocking once the pipe fills.
            Task.Run(() => server.StandardOutput.ReadToEnd());

            Url = $"http://127.0.0.1:{port}/";
            GlobalValues.ApiUrl = Url;
            GlobalValues.DownloadDomain = Url;
            GlobalValues.InstallLocation = Path.Combine(Data, "Games");
            GlobalValues.PhenomenaDataPath = GlobalValues.InstallLocation + Path.DirectorySeparatorChar;
            GlobalValues.DownloadLocation = Path.Combine(Data, "Downloads") + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// parties.json is read afresh on each call, so polling sees the server's latest write. The
        /// result is null when no party has that id.
        /// </summary>
        public JObject Party(int id) => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Data, "parties.json")))["parties"].FirstOrDefault(p => (int)p["partyID"] == id);

        public string[] Received(string endpoint)
        {
            string file = Path.Combine(Data, "received", endpoint + ".jsonl");
            // An endpoint that has received nothing yet gives an empty array instead of throwing.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        /// <summary>Waits for what an async void call leaves on the server.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // The condition is polled every 50 ms, and the test fails after 20 seconds.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "the server's state did not change");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Kill ends the server when the collection is done. The temporary data folder is left
            // in place.
            server.Kill();
        }
    }

    /// <summary>
    /// Every class marked [Collection("TorveTix")] shares the single StandIn created for this
    /// collection.
    /// </summary>
    [CollectionDefinition("TorveTix")]
    public class TorveTixCollection : ICollectionFixture<StandIn>
    {
    }

    [Collection("TorveTix")]
    public class ServerCalls
    {
        readonly StandIn standIn;

        public ServerCalls(StandIn standIn)
        {
            this.standIn = standIn;
        }

        static Task SignIn() => ArenaAppManager.LoginOnlineAsync("owner@arena.test", "arena-pass");

        [Fact]
        public async Task LoginFillsTheUserAndAWrongPasswordLeavesNoEmail()
        {
            // A trace listener captures everything traced during sign-in, so the test can check
            // that the session key never appears there. Removing the listener in finally keeps it
            // away from later tests.
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                await SignIn();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Equal("owner@arena.test", StaticUserInfo.Email);
            Assert.Equal("Test Arena", StaticUserInfo.ArenaName);
            Assert.Equal("key-1001", StaticUserInfo.SessionKey);
            Assert.DoesNotContain("key-1001", trace.ToString());

            // The quotes and backslash in this password must survive JSON encoding to match the
            // stored password. The changed Email shows that this sign-in succeeded.
            await ArenaAppManager.LoginOnlineAsync("quote@arena.test", "say \"hi\" C:\\");
            Assert.Equal("quote@arena.test", StaticUserInfo.Email);

            // A refused sign-in must clear the email left by the previous successful one.
            await ArenaAppManager.LoginOnlineAsync("owner@arena.test", "wrong");
            Assert.Null(StaticUserInfo.Email);
        }

        [Fact]
        public async Task OnlinePartiesOfTheArenaComeWithTheirPlayers()
        {
            await SignIn();
            // The fetched parties land in the static ArenaAppManager.onlineParties, which the
            // assertions read.
            await ArenaAppManager.GetOnlinePartiesAsync();

            Party first = ArenaAppManager.onlineParties.parties.Single(p => p.partyID == 3);
            Assert.Equal("Di's group", first.partyName);
            Assert.Equal(new[] { "Di", "Ed", "Flo" }, first.playerList);
            Assert.DoesNotContain(ArenaAppManager.onlineParties.parties, p => p.arenaName != "Test Arena");
        }

        [Fact]
        public async Task PartyChangesReachTheServer()
        {
            await SignIn();

            // These calls are not awaited, so each change is confirmed by polling parties.json.
            // Leaving removes "[Ann]" from the players string "[Ann][Bob]".
            ArenaAppManager.RemovePlayerFromPartyAsync(1, "Ann");
            StandIn.WaitFor(() => (string)standIn.Party(1)["players"] == "[Bob]");

            // The order matters: party 2 must be in progress before resetting it back to open
            // proves the reset.
            ArenaAppManager.MarkPartyAsInGameAsync(2);
            StandIn.WaitFor(() => (string)standIn.Party(2)["status"] == "inprogress");
            ArenaAppManager.ResetPartyAsync(2);
            StandIn.WaitFor(() => (string)standIn.Party(2)["status"] == "open");

            ArenaAppManager.EndPartyAsync(3);
            StandIn.WaitFor(() => (string)standIn.Party(3)["status"] == "ended");

            ArenaAppManager.DeletePartyAsync(4);
            StandIn.WaitFor(() => standIn.Party(4) == null);
        }

        [Fact]
        public async Task VersusSessionIsSentThenItsRoundAndOtherGamesSendNothing()
        {
            await SignIn();
            TorveTixRules.SetGame("Versus", 3, 1, new ArenaStats
            {
                stringStats = { ["arenaPlayerName"] = "Ann", ["team"] = "red" },
                intStats = { ["kills"] = 4, ["deaths"] = 1, ["totalShotsFired"] = 30, ["headshotHits"] = 3 },
                floatStats = { ["damageGiven"] = 120f },
            });
            // Received files persist for the whole collection, so the count is taken first and
            // compared afterwards.
            int sessionsBefore = standIn.Received("sessionform").Length;

            ArenaAppManager.SendSessionOnline();

            // The round is waited for because it follows the session, so once a round has arrived
            // the session line is already there.
            StandIn.WaitFor(() => standIn.Received("roundform").Length > 0);
            JObject session = JObject.Parse(standIn.Received("sessionform").Last());
            // The sent form lists red players with a trailing comma and gives "No Player" for a
            // team nobody joined.
            Assert.Equal("Ann,", (string)session["red"]);
            Assert.Equal("No Player", (string)session["blue"]);
            Assert.Equal("Test Arena", (string)session["arena"]);
            JObject round = JObject.Parse(standIn.Received("roundform").Last());
            Assert.Equal((string)session["session"], (string)round["session"]);
            // The score "3-1" is built from the 3 and 1 passed to SetGame.
            Assert.Equal("3-1", (string)round["score"]);
            Assert.Equal("Ann", (string)round["playerinfo"][0]["playername"]);
            Assert.Equal(1, (int)round["playerinfo"][0]["result"]);

            // Switching to Omega must produce no new session line.
            TorveTixRules.SetGame("Omega", 3, 1);
            ArenaAppManager.SendSessionOnline();
            Assert.Equal(sessionsBefore + 1, standIn.Received("sessionform").Length);
        }

        [Fact]
        public async Task CompatibilityFollowsTheBoundsAndAnUnreachableServerAllowsTheGame()
        {
            Assert.True(await ArenaAppManager.GetGameCompatibilityInformation("Space Race", "1"));
            // A successful check saves the bounds as gameCompatibility.json in the game's folder
            // under PhenomenaDataPath.
            JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(GlobalValues.PhenomenaDataPath, "Space Race", "gameCompatibility.json")));
            Assert.Equal("2.0.0.0", (string)saved["maxlauncher"]);

            Assert.False(await ArenaAppManager.GetGameCompatibilityInformation("Old Game", "1"));
            Assert.True(await ArenaAppManager.GetGameCompatibilityInformation("Open Game", "1"));

            GlobalValues.DownloadDomain = "http://127.0.0.1:9/";
            try
            {
                Assert.True(await ArenaAppManager.GetGameCompatibilityInformation("Old Game", "1"));
            }
            finally
            {
                GlobalValues.DownloadDomain = standIn.Url;
            }
        }

        byte[] ServeArchive(string name)
        {
            // The archive is 3 × 1024 × 1024 + 17 = 3,145,745 bytes, so the last block is a
            // partial one. Seed 7 gives the same bytes on every run.
            var bytes = new byte[3 * 1024 * 1024 + 17];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(standIn.Data, "files", name), bytes);
            return bytes;
        }

        static void Download(Downloader downloader)
        {
            using var complete = new ManualResetEventSlim();
            // The event is set from the downloader's completion handler, and the test fails if it
            // is not raised within 30 seconds.
            downloader.DownloadComplete += (_, __) => complete.Set();
            downloader.Start();
            Assert.True(complete.Wait(30000), "the download did not complete");
        }

        [Fact]
        public void DownloaderFetchesAWholeArchive()
        {
            byte[] archive = ServeArchive("whole.zip");
            string output = Path.Combine(GlobalValues.DownloadLocation, "Whole.zip");
            var game = new GameDefinition { GameName = "Whole" };

            var downloader = new Downloader(standIn.Url + "whole.zip", output, game, 10000);
            // Right after construction the downloader already knows the length the server gives,
            // and it has written nothing because no output file exists yet.
            Assert.Equal(archive.Length, downloader.ContentLength);
            Assert.Equal(0, downloader.BytesWritten);
            Download(downloader);

            Assert.Equal(archive, File.ReadAllBytes(output));
            Assert.False(downloader.IsRunning);
        }

        [Fact]
        public void DownloaderPausesAndResumesAPartialFileToTheSameBytes()
        {
            byte[] archive = ServeArchive("partial.zip");
            string output = Path.Combine(standIn.Data, "partial", "Partial.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // The first 1,000,000 bytes are already on disk, and the constructor counts them as
            // written, so the download must go on from there to end with identical bytes.
            File.WriteAllBytes(output, archive.Take(1000000).ToArray());

            var downloader = new Downloader(standIn.Url + "partial.zip", output, new GameDefinition(), 10000);
            Assert.Equal(1000000, downloader.BytesWritten);
            downloader.Start();
            // Pausing right after Start can stop the file at any length, so the check only
            // requires that whatever is on disk is a prefix of the archive.
            downloader.Pause();
            Assert.False(downloader.IsRunning);
            Assert.Equal(archive.Take((int)new FileInfo(output).Length), File.ReadAllBytes(output));

            Download(downloader);
            Assert.Equal(archive, File.ReadAllBytes(output));
        }

        [Fact]
        public void DownloaderReportsAMissingFile()
        {
            var downloader = new Downloader(standIn.Url + "missing.zip", Path.Combine(standIn.Data, "missing", "Missing.zip"), new GameDefinition(), 10000);
            using var failed = new ManualResetEventSlim();
            downloader.ErrorOnDownload += (_, __) => failed.Set();
            downloader.Start();
            Assert.True(failed.Wait(30000));
        }

        [Fact]
        public void UploadedFileLandsInS3AndTheLocalCopyGoes()
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", standIn.Url.TrimEnd('/'));
            string file = Path.Combine(standIn.Data, "session-1.json");
            File.WriteAllText(file, "{\"session\":\"1\",\"rounds\":[1,2,3]}");

            S3Connection.UploadFile("arena/session-1.json", file);

            string landed = Path.Combine(standIn.Data, "s3", "sessionstorageprod", "arena", "session-1.json");
            // The upload finishes in the background and removes the local copy, so the test waits
            // for the file to disappear before reading what landed.
            StandIn.WaitFor(() => !File.Exists(file));
            Assert.Equal("{\"session\":\"1\",\"rounds\":[1,2,3]}", File.ReadAllText(landed));
        }
    }
}
