/*
 * Keeps the user's sign-in state for the cloud account: the constructor restores it from
 * preferences and the secret store, the public actions move it between SignedOut,
 * AwaitingConfirmation and Verified, and other code gets short-lived tickets from ServiceToken or
 * TryToken. Every action goes through Run, which sets Working, clears Error and Info, turns any
 * exception into a readable message, and fires OnChange before and after. Call posts JSON to one
 * method of the sign-in service; Adopt takes the tokens from a sign-in reply and writes the
 * refresh token to SecretStore. While a confirmation is pending, a repeating poll keeps asking
 * until the address is verified or the stage changes.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Fenroria;

// Your Review account, so every one of your computers can find this one.
//
// The same project and the same rules file as Review's; each has its own data and its own addresses,
// so neither can see the other — and Review uses its account to get to its own cloud, which is
// separate from this.
//
// Nothing here is asked of anyone who doesn't set up a cloud address: pairing by hand never shows
// the account screen, and never signs in.
public sealed class Account
{
    // harness: the UID a signed-in build pretends to be, with no network and no confirmation
    public static readonly string TestUID = Environment.GetEnvironmentVariable("FENRORIA_HOME") != null
        ? Environment.GetEnvironmentVariable("FENRORIA_TEST_UID") : null;

    /// <summary>
    /// SignedOut until a stored refresh token and email exist or a sign-in succeeds;
    /// AwaitingConfirmation after a sign-up or an unverified sign-in; Verified once a lookup
    /// reports emailVerified.
    /// </summary>
    public enum Stage { SignedOut, AwaitingConfirmation, Verified }

    public Stage CurrentStage { get; private set; } = Stage.SignedOut;
    public string Name { get; private set; } = "";
    public string Email { get; private set; } = "";
    public string Uid { get; private set; } = "";

    public bool IsVerified => CurrentStage == Stage.Verified;
    public bool Working { get; private set; }
    /// <summary>
    /// Both are cleared at the start of every Run, so after an action at most the latest message of
    /// each kind remains.
    /// </summary>
    public string Error, Info;
    /// <summary>
    /// Survives SignOut, which removes only the "account" entry.
    /// </summary>
    public static string LastEmail => Prefs.Get("lastEmail");

    // session
    private string refreshToken;
    private string idToken;
    /// <summary>
    /// MinValue makes any cached ID token count as spent, so the first ServiceToken call goes to
    /// the refresh endpoint.
    /// </summary>
    private DateTime idExpires = DateTime.MinValue;

    /// <summary>
    /// Disposed on sign-out, on verification, before a restart, and by its own tick once the stage
    /// has moved on.
    /// </summary>
    private IDisposable poll; // re-checks while we're waiting for the link
    public Action OnVerified;
    public Action OnChange;

    public Account()
    {
        // Name, email and uid load even without a secret, but the stage leaves SignedOut only when
        // the refresh token is readable and the email is non-empty.
        var a = Prefs.GetObject("account");
        if (a != null)
        {
            Name = a["name"]?.GetValue<string>() ?? "";
            Email = a["email"]?.GetValue<string>() ?? "";
            Uid = a["uid"]?.GetValue<string>() ?? "";
            refreshToken = SecretStore.Read();
            if (refreshToken != null && Email.Length > 0)
            {
                // you're still signed in; don't show the account screen until a sign-in fails
                CurrentStage = (a["verified"]?.GetValue<bool>() ?? false) ? Stage.Verified : Stage.AwaitingConfirmation;
            }
        }
        // Resumes waiting for the link after a restart.
        if (CurrentStage == Stage.AwaitingConfirmation) StartPolling();

        // The harness overrides whatever was restored; a poll started just above stops itself on
        // its next tick, since the stage is now Verified.
        var test = TestUID;
        if (test != null)
        {
            Uid = test;
            Email = test + "@test.invalid";
            Name = Environment.GetEnvironmentVariable("FENRORIA_TEST_NAME") ?? test;
            refreshToken = "test";
            CurrentStage = Stage.Verified;
        }
    }

    // -- actions

    public async Task Create(string name, string email, string password)
    {
        var n = name.Trim();
        // Lowercased so the same address typed in any case is one account and one lastEmail.
        var e = email.Trim().ToLowerInvariant();
        // Checked before Run, so this error shows without Working ever being set.
        if (n.Length == 0)
        {
            Error = "Please enter your name."; Changed(); return;
        }
        await Run(async () =>
        {
            var reply = await Call("accounts:signUp", new JsonObject
            {
                ["email"] = e, ["password"] = password, ["returnSecureToken"] = true
            });
            // Must come before the update call, which needs the idToken that Adopt sets.
            Adopt(reply, n);
            // Stores the name with the service, so a later SignIn on another computer reads it
            // back as displayName.
            await Call("accounts:update", new JsonObject
            {
                ["idToken"] = idToken ?? "", ["displayName"] = n, ["returnSecureToken"] = false
            });
            await SendConfirmation();
            CurrentStage = Stage.AwaitingConfirmation;
            Save();
            StartPolling();
        });
    }

    /// <summary>
    /// fallbackName is used only when the service holds no display name.
    /// </summary>
    public async Task SignIn(string email, string password, string fallbackName)
    {
        var e = email.Trim().ToLowerInvariant();
        await Run(async () =>
        {
            var reply = await Call("accounts:signInWithPassword", new JsonObject
            {
                ["email"] = e, ["password"] = password, ["returnSecureToken"] = true
            });
            var named = reply["displayName"]?.GetValue<string>();
            Adopt(reply, string.IsNullOrEmpty(named) ? fallbackName : named);
            // Forces a fresh ticket and a lookup; on a verified address this sets Verified, saves
            // and fires OnVerified.
            await RefreshVerification();
            if (CurrentStage != Stage.Verified)
            {
                await SendConfirmation();
                CurrentStage = Stage.AwaitingConfirmation;
                StartPolling();
            }
            // Runs on both paths, so the stored verified flag matches the stage just reached.
            Save();
        });
    }

    public Task ResendConfirmation()
    {
        return Run(async () =>
        {
            await SendConfirmation();
            Info = "Sent again to " + Email + ". Check your inbox (and spam).";
        });
    }

    public async Task ResetPassword(string email)
    {
        var e = email.Trim().ToLowerInvariant();
        // As in Create, an empty address fails without touching the network or Working.
        if (e.Length == 0) { Error = "Enter your email first."; Changed(); return; }
        await Run(async () =>
        {
            await Call("accounts:sendOobCode", new JsonObject { ["requestType"] = "PASSWORD_RESET", ["email"] = e });
            Info = "A password reset link is on its way to " + e + ".";
        });
    }

    public Task CheckNow() => Run(RefreshVerification);

    /// <summary>
    /// Clears the session and both stored copies; Name and Email stay in memory, and lastEmail
    /// stays in preferences.
    /// </summary>
    public void SignOut()
    {
        poll?.Dispose();
        CurrentStage = Stage.SignedOut;
        refreshToken = null;
        idToken = null;
        Uid = "";
        SecretStore.Delete();
        Prefs.Remove("account");
        Changed();
    }

    // -- mechanics

    private async Task Run(Func<Task> body)
    {
        // OnChange fires first so a listener can show Working while the body runs.
        Working = true; Error = null; Info = null; Changed();
        try { await body(); }
        catch (Exception ex) { Error = Friendly(ex); }
        // Reached on success and failure alike, so Working never stays stuck on.
        Working = false; Changed();
    }

    private void Changed() => OnChange?.Invoke();

    /// <summary>
    /// Throws before changing any field if the token, refresh token or user ID is missing.
    /// </summary>
    private void Adopt(JsonObject r, string name)
    {
        var idTok = r["idToken"]?.GetValue<string>();
        var refTok = r["refreshToken"]?.GetValue<string>();
        var localId = r["localId"]?.GetValue<string>();
        if (idTok == null || refTok == null || localId == null)
            throw new FenroriaException("Unexpected reply from the sign-in service.");

        idToken = idTok;
        refreshToken = refTok;
        // expiresIn is read as a string of seconds, falling back to 3600; subtracting 120 renews
        // early, e.g. "3600" gives an expiry 58 minutes from now.
        var secs = double.TryParse(r["expiresIn"]?.GetValue<string>(), out var s) ? s : 3600;
        idExpires = DateTime.UtcNow.AddSeconds(secs - 120);
        Uid = localId;
        // Keeps the current email when the reply carries none.
        Email = (r["email"]?.GetValue<string>() ?? Email).ToLowerInvariant();
        Name = name;
        SecretStore.Write(refTok);
    }

    /// A current ticket; getting a fresh one if the old one is spent.
    public async Task<string> ServiceToken()
    {
        if (TestUID != null) return "test";
        // Reuses the cached ticket until its early expiry.
        if (idToken != null && DateTime.UtcNow < idExpires) return idToken;
        if (refreshToken == null) throw new FenroriaException("Please sign in again.");
        var body = new StringContent($"grant_type=refresh_token&refresh_token={refreshToken}",
            Encoding.UTF8, "application/x-www-form-urlencoded");
        var resp = await Cloud.Http.PostAsync(AccountConfig.TokenURL + "?key=" + AccountConfig.ApiKey, body);
        var reply = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
        var idTok = reply?["id_token"]?.GetValue<string>();
        if (idTok == null) throw new FenroriaException("Please sign in again.");
        idToken = idTok;
        var secs = double.TryParse(reply?["expires_in"]?.GetValue<string>(), out var s) ? s : 3600;
        idExpires = DateTime.UtcNow.AddSeconds(secs - 120);
        var rot = reply?["refresh_token"]?.GetValue<string>();
        // A returned refresh token replaces the old one in memory and on disk.
        if (rot != null) { refreshToken = rot; SecretStore.Write(rot); }
        return idTok;
    }

    /// No throwing: "no account, not available" and "no connection, try again" look the same to a caller
    /// anyway, and both mean the same thing — say nothing, get out of the way.
    public async Task<string> TryToken()
    {
        if (TestUID != null) return "test";
        // Any failure, including no account, becomes null.
        try { return await ServiceToken(); } catch { return null; }
    }

    private async Task SendConfirmation()
    {
        var token = await ServiceToken();
        await Call("accounts:sendOobCode", new JsonObject { ["requestType"] = "VERIFY_EMAIL", ["idToken"] = token });
    }

    private async Task RefreshVerification()
    {
        // Expiring the cache makes the lookup use a freshly issued ticket rather than the cached
        // one.
        idExpires = DateTime.MinValue;
        var token = await ServiceToken();
        var reply = await Call("accounts:lookup", new JsonObject { ["idToken"] = token });
        // Only the first user in the reply is checked; a missing or empty array leaves the stage
        // unchanged.
        var user = (reply["users"] as JsonArray)?.FirstOrDefault() as JsonObject;
        if (user != null && user["emailVerified"]?.GetValue<bool>() == true)
        {
            var named = user["displayName"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(named)) Name = named;
            CurrentStage = Stage.Verified;
            poll?.Dispose();
            Save();
            OnVerified?.Invoke();
        }
    }

    // The link confirms from your browser, in another app; nothing comes back to wake this account,
    // and the sign-in isn't really verified until something asks. Ask, while something is pending.
    private void StartPolling()
    {
        poll?.Dispose();
        // MainThread.Every repeats the tick at interval 4; each tick starts the check through
        // MainThread.Run rather than awaiting it.
        poll = MainThread.Every(4, () =>
        {
            if (CurrentStage != Stage.AwaitingConfirmation) { poll?.Dispose(); return; }
            MainThread.Run(async () =>
            {
                // A failed check is dropped and retried on the next tick; OnChange fires only
                // after one that completes.
                try { await RefreshVerification(); Changed(); } catch { }
            });
        });
    }

    private void Save()
    {
        // No tokens go into preferences; the refresh token lives only in SecretStore.
        Prefs.SetObject("account", new JsonObject
        {
            ["name"] = Name, ["email"] = Email, ["uid"] = Uid,
            ["verified"] = CurrentStage == Stage.Verified
        });
        if (Email.Length > 0) Prefs.Set("lastEmail", Email);
    }

    // one call to the sign-in service
    private static async Task<JsonObject> Call(string method, JsonObject body)
    {
        var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        var resp = await Cloud.Http.PostAsync(
            AccountConfig.AuthBase + method + "?key=" + AccountConfig.ApiKey, content);
        var text = await resp.Content.ReadAsStringAsync();
        JsonObject reply;
        // An empty or non-JSON body becomes an empty object, so a failed status still throws, with
        // "UNKNOWN" as the code.
        try { reply = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch { reply = new JsonObject(); }
        if (!resp.IsSuccessStatusCode)
            throw new AccountException((reply["error"] as JsonObject)?["message"]?.GetValue<string>() ?? "UNKNOWN");
        return reply;
    }

    private static string Friendly(Exception error)
    {
        var message = error is AccountException m ? m.Message : error.Message;
        // Matches on the first word, e.g. a message beginning "WEAK_PASSWORD :" becomes
        // "WEAK_PASSWORD".
        switch (message.Split(' ')[0])
        {
            case "EMAIL_EXISTS": return "That email already has an account (Review or Fenroria) — choose Sign In instead.";
            case "INVALID_EMAIL": return "That email address doesn’t look right.";
            case "WEAK_PASSWORD":
            case "WEAK_PASSWORD:": return "Choose a password of at least 6 characters.";
            case "INVALID_LOGIN_CREDENTIALS":
            case "INVALID_PASSWORD":
            case "EMAIL_NOT_FOUND":
                return "Email or password isn’t right. (Passwords are case-sensitive — if it still fails, " +
                       "use Forgot password and set a new one.)";
            case "TOO_MANY_ATTEMPTS_TRY_LATER": return "Too many tries — wait a few minutes and try again.";
            case "USER_DISABLED": return "This account has been turned off.";
            case "OPERATION_NOT_ALLOWED": return "Email sign-in isn’t switched on in Firebase yet.";
            default:
                // Catches codes with text joined on, such as "WEAK_PASSWORD:..." with no space.
                if (message.StartsWith("WEAK_PASSWORD")) return "Choose a password of at least 6 characters.";
                // A network failure has no service code, so it is recognised by its exception
                // type.
                if (error is System.Net.Http.HttpRequestException) return "Can’t reach the internet.";
                return "Sign-in problem: " + message;
        }
    }
}

/// <summary>
/// Carries the service's raw error code for Friendly to map.
/// </summary>
public sealed class AccountException : Exception
{
    public AccountException(string m) : base(m) { }
}
