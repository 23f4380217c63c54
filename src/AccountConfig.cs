namespace Fenroria
{
    /// <summary>The two values the app needs before it can talk to its account backend. Sign-in and the account database fail
    /// without them.</summary>
    public static class AccountConfig
    {
        /// <summary>Firebase web API key: sign-in and the account database.</summary>
        public const string ApiKey = "YOUR_FIREBASE_API_KEY";

        /// <summary>Realtime Database URL of that Firebase project; the databaseURL setting points it elsewhere.</summary>
        public static string DatabaseURL => (Prefs.Get("databaseURL") ?? "https://project-rtdb.example").TrimEnd('/');

        /// <summary>The sign-in service's base address (authBase) and its token renewal (tokenURL).</summary>
        public static string AuthBase => Prefs.Get("authBase") ?? "https://identitytoolkit.googleapis.com/v1/";
        /// <summary>
        /// Like AuthBase, a tokenURL setting is used exactly as given; only DatabaseURL has its
        /// trailing '/' removed.
        /// </summary>
        public static string TokenURL => Prefs.Get("tokenURL") ?? "https://securetoken.googleapis.com/v1/token";
    }
}
