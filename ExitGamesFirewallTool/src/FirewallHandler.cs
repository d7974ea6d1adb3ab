/*
 * Adds an inbound allow rule for a program by running Windows' netsh, and tells whether the
 * process has the Administrator role. AuthorizeApplication builds the netsh arguments and can
 * delete same-named rules first. Each command goes through RunNetsh, which runs netsh without a
 * window, traces its output and turns the exit code into a bool.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace ExitGames.FirewallTool
{
    public static class FirewallHandler
    {
        public static bool IsAdmin()
        {
            // Looks at the token of the current process, so under UAC an administrator who is not
            // elevated gets false.
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Adds an inbound allow rule named title for the program at path through Windows' netsh.
        /// With replace, the rules of that name are deleted first. Returns whether netsh added the rule.
        /// </summary>
        public static bool AuthorizeApplication(string title, string path, string descr, bool replace)
        {
            if (replace)
            {
                // The result of the delete is ignored, so having no rule of that name does not
                // stop the add.
                RunNetsh("advfirewall firewall delete rule name=\"" + title + "\"");
            }

            string args = "advfirewall firewall add rule name=\"" + title + "\" dir=in action=allow program=\"" + path + "\" enable=yes";
            if (!string.IsNullOrEmpty(descr))
            {
                args += " description=\"" + descr + "\"";
            }

            return RunNetsh(args);
        }

        private static bool RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };

                using (Process process = Process.Start(startInfo))
                {
                    // All output is read before WaitForExit, so netsh cannot block on a full
                    // output pipe while this waits for it.
                    Trace.WriteLine(process.StandardOutput.ReadToEnd());
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("netsh could not be started: " + e.Message);
                // Failing to start netsh counts as failure, the same as a nonzero exit code.
                return false;
            }
        }
    }
}
