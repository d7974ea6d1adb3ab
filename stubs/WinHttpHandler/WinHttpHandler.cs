// Stand-in for System.Net.Http.WinHttpHandler off Windows (that package throws
// PlatformNotSupportedException there): a handler of that name that hands on to HttpClientHandler.
// On Windows the launcher uses the real package instead.
namespace System.Net.Http
{
    public class WinHttpHandler : HttpClientHandler
    {
    }
}
