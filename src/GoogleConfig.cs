namespace Fenroria
{
    /// <summary>The app's own Google Cloud client (installed-app type) and web API key. They only identify the app: Google's own
    /// per-user consent screen is what guards the data.</summary>
    internal static class GoogleConfig
    {
        /// <summary>
        /// The client ID and secret form one installed-app pair and are sent together.
        /// </summary>
        public const string ClientID = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        public const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        /// <summary>
        /// Separate from AccountConfig.ApiKey, which serves sign-in and the account database.
        /// </summary>
        public const string ApiKey = "YOUR_GOOGLE_API_KEY";

        // drive.file: this app's own files (its mirror) and only what the user picks in Drive's own picker — never the rest of their Drive.
        public const string Scope = "https://www.googleapis.com/auth/drive.file";
    }
}
