/*
 * Loads the launcher's settings once, in the static constructor, on first use of any member. Each
 * line is key=value: the value is everything after the first '=', and both parts are trimmed.
 * Lines without '=' and lines starting with '#' are skipped. Folder settings may hold environment
 * variables or relative paths, which FullPath resolves against the launcher's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorveTix
{
    /// <summary>
    /// The launcher's settings, read from TorveTix.settings beside the launcher.
    /// </summary>
    public static class GlobalValues
    {
        public static string ApiUrl;
        public static string DownloadDomain;
        /// <summary>Ends with a separator.</summary>
        public static string DownloadLocation;
        public static string InstallLocation;
        /// <summary>The install folder, ending with a separator: installed games keep their data beside them.</summary>
        public static string PhenomenaDataPath;
        public static string InstallerAppGames;
        public static bool CustomName;
        public static int SpectatorExe;

        static GlobalValues()
        {
            // A key given twice makes ToDictionary throw, and so does a missing file. A missing
            // key or a value that won't parse throws below. Each of these shows up as a
            // TypeInitializationException on first use.
            Dictionary<string, string> settings = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "TorveTix.settings"))
                .Where(line => line.Contains('=') && !line.TrimStart().StartsWith("#"))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());

            ApiUrl = settings["ApiUrl"];
            DownloadDomain = settings["DownloadDomain"];
            DownloadLocation = FullPath(settings["DownloadLocation"]) + Path.DirectorySeparatorChar;
            InstallLocation = FullPath(settings["InstallLocation"]);
            // InstallLocation has no trailing separator, so this ends with exactly one.
            PhenomenaDataPath = InstallLocation + Path.DirectorySeparatorChar;
            InstallerAppGames = FullPath(settings["InstallerAppGames"]);
            CustomName = bool.Parse(settings["CustomName"]);
            SpectatorExe = int.Parse(settings["SpectatorExe"]);
        }

        private static string FullPath(string path)
        {
            // Example: "%TEMP%\dl\" becomes the full path of dl inside the temp folder, without
            // its final separator, and "games" resolves inside the launcher's folder.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path), AppContext.BaseDirectory));
        }
    }
}
