using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Fenroria.Stubs;

namespace Fenroria.Tests;

/// <summary>The stand-in server for this test run, and the prefs that point a copy of the program at it.</summary>
static class StandIn
{
    static Server? server;
    static readonly object gate = new();
    public static readonly HttpClient Http = new();

    public static Server Server
    {
        get
        {
            lock (gate)
            {
                if (server != null) return server;
                Site = Run.Folder();
                server = new Server(8700, Run.Folder(), Site);
                foreach (var (k, v) in Prefs(server)) Fenroria.Prefs.Set(k, v);
                return server;
            }
        }
    }

    /// <summary>The update site's folder.</summary>
    public static string Site = "";

    /// <summary>A browser for the consent pages: xdg-open that fetches the address and follows its redirect.</summary>
    public static string Browser()
    {
        var dir = Run.Folder();
        File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\nexec curl -s -o /dev/null -L \"$1\"\n");
        File.SetUnixFileMode(Path.Combine(dir, "xdg-open"), (UnixFileMode)0b111_101_101);
        return dir + ":" + Environment.GetEnvironmentVariable("PATH");
    }

    static Dictionary<string, string> Prefs(Server s) => new()
    {
        ["databaseURL"] = s.Base + "/db", ["authBase"] = s.Base + "/v1/", ["tokenURL"] = s.Base + "/token",
        ["webBase"] = s.Base + "/site/get/", ["cloudBase"] = s.Base + "/cloud",
    };

    /// <summary>A data folder for another copy, its prefs pointing at the stand-in, optionally signed in.</summary>
    public static string Home((string uid, string email, string refresh)? account = null, string name = "Someone", Server? at = null)
    {
        var home = Run.Folder();
        var prefs = new JsonObject();
        foreach (var (k, v) in Prefs(at ?? Server)) prefs[k] = v;
        if (account is { } a)
        {
            prefs["account"] = new JsonObject { ["name"] = name, ["email"] = a.email, ["uid"] = a.uid, ["verified"] = true };
            File.WriteAllText(Path.Combine(home, "account.key"), a.refresh);
        }
        File.WriteAllText(Path.Combine(home, "prefs.json"), prefs.ToJsonString());
        return home;
    }

    /// <summary>A new, confirmed account on the stand-in, the way a person makes one.</summary>
    public static (string uid, string email, string refresh) Account(string email)
    {
        var s = Server;
        var up = Post("/v1/accounts:signUp", new JsonObject { ["email"] = email, ["password"] = "secret1", ["returnSecureToken"] = true });
        Post("/v1/accounts:sendOobCode", new JsonObject { ["requestType"] = "VERIFY_EMAIL", ["idToken"] = up["idToken"]!.GetValue<string>() });
        Http.GetStringAsync(LastLink(email, "Confirm")).Wait();
        return (up["localId"]!.GetValue<string>(), email, up["refreshToken"]!.GetValue<string>());
    }

    static JsonNode Post(string path, JsonObject body) =>
        JsonNode.Parse(Http.PostAsJsonAsync(Server.Base + path, body).Result.Content.ReadAsStringAsync().Result)!;

    /// <summary>The newest link of a kind in the mail the stand-in "sent" to an address.</summary>
    public static string LastLink(string email, string kind)
    {
        var mail = File.Exists(Server.MailFile) ? File.ReadAllText(Server.MailFile) : "";
        var block = mail.Split("\n\n").Last(b => b.StartsWith("To: " + email + "\n") && b.Contains(kind));
        return block[(block.IndexOf("http", StringComparison.Ordinal))..].Trim();
    }
}
