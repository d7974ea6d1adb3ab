/*
 * Kills every PhotonSocketServer process and waits up to 5 seconds for each to exit. A process
 * that has already exited or cannot be killed is traced and skipped.
 */
using System;
using System.Diagnostics;

namespace TorveTix
{
    public static class PhotonManager
    {
        /// <summary>
        /// Ends the local Photon server's processes.
        /// </summary>
        public static void StopPhoton()
        {
            foreach (Process process in Process.GetProcessesByName("PhotonSocketServer"))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Stop Photon : Exception : " + e.Message);
                }
            }
        }
    }
}
