// STAND-IN (see Server.cs): the sign-in service — sign-up, sign-in, display name, confirmation and
// reset e-mails, look-up and token renewal — with a real user table. The e-mails it would send are
// appended to DATA/mail.txt; their links open pages this server serves.
using System.Net;
using System.Text.Json.Nodes;

namespace Fenroria.Stubs;

public sealed partial class Server
{
    sealed class User
    {
        public string Uid = NewKey(21), Email = "", Password = "", Name = "";
        public bool Verified;
    }

    readonly Dictionary<string, User> users = new();          // by lower-case e-mail
    readonly Dictionary<string, User> idTokens = new(), refreshTokens = new();
    readonly Dictionary<string, (User user, bool reset)> oobCodes = new();

    public string MailFile => Path.Combine(Data, "mail.txt");

    /// <summary>The user a database ticket stands for: "test" is the harness's ticket (FENRORIA_TEST_UID builds) and stands for anyone.</summary>
    (string uid, string email)? Who(string? token)
    {
        if (token == null) return null;
        if (token == "test") return ("*", "*");
        lock (gate) return idTokens.TryGetValue(token, out var u) ? (u.Uid, u.Email) : null;
    }

    static void Fail(HttpListenerContext ctx, string message) =>
        Reply(ctx, 400, new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = message } });

    JsonObject Session(User u)
    {
        var id = NewKey(); var refresh = NewKey();
        // Tokens here never expire and are never removed, though expiresIn says 3600; Firebase ID
        // tokens stop working an hour after they are issued.
        idTokens[id] = u; refreshTokens[refresh] = u;
        return new JsonObject
        {
            ["idToken"] = id, ["refreshToken"] = refresh, ["localId"] = u.Uid, ["email"] = u.Email,
            ["expiresIn"] = "3600", ["displayName"] = u.Name, ["registered"] = true,
        };
    }

    void Mail(User u, bool reset)
    {
        var code = NewKey();
        // Codes here stay valid until they are used; Firebase's e-mail action codes expire after a
        // time.
        oobCodes[code] = (u, reset);
        var link = reset ? $"{Base}/reset?oobCode={code}" : $"{Base}/confirm?oobCode={code}";
        File.AppendAllText(MailFile, $"To: {u.Email}\n{(reset ? "Reset your password" : "Confirm your e-mail")}: {link}\n\n");
    }

    void Accounts(HttpListenerContext ctx, string path)
    {
        lock (gate)
        {
            if (path == "/token")
            {
                var f = Form(ctx);
                if (f.GetValueOrDefault("grant_type") != "refresh_token" || !refreshTokens.TryGetValue(f.GetValueOrDefault("refresh_token") ?? "", out var owner))
                { Fail(ctx, "INVALID_REFRESH_TOKEN"); return; }
                var id = NewKey();
                idTokens[id] = owner;
                Reply(ctx, 200, new JsonObject
                {
                    ["id_token"] = id, ["refresh_token"] = f["refresh_token"], ["expires_in"] = "3600",
                    ["user_id"] = owner.Uid, ["token_type"] = "Bearer",
                });
                return;
            }
            if (path is "/confirm" or "/reset")
            {
                var q = ctx.Request.QueryString;
                if (!oobCodes.TryGetValue(q["oobCode"] ?? "", out var oob) || oob.reset != (path == "/reset"))
                { Reply(ctx, 400, "<p>This link has expired or was already used.</p>", "text/html"); return; }
                if (!oob.reset) { oob.user.Verified = true; oobCodes.Remove(q["oobCode"]!); Reply(ctx, 200, "<p>Your e-mail is confirmed.</p>", "text/html"); return; }
                if (q["newPassword"] is not { Length: >= 6 } pw)
                {
                    Reply(ctx, 200, $"<form>New password for {WebUtility.HtmlEncode(oob.user.Email)}: <input type=hidden name=oobCode value=\"{q["oobCode"]}\">" +
                                    "<input type=password name=newPassword minlength=6> <button>Save</button></form>", "text/html");
                    return;
                }
                oob.user.Password = pw;
                oobCodes.Remove(q["oobCode"]!);
                Reply(ctx, 200, "<p>Your password is changed.</p>", "text/html");
                return;
            }

            var body = JsonBody(ctx) as JsonObject ?? new JsonObject();
            string? S(string k) => body[k]?.GetValue<string>();
            var email = S("email")?.Trim().ToLowerInvariant() ?? "";
            User? ByToken() => idTokens.GetValueOrDefault(S("idToken") ?? "");
            switch (path["/v1/accounts:".Length..])
            {
                case "signUp":
                    if (!email.Contains('@') || !email.Contains('.')) { Fail(ctx, "INVALID_EMAIL"); return; }
                    if ((S("password") ?? "").Length < 6) { Fail(ctx, "WEAK_PASSWORD : Password should be at least 6 characters"); return; }
                    if (users.ContainsKey(email)) { Fail(ctx, "EMAIL_EXISTS"); return; }
                    var created = users[email] = new User { Email = email, Password = S("password")! };
                    Reply(ctx, 200, Session(created));
                    return;
                case "signInWithPassword":
                    if (!users.TryGetValue(email, out var u) || u.Password != S("password")) { Fail(ctx, "INVALID_LOGIN_CREDENTIALS"); return; }
                    Reply(ctx, 200, Session(u));
                    return;
                case "update":
                    // Only displayName is applied here; Firebase's update also changes an e-mail,
                    // password or photo URL sent in the same call.
                    if (ByToken() is not { } named) { Fail(ctx, "INVALID_ID_TOKEN"); return; }
                    if (S("displayName") is { } name) named.Name = name;
                    Reply(ctx, 200, new JsonObject { ["localId"] = named.Uid, ["email"] = named.Email, ["displayName"] = named.Name });
                    return;
                case "sendOobCode":
                    var reset = S("requestType") == "PASSWORD_RESET";
                    var to = reset ? users.GetValueOrDefault(email) : ByToken();
                    if (to == null) { Fail(ctx, reset ? "EMAIL_NOT_FOUND" : "INVALID_ID_TOKEN"); return; }
                    Mail(to, reset);
                    Reply(ctx, 200, new JsonObject { ["email"] = to.Email });
                    return;
                case "lookup":
                    if (ByToken() is not { } me) { Fail(ctx, "INVALID_ID_TOKEN"); return; }
                    Reply(ctx, 200, new JsonObject { ["users"] = new JsonArray(new JsonObject
                    {
                        ["localId"] = me.Uid, ["email"] = me.Email, ["emailVerified"] = me.Verified, ["displayName"] = me.Name,
                    }) });
                    return;
                default:
                    Fail(ctx, "OPERATION_NOT_ALLOWED");
                    return;
            }
        }
    }
}
