/*
 * Each endpoint is a property computed on every read: the current ApiUrl followed by a fixed path.
 */
namespace TorveTix
{
    /// <summary>
    /// The server's endpoints, built on the ApiUrl setting.
    /// </summary>
    public static class ConstLibrary
    {
        /// <summary>
        /// ApiUrl must end with '/' for this to work. With ApiUrl "a/" this gives "a/login", but
        /// with "a" it gives "alogin".
        /// </summary>
        public static string LOGIN_URL => GlobalValues.ApiUrl + "login";
        public static string GET_SESSIONS_URL => GlobalValues.ApiUrl + "sessions";
        public static string GET_PARTIES_URL => GlobalValues.ApiUrl + "parties";
        public static string END_PARTY_URL => GlobalValues.ApiUrl + "endparty";
        public static string LEAVE_PARTY_URL => GlobalValues.ApiUrl + "leaveparty";
        public static string PARTY_INPROGRESS_URL => GlobalValues.ApiUrl + "partyinprogress";
        public static string RESET_PARTY_URL => GlobalValues.ApiUrl + "resetparty";
        public static string DELETE_PARTY_URL => GlobalValues.ApiUrl + "deleteparty";
        public static string SESSIONS_FORM_URL => GlobalValues.ApiUrl + "sessionform";
        public static string ROUND_FORM_URL => GlobalValues.ApiUrl + "roundform";
    }
}
