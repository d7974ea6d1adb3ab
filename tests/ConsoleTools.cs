/*
 * Tests the firewall tool and the installer as a user meets them, starting their net48 builds
 * under mono as separate processes and checking what they print, their exit codes and the files
 * they leave. Repo finds those builds from metadata stamped into the test assembly and gives each
 * test a fresh temporary folder. The firewall tests put the repository's stubs folder first on
 * PATH, and each added rule shows up as one pipe-separated line in the file NETSH_RULES_FILE
 * names. The installer tests build zip archives with Repo.Zip. They then pass the installer the
 * archive, a target folder, a restart name and sometimes a further number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TorveTix.Tests
{
    /// <summary>Paths of the repository and of the programs the solution builds.</summary>
    public static class Repo
    {
        /// <summary>
        /// First throws InvalidOperationException when the assembly has no attribute with that key,
        /// so a missing key fails the test at once rather than yielding a wrong path.
        /// </summary>
        public static string Meta(string key) => typeof(Repo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        public static string Root => Path.GetFullPath(Meta("RepoRoot"));

        /// <summary>
        /// For example, Exe("PhenomenaInstaller", "PhenomenaInstaller.exe") gives
        /// &lt;Root&gt;/PhenomenaInstaller/bin/&lt;Configuration&gt;/net48/PhenomenaInstaller.exe.
        /// The program must therefore already be built in the same configuration as the tests.
        /// </summary>
        public static string Exe(string project, string name) => Path.Combine(Root, project, "bin", Meta("Configuration"), "net48", name);

        public static string FirewallTool => Exe("ExitGamesFirewallTool", "ExitGamesFirewallTool.exe");

        public static string Installer => Exe("PhenomenaInstaller", "PhenomenaInstaller.exe");

        public static string NewTempDir()
        {
            // A new GUID folder on each call keeps tests, and runs of the same test, from seeing
            // each other's files. Nothing here deletes it afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "torvetix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs `mono exe args` as a user would, with empty input, and returns what it printed.</summary>
        public static (string Output, int ExitCode) Mono(string exe, IDictionary<string, string> env, params string[] args)
        {
            // Input is redirected only so that it can be closed below. Standard error is not
            // redirected, so only standard output appears in Output.
            var startInfo = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            startInfo.ArgumentList.Add(exe);
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            // A null env keeps the inherited environment unchanged. Otherwise each pair adds a
            // variable or replaces the inherited one.
            foreach (var pair in env ?? new Dictionary<string, string>())
            {
                startInfo.Environment[pair.Key] = pair.Value;
            }
            using Process process = Process.Start(startInfo);
            // Closing input at once makes any console read in the program see end of input instead
            // of waiting forever.
            process.StandardInput.Close();
            // ReadToEnd returns only when the program closes its output, so reading it before
            // waiting stops a full pipe from stalling the child. Then WaitForExit fails the test
            // after 60 seconds.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the program did not end");
            return (output, process.ExitCode);
        }

        public static void Zip(string zipPath, params (string Entry, string SourceFileOrText)[] entries)
        {
            using ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (var (entry, source) in entries)
            {
                // When the text names an existing file, that file's bytes are copied. Otherwise
                // the text itself becomes the entry's content. A name ending in "/" with empty
                // text, such as "Space Race/data/", gives a folder entry.
                if (File.Exists(source))
                {
                    archive.CreateEntryFromFile(source, entry);
                }
                else
                {
                    using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                    writer.Write(source);
                }
            }
        }
    }

    public class FirewallToolTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own rules file. The
        /// file does not exist until the tool writes a rule.
        /// </summary>
        readonly string rules = Path.Combine(Repo.NewTempDir(), "rules.txt");

        Dictionary<string, string> Env(string rulesFile) => new Dictionary<string, string>
        {
            ["PATH"] = Path.Combine(Repo.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["NETSH_RULES_FILE"] = rulesFile,
        };

        [Fact]
        public void AddsRuleAndReplacesRulesOfThatNameUnlessToldNot()
        {
            var first = Repo.Mono(Repo.FirewallTool, Env(rules), "title:Space Race", "path:/games/race.exe", "descr:The race");
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("Program 'Space Race' was added to Windows Firewall.", first.Output);
            Assert.Equal(new[] { "name=Space Race|dir=in|action=allow|program=/games/race.exe|enable=yes|description=The race" }, File.ReadAllLines(rules));

            Repo.Mono(Repo.FirewallTool, Env(rules), "title:Space Race", "path:/games/race2.exe");
            // Split('|')[3] is "program=/games/race2.exe", and Substring(8) drops "program=". A
            // single path therefore proves that the second run replaced the first rule.
            Assert.Equal(new[] { "/games/race2.exe" }, File.ReadAllLines(rules).Select(l => l.Split('|')[3].Substring(8)));

            // With replace:false the new rule is added beside the old one, so the file holds two
            // lines.
            Repo.Mono(Repo.FirewallTool, Env(rules), "title:Space Race", "path:/games/race3.exe", "replace:false");
            Assert.Equal(2, File.ReadAllLines(rules).Length);
        }

        [Fact]
        public void TooFewArgumentsPrintsUsageAndExitsWithOne()
        {
            var run = Repo.Mono(Repo.FirewallTool, Env(rules), "title:Space Race");
            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("Two arguments needed.", run.Output);
        }

        [Fact]
        public void FailingNetshIsReported()
        {
            // The rules file is placed under a folder that does not exist, so no rule can be
            // recorded. Only the failure message is checked, not the exit code.
            var run = Repo.Mono(Repo.FirewallTool, Env("/nonexistent/rules.txt"), "title:Space Race", "path:/games/race.exe");
            Assert.Contains("Failed to add 'Space Race' (/games/race.exe) to Windows Firewall.", run.Output);
        }
    }

    public class InstallerTests
    {
        readonly string dir = Repo.NewTempDir();

        [Fact]
        public void InstallsGameArchiveSkippingEntriesOutsideTheFolder()
        {
            string zip = Path.Combine(dir, "Space Race.zip");
            // The "../evil.txt" entry would land in dir, the parent of games, if it were extracted
            // relative to the target folder.
            Repo.Zip(zip, ("Space Race/Race.exe", "exe"), ("Space Race/data/", ""), ("Space Race/data/level.txt", "level"), ("../evil.txt", "evil"));
            string games = Path.Combine(dir, "games");

            // The arguments are the archive, the target folder, "None" as the program to restart,
            // and "0".
            var run = Repo.Mono(Repo.Installer, null, zip, games, "None", "0");

            Assert.Equal("level", File.ReadAllText(Path.Combine(games, "Space Race", "data", "level.txt")));
            Assert.True(File.Exists(Path.Combine(games, "Space Race", "Race.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            Assert.Contains("Skipping ../evil.txt", run.Output);
            // After a successful install the archive is expected to be gone.
            Assert.False(File.Exists(zip));
            Assert.EndsWith("Complete", run.Output.Trim());
        }

        [Fact]
        public void StartsPostInstallFromTheArchive()
        {
            string zip = Path.Combine(dir, "game.zip");
            // Any managed program serves as postinstall.exe: the firewall tool prints its usage when started.
            Repo.Zip(zip, ("Game/postinstall.exe", Repo.FirewallTool));

            var run = Repo.Mono(Repo.Installer, null, zip, Path.Combine(dir, "games"), "None");

            // When a post-install program runs, "Complete" is not printed.
            Assert.Contains("PostInstall", run.Output);
            Assert.DoesNotContain("Complete", run.Output);
            Assert.Contains("Two arguments needed.", run.Output);
        }

        [Fact]
        public void UpdatesLauncherEndingItKeepingInstallerAndRestartingIt()
        {
            string app = Path.Combine(dir, "app");
            Directory.CreateDirectory(app);
            // The installer file already present must survive, even though the archive holds a new
            // one.
            File.WriteAllText(Path.Combine(app, "PhenomenaInstaller.exe"), "kept");
            // Mono names a process after its executable file, so a copy of sleep named TorveTix stands for the running launcher.
            string running = Path.Combine(dir, "TorveTix");
            // File.SetUnixFileMode needs .NET 7 or later. Sleeping 60 seconds keeps the fake
            // launcher alive until the installer ends it.
            File.Copy("/bin/sleep", running);
            File.SetUnixFileMode(running, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using Process launcher = Process.Start(running, "60");
            string zip = Path.Combine(dir, "launcher.zip");
            // The archived TorveTix.exe is the firewall tool, so its usage text in the output
            // shows that the installer restarted it.
            Repo.Zip(zip, ("TorveTix.exe", Repo.FirewallTool), ("PhenomenaInstaller.exe", "new"), ("Strings.txt", "new"));

            var run = Repo.Mono(Repo.Installer, null, zip, app, "TorveTix");

            // The fake launcher must end within 10 seconds, well before its 60-second sleep runs
            // out.
            Assert.True(launcher.WaitForExit(10000));
            Assert.Contains("Kill TorveTix", run.Output);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "PhenomenaInstaller.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "Strings.txt")));
            Assert.Contains("Two arguments needed.", run.Output);
        }

        [Theory]
        [InlineData("None")]
        [InlineData("TorveTix")]
        public void EntryThatCannotBeWrittenKeepsTheArchiveAndIsNotReportedComplete(string restart)
        {
            // A folder of that name is already installed where the archive holds a file.
            string games = Path.Combine(dir, "games");
            // A folder named Game/data already exists, so writing the archive's file entry of that
            // name fails.
            Directory.CreateDirectory(Path.Combine(games, "Game", "data"));
            string zip = Path.Combine(dir, "game.zip");
            Repo.Zip(zip, ("Game/data", "file"));

            var run = Repo.Mono(Repo.Installer, null, zip, games, restart, "2");

            Assert.Contains("Found invalid data while decoding", run.Output);
            Assert.DoesNotContain("Complete", run.Output);
            // The archive is kept after a failed write, whether or not a restart was asked for.
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void ReportsMissingArgumentsAndMissingArchive()
        {
            // Only two arguments are given, so the installer stops at its argument check.
            Assert.StartsWith("Some arguments are missing", Repo.Mono(Repo.Installer, null, "a.zip", dir).Output);

            string zip = Path.Combine(dir, "missing.zip");
            // Trim drops the line end, and the message must match exactly.
            Assert.Equal("File " + zip + " doesn't exist", Repo.Mono(Repo.Installer, null, zip, dir, "None").Output.Trim());
        }
    }
}
