/*
 * Updates an installed application from a zip archive. It runs as a console program that takes
 * four arguments: the archive path, the target directory, a '#'-separated list of process names to
 * restart (or None) and an optional elevation count. Main parses these into static fields. Install
 * then kills the named processes, extracts the archive through Extract (or ExtractLauncher for the
 * launcher), deletes the archive and starts any extracted postinstall.exe. Both extractors share
 * IsInsideDirectory and IsFileLocked, and they record the postinstall path in shared state. On an
 * access-denied failure the program relaunches itself elevated with the same arguments, at most
 * twice; on success it starts the first listed program again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace PhenomenaInstaller
{
    class Program
    {
        /// <summary>
        /// Default values only; Main replaces these three with the first three command-line
        /// arguments before any other method reads them.
        /// </summary>
        private static string GameDirectory = @"D:\GitHub\TorveTix\bin\Debug";
        private static string GameZIP = @"C:\Users\builder\AppData\Local\Temp\Phenomena\Launcher.zip";
        private static string FileToRestart = "TorveTix";
        /// <summary>
        /// Number of elevated relaunches already made, passed along as the fourth argument so that
        /// a relaunched copy knows its depth.
        /// </summary>
        private static int restartcount = 0;
        /// <summary>
        /// Full path of the first archive entry whose path contains postinstall.exe; set during
        /// extraction and read by PostInstall.
        /// </summary>
        private static string postinstall = "";

        static void Main(string[] args)
        {
            // Fewer than three arguments cannot name an archive, a target and the processes to
            // restart, so the arguments received are echoed and the program exits.
            if (args.Length < 3)
            {
                System.Console.Out.WriteLine("Some arguments are missing");
                foreach (string s in args)
                {
                    System.Console.Out.WriteLine(s);
                }

                return;
            }

            GameZIP = args[0].Trim();
            GameDirectory = args[1].Trim();
            FileToRestart = args[2].Trim();

            // A non-numeric fourth argument makes int.Parse throw here, before any work starts.
            restartcount = args.Length > 3 ? int.Parse(args[3].Trim()) : 0;

            if (!File.Exists(GameZIP))
            {
                System.Console.WriteLine("File " + GameZIP + " doesn't exist");
                // Waits for Enter so that the message stays visible before the console closes.
                System.Console.ReadLine();
                
                return;
            }

            bool installed = Install();

            // None means nothing was stopped, so nothing is started again; a failed install also
            // skips the restart.
            if (installed && FileToRestart != "None")
            {
                RestartInstalled();
            }
            
        }

        static bool Install()
        {
            try
            {
                if (!Directory.Exists(GameDirectory))
                {
                    System.Console.Out.WriteLine("Creating directory");
                    Directory.CreateDirectory(GameDirectory);
                }

                // Running copies are killed before extraction so their files are not held open;
                // each name is matched without the .exe extension, as GetProcessesByName expects.
                if (FileToRestart != "None")
                {

                    List<string> FilesToRestart = FileToRestart.Split('#').ToList();

                    System.Console.Out.WriteLine("Killing process");

                    foreach (string s in FilesToRestart)
                    {

                        System.Console.Out.WriteLine("Looking for " + s);

                        Process[] processes = Process.GetProcessesByName(s);
                        if (processes.Length != 0)
                        {
                            System.Console.Out.WriteLine(string.Format("There are {0} instances of {1}", processes.Length, s));


                            foreach (var proc in processes)
                            {
                                System.Console.Out.WriteLine("Kill " + s);
                                proc.Kill();
                                // Pauses three seconds after each kill, so three running instances
                                // add nine seconds before extraction starts.
                                Thread.Sleep(3000);
                            }

                        }

                    }

                }
                
                System.Console.Out.WriteLine("Starting");

                // Only the exact name TorveTix selects the launcher extraction, which keeps
                // existing installer files; any other value, including a '#' list that starts with
                // TorveTix, uses the plain extraction.
                if (FileToRestart == "TorveTix")
                {
                    ExtractLauncher(GameZIP, GameDirectory);
                }
                else
                {
                    Extract(GameZIP, GameDirectory);
                }

                //delete zip file after creation is complete.
                System.Console.Out.WriteLine("Deleting of " + GameZIP);

                // Reached only when extraction did not throw, so a failed run leaves the archive
                // in place for the next attempt.
                File.Delete(GameZIP);
                
                PostInstall();
                return true;
            }
            catch (Exception e) { 

                System.Console.Out.WriteLine(e.Message);
                // UnauthorizedAccessException can arrive here from directory creation, file
                // opening or extraction. With a count of 0 or 1 a new elevated copy is launched
                // and this process still returns false. The third failed run stops retrying.
                if (e is UnauthorizedAccessException && restartcount < 2)
                {
                    RestartAsAdmin();
                }
                return false;
            }
        }

        static void Extract(string gameZip, string gameDirectory)
        {
            
            System.Console.Out.WriteLine("Opening archive");
            // ZIP entry names that lack the UTF-8 flag are decoded with code page 437.
            using (var archive = ZipFile.Open(gameZip, ZipArchiveMode.Read, Encoding.GetEncoding(437)))
            {
                System.Console.Out.WriteLine("archive open");
                try
                {
                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves any ".." segments in the entry name, so the
                        // containment check below sees the real destination.
                        var targetPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(gameDirectory, entry.FullName));

                        if (!IsInsideDirectory(targetPath, gameDirectory))
                        {
                            System.Console.Out.WriteLine("Skipping " + entry.FullName);
                            continue;
                        }

                        // Case-sensitive substring match on the full path; only the first match is
                        // kept. The path is recorded even if the file is later skipped because it
                        // is locked.
                        if (postinstall == "" && targetPath.Contains("postinstall.exe"))
                        {
                            postinstall = targetPath;
                        }

                        var targetFolder = System.IO.Path.GetDirectoryName(targetPath);

                        if (!Directory.Exists(targetFolder))
                        {
                            Directory.CreateDirectory(targetFolder);
                        }

                        // Directory entries end in '/'. GetFullPath turns that into the platform
                        // separator, so this branch only creates the folder and writes no file.
                        if (targetPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                        {
                            if (!Directory.Exists(targetPath))
                            {
                                Directory.CreateDirectory(targetPath);
                            }

                            System.Console.Out.WriteLine("Installing " + entry.FullName);

                        }
                        else 
                        {
                      
                            //don't try to extract if the file exists and is locked, it will only throw an exception.
                            if (!IsFileLocked(targetPath))
                            {
                                System.Console.Out.WriteLine("Installing " + entry.FullName);
                                entry.ExtractToFile(targetPath, true);
                            }
                        }
                        
                    }

                }
                catch (Exception e)
                {

                    System.Console.Out.WriteLine("Found invalid data while decoding : " + e.Message);
                    // Rethrows so that Install's handler decides between failing and relaunching
                    // elevated.
                    throw;
                }
            }
            
        }

        static void ExtractLauncher(string gameZip, string gameDirectory)
        {

            System.Console.Out.WriteLine("Opening archive");
            using (var archive = ZipFile.Open(gameZip, ZipArchiveMode.Read, Encoding.GetEncoding(437)))
            {
                System.Console.Out.WriteLine("archive open");
                try
                {
                    foreach (var entry in archive.Entries)
                    {
                        var targetPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(gameDirectory, entry.FullName));

                        if (!IsInsideDirectory(targetPath, gameDirectory))
                        {
                            System.Console.Out.WriteLine("Skipping " + entry.FullName);
                            continue;
                        }

                        if (postinstall == "" && targetPath.Contains("postinstall.exe"))
                        {
                            postinstall = targetPath;
                        }

                        var targetFolder = System.IO.Path.GetDirectoryName(targetPath);

                        if (!Directory.Exists(targetFolder))
                        {
                            Directory.CreateDirectory(targetFolder);
                        }

                        if (targetPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                        {
                            if (!Directory.Exists(targetPath))
                            {
                                Directory.CreateDirectory(targetPath);
                            }

                            System.Console.Out.WriteLine("Installing " + entry.FullName);

                        }
                        else if (entry.FullName.Contains("Installer"))
                        {
                            if (File.Exists(targetPath))
                            {
                                //Do not update the installer if it exists
                                System.Console.Out.WriteLine("Will not update the installer " + entry.FullName);

                            }
                            else 
                            {
                                System.Console.Out.WriteLine("Installing " + entry.FullName);
                                entry.ExtractToFile(targetPath, false);
                            }
                        }
                        else
                        {

                            //don't try to extract if the file exists and is locked, it will only throw an exception.
                            if (!IsFileLocked(targetPath))
                            {
                                System.Console.Out.WriteLine("Installing " + entry.FullName);
                                entry.ExtractToFile(targetPath, true);
                            }
                        }

                    }

                }
                catch (Exception e)
                {

                    System.Console.Out.WriteLine("Found invalid data while decoding : " + e.Message);
                    throw;
                }
            }

        }

        private static bool IsInsideDirectory(string targetPath, string baseDirectory)
        {
            // Appending a trailing separator stops sibling folders from matching. With base
            // C:\Game, a target of C:\Game2\a.dll fails the test against C:\Game\, while
            // C:\Game\a.dll passes.
            var basePath = System.IO.Path.GetFullPath(baseDirectory);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }

            // Comparison ignores case, matching how Windows treats paths.
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFileLocked(string file)
        {

            // A missing file counts as unlocked, so new files are always extracted.
            if (File.Exists(file))
            {
                var info = new FileInfo(file);
                try
                {
                    // Exclusive open fails with IOException when any other handle is open. An
                    // UnauthorizedAccessException is not caught here and reaches Install's
                    // elevation logic.
                    using (var stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        stream.Close();
                    }
                }
                catch (IOException)
                {
                    return true;
                }
            }


            return false;

        }

        static void PostInstall()
        {
            // When no entry matched, or the recorded file does not exist, only Complete is
            // printed.
            if (File.Exists(postinstall))
            {
                ProcessStartInfo procStartInfo = new ProcessStartInfo(postinstall);

                Process proc = new Process();
                proc.StartInfo = procStartInfo;
                // Starts the post-install program without waiting for it, so this installer can
                // exit while that program still runs.
                proc.Start();

                System.Console.Out.WriteLine("PostInstall");

            }
            else
            {
                System.Console.Out.WriteLine("Complete");
            }

        }

        /// <summary>
        /// Prints non-empty error lines received from a process, ignoring the null that marks the
        /// end of the stream and blank lines.
        /// </summary>
        static void Proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {

            if (e.Data == null)
            {
                return;
            }

            if (e.Data == "")
            {
                return;
            }

            System.Console.Out.WriteLine("Post Install Error: " + e.Data);
        }

        /// <summary>
        /// Prints non-empty output lines from a process and echoes Complete when a line is exactly
        /// Complete.
        /// </summary>
        static void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {

            if (e.Data == null)
            {
                return;
            }

            if (e.Data == "")
            {
                return;
            }

            System.Console.Out.WriteLine("Post Install Action: " + e.Data);

            if (e.Data == "Complete")
            {
                System.Console.Out.WriteLine("Complete");
            }
        }

        public static bool IsAdministrator()
        {
            // True when the current Windows identity is in the built-in Administrators role.
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }


        private static void RestartAsAdmin()
        {

            System.Console.Out.WriteLine("restarting as admin");
            restartcount++;

            var startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
            // The runas verb asks Windows to start the copy with elevation; the user may be
            // prompted.
            startInfo.Verb = "runas";
            // Trailing backslashes on the directory are doubled so that the closing quote is not
            // escaped. For example, C:\Game\ is sent as "C:\Game\\", which the new process parses
            // back to C:\Game\. The incremented count goes last.
            startInfo.Arguments = "\"" + GameZIP + "\" \"" + GameDirectory + new string('\\', GameDirectory.Length - GameDirectory.TrimEnd('\\').Length) + "\" \"" + FileToRestart + "\" \"" + restartcount.ToString() + "\"";

            Process.Start(startInfo);
            
        } 

        private static void RestartInstalled()
        {
            //Restart installed process
            string restartfile;
            List<string> FilesToRestart = FileToRestart.Split('#').ToList();

            // Only the first '#'-separated name is restarted, as GameDirectory\name.exe. For
            // example, TorveTix#Helper starts TorveTix.exe from the game directory.
            restartfile = Path.Combine(GameDirectory, FilesToRestart[0]) + ".exe";

            ProcessStartInfo processInfo = new ProcessStartInfo(restartfile);
            // Shell execute launches the program through the Windows shell instead of creating the
            // process directly.
            processInfo.UseShellExecute = true;
            Process.Start(processInfo);

        }

    }
}
