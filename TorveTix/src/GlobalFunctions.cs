using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;

namespace TorveTix
{
    public static class GlobalFunctions
    {
        public static void DisplayInfo(string title, string text)
        {
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void DisplayError(string title, string text, string detail)
        {
            Helpers.Logging.Log(title + " : " + text + " : " + detail);
            MessageBox.Show(text + Environment.NewLine + Environment.NewLine + detail, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Asks a yes/no question whose title and text are resource keys: true for yes, false for no,
        /// null when the box is closed otherwise.
        /// </summary>
        public static bool? DisplayChoice(string titleKey, string textKey)
        {
            MessageBoxResult result = MessageBox.Show(Localization.rm.GetString(textKey), Localization.rm.GetString(titleKey), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                return true;
            }
            if (result == MessageBoxResult.No)
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Writes obj as JSON to fileName in folder, creating the folder. fileName may start with a
        /// separator, as callers concatenate it.
        /// </summary>
        public static void SerializeFile(string folder, string fileName, object obj, Type type)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName.TrimStart('\\', '/')), JsonConvert.SerializeObject(obj, type, Formatting.Indented, null));
        }

        /// <summary>
        /// Ends every running program of the catalogue's games.
        /// </summary>
        public static void StopApps()
        {
            foreach (GameDefinition game in MainPage.gameDefinitions ?? new System.Collections.Generic.List<GameDefinition>())
            {
                foreach (string executable in game.Executables)
                {
                    foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("Stop apps : Exception : " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whether the server answers at all.
        /// </summary>
        public static async Task<bool> GetInternetStatusAsync()
        {
            try
            {
                using HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
                using HttpResponseMessage response = await client.GetAsync(GlobalValues.ApiUrl);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Internet status : Exception : " + e.Message);
                return false;
            }
        }
    }
}
