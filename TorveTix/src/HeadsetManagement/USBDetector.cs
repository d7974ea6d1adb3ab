/*
 * Runs `adb devices`, keeps the serials from the lines whose state is "device", and writes their
 * count and serials into the main window's ConnectedHeadsets text. If adb fails to run, the error
 * is traced and the window shows 0 headsets. MainWindow's constructor sets the window through the
 * shared Instance; when no window is set, the list is built but not shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TorveTix.HeadsetManagement
{
    /// <summary>
    /// Finds the headsets attached over USB, through `adb devices`, and shows them on the main window.
    /// </summary>
    public class USBDetector
    {
        public static USBDetector Instance = new USBDetector();
        public MainWindow _MainWindow;

        public void RefreshConnectedDevices()
        {
            List<string> devices = new List<string>();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("adb", "devices")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Lines with any other state, such as unauthorized or offline, are left out, and
                // so is the header.
                using (Process adb = Process.Start(startInfo))
                {
                    // Each attached device is a line "<serial>\tdevice" after the header.
                    devices = adb.StandardOutput.ReadToEnd().Split('\n')
                        .Select(line => line.Trim().Split('\t'))
                        .Where(parts => parts.Length == 2 && parts[1] == "device")
                        .Select(parts => parts[0]).ToList();
                    // ReadToEnd already waited for adb to close its output, so this wait is capped
                    // at 5 seconds.
                    adb.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("USB devices : Exception : " + e.Message);
            }

            if (_MainWindow != null)
            {
                // Two devices A and B give "Headsets: 2 (A, B)", and none gives "Headsets: 0".
                _MainWindow.ConnectedHeadsets.Text = "Headsets: " + devices.Count + (devices.Count > 0 ? " (" + string.Join(", ", devices) + ")" : "");
            }
        }
    }
}
