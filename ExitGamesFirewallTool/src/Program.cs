/*
 * Reads command-line arguments of the form key:value to get a title, an executable path, an
 * optional description and wait/replace flags, then asks FirewallHandler to authorize that
 * executable in Windows Firewall. Every path ends in Exit, which prints a message, optionally
 * waits for a key and ends the process.
 */
using System;

namespace ExitGames.FirewallTool
{
    public class Program
    {
        private const string InfoTxt =
            "Two arguments needed. 'title:<title>' and  'path:<pathWithExe>'. Optional: 'wait:<true|false>'.";

        public static void Main(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                Exit(true, false, InfoTxt);
                return;
            }

            string title = null;
            string path = null;
            bool wait = false;
            bool replace = true;
            string descr = null;
            // Each argument is tested against every prefix, case-sensitively; a repeated key
            // overwrites the earlier value, and unmatched arguments are ignored.
            foreach (string arg in args)
            {
                if (arg.StartsWith("title:"))
                {
                    title = arg.Substring("title:".Length);
                }

                if (arg.StartsWith("path:"))
                {
                    path = arg.Substring("path:".Length);
                }

                if (arg.StartsWith("descr:"))
                {
                    descr = arg.Substring("descr:".Length);
                }

                if (arg.StartsWith("wait:"))
                {
                    bool.TryParse(arg.Substring("wait:".Length), out wait);
                }

                if (arg.StartsWith("replace:"))
                {
                    // An unparsable value such as "replace:yes" makes TryParse write false,
                    // overriding the default of true; wait behaves the same way.
                    bool.TryParse(arg.Substring("replace:".Length), out replace);
                }
            }

            // Exit ends the process, so without admin rights the title and path checks never run.
            if (!FirewallHandler.IsAdmin())
            {
                Exit(true, wait, "Admin rights required to modify Windows Firewall. Please execute with sufficient rights.");
            }

            if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(path))
            {
                Exit(true, false, InfoTxt);
            }

            string exitMsg = $"Program '{title}' was added to Windows Firewall.";
            bool result = FirewallHandler.AuthorizeApplication(title, path, descr, replace);
            if (!result)
            {
                exitMsg = $"Failed to add '{title}' ({path}) to Windows Firewall.";
            }

            // The exit code is 0 even when authorization failed; only the message tells the two
            // outcomes apart.
            Exit(false, wait, exitMsg);
        }

        private static void Exit(bool errorCase, bool wait, string txt)
        {
            if (!string.IsNullOrEmpty(txt))
            {
                Console.Out.WriteLine(txt);
            }

            if (wait)
            {
                Console.Out.WriteLine("\nPress any key to exit.");
                Console.ReadKey(false);
            }

            // Errors give exit code 1 and other runs give 0.
            Environment.Exit(errorCase ? 1 : 0);
        }
    }
}
