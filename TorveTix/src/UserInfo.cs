namespace TorveTix
{
    /// <summary>
    /// The signed-in user, as the login answer gives it.
    /// </summary>
    public class UserInfo
    {
        public string Email;
        public string BubbleID;
        public string ArenaName;
        public string Subscription;
        public bool IsValid;
        public string UserStream;
        public string SessionKey;
        public bool UserSignedUp;
        public UserAuthentication Authentication = new UserAuthentication();
    }

    public class UserAuthentication
    {
        public AuthenticationEmail Email = new AuthenticationEmail();
    }

    public class AuthenticationEmail
    {
        public string Email;
    }

    public static class StaticUserInfo
    {
        public static string Email;
        public static string SessionKey;
        public static string ArenaName;

        public static void SetStaticUserInfo(UserInfo userInfo)
        {
            Email = userInfo.Email;
            SessionKey = userInfo.SessionKey;
            ArenaName = userInfo.ArenaName;
        }
    }

    /// <summary>
    /// The launcher versions a game accepts, as the download domain gives them.
    /// </summary>
    public class GameCompatibility
    {
        public string minlauncher;
        public string maxlauncher;
    }
}
