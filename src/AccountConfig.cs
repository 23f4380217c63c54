namespace Fenroria
{
    /// <summary>The two values the app needs before it can talk to its account backend. Sign-in and the account database fail
    /// without them.</summary>
    public static class AccountConfig
    {
        /// <summary>Firebase web API key: sign-in and the account database.</summary>
        public const string ApiKey = "YOUR_FIREBASE_API_KEY";

        /// <summary>Realtime Database URL of that Firebase project.</summary>
        public const string DatabaseURL = "https://accounts-database.example";
    }
}
