/*
 * Writes a message to Logging's log with its category in front.
 */
namespace TorveTix
{
    public static class CustomLogger
    {
        public static void Log(string message, string category)
        {
            Helpers.Logging.Log(category + ": " + message);
        }
    }
}
