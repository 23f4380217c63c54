/*
 * Drives the program's Account, Links and Callbacks code in this process against the local server
 * that StandIn.Server runs, calling it directly rather than starting separate copies of the
 * program. The constructor reads StandIn.Server first so the server is in place, then hands
 * MainThread a delegate that runs each action at once on the caller's thread. Each test makes its
 * own email address, so tests can share one server and never see each other's accounts.
 */
using Xunit;

namespace Fenroria.Tests;

/// <summary>The account through the stand-in, in this process: the program's own Account class against the sign-in service.</summary>
[Collection("InProcess")]
public class AccountTests
{
    /// <summary>
    /// Six hex characters from a fresh GUID keep addresses apart; two tests that shared one would
    /// get "already has an account".
    /// </summary>
    static string NewEmail() => "ann" + Guid.NewGuid().ToString("N")[..6] + "@example.com";

    public AccountTests()
    {
        // The value is discarded; reading the property only ensures it is evaluated before any
        // test body runs.
        _ = StandIn.Server;
        MainThread.Use(a => a());
    }

    [Fact]
    public async Task AnAccountIsMadeConfirmedSignedOutAndSignedInAgain()
    {
        var email = NewEmail();
        var a = new Account();
        await a.Create("Ann Lee", email, "secret1");
        Assert.Null(a.Error);
        Assert.Equal(Account.Stage.AwaitingConfirmation, a.CurrentStage);
        // LastLink finds the confirmation link the server recorded for this address, and a plain
        // GET on it confirms the account.
        await StandIn.Http.GetStringAsync(StandIn.LastLink(email, "Confirm"));
        // The account polls every four seconds while it waits for the link.
        Assert.True(Run.Until(() => a.IsVerified, 15));
        a.SignOut();
        Assert.False(a.IsVerified);
        // The name from Create wins over the third argument: the next assert expects "Ann Lee",
        // not "fallback".
        await a.SignIn(email, "secret1", "fallback");
        Assert.True(a.IsVerified);
        Assert.Equal("Ann Lee", a.Name);
        Assert.NotNull(await a.TryToken());
    }

    [Fact]
    public async Task EachRefusalGetsItsMessageAndAResetLinkIsWritten()
    {
        var email = NewEmail();
        var a = new Account();
        // Refused attempts leave the address free, so the third Create on the same email still
        // succeeds.
        await a.Create("", email, "secret1");
        Assert.Equal("Please enter your name.", a.Error);
        await a.Create("Ann", email, "123");
        Assert.Contains("at least 6 characters", a.Error);
        await a.Create("Ann", email, "secret1");
        Assert.Null(a.Error);
        var again = new Account();
        await again.Create("Ann", email, "secret1");
        Assert.Contains("already has an account", again.Error);
        await again.SignIn(email, "wrong-one", "Ann");
        Assert.Contains("isn’t right", again.Error);

        await again.ResetPassword(email);
        Assert.Contains("reset link", again.Info);
        // The new password is appended with "&", so the recorded reset link must already carry a
        // query string.
        await StandIn.Http.GetStringAsync(StandIn.LastLink(email, "Reset") + "&newPassword=better1");
        await again.SignIn(email, "better1", "Ann");
        Assert.Null(again.Error);
    }

    /// <summary>What the database answers, as the program reads it: a link nobody published reads expired, and old callbacks are cleared away.</summary>
    [Fact]
    public async Task AMissingLinkReadsExpiredAndOldCallbacksAreCleared()
    {
        Assert.Equal(Links.LookupResult.Expired, (await Links.Lookup(Links.NewID())).Item1);
        var (uid, email, refresh) = StandIn.Account(NewEmail());
        // This request is stamped 600 before Time.Now, so only the second one counts as live.
        await Callbacks.Post(new CallbackRequest { share = Time.Upper(Guid.NewGuid()), hosts = ["10.0.0.9"], port = 8460, at = Time.Now - 600 }, uid, "test");
        var live = Guid.NewGuid();
        await Callbacks.Post(new CallbackRequest { share = Time.Upper(live), hosts = ["10.0.0.9"], port = 8460, at = Time.Now }, uid, "test");
        Assert.Equal(Time.Upper(live), Assert.Single(await Callbacks.Take(uid, "test", g => g == live)).share);
        // Reading the raw database node after Take gives "null": both the taken request and the
        // old one are gone.
        Assert.Equal("null", await StandIn.Http.GetStringAsync($"{StandIn.Server.Base}/db/callbacks/{uid}.json?auth=test"));
    }
}
