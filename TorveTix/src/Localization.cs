/*
 * One shared ResourceManager for the TorveTix.Strings resources; lookups follow the current UI
 * culture.
 */
using System.Resources;

namespace TorveTix
{
    public static class Localization
    {
        public static ResourceManager rm = new ResourceManager("TorveTix.Strings", typeof(Localization).Assembly);
    }
}
