using Evnomex.Auth;
using Evnomex.Hub;
using Xunit;

namespace Evnomex.Tests.Hub;

/// <summary>Account sign-in against the stand-in's account service; the test plays the browser.</summary>
public sealed class AccountsTests(StandInHub server) : IClassFixture<StandInHub>
{
    private readonly string appId = "evnomex-test-" + Guid.NewGuid().ToString("N");
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    private HubServices Hub() => server.Hub(server.Config(appId));

    /// <summary>Starts a sign-in and answers the authorize page as the user would, following its redirect to the loopback.</summary>
    private async Task<Identity> SignInAsync(HubServices hub, string answer, bool createAccount = false, string? provider = null)
    {
        // The sign-in is started but not awaited. While it waits for the redirect, the test
        // requests the URL it gave the browser, with the answer appended as one more query
        // parameter.
        var signIn = hub.Garvetra.SignInAsync(createAccount, Cancel, provider);
        using var page = await server.Http.GetAsync(hub.Browser.LastUrl + "&" + answer, Cancel);
        return await signIn;
    }

    [Fact]
    public async Task SignInThroughTheBrowserIsRestoredOnTheNextStart()
    {
        var hub = Hub();
        var alice = await SignInAsync(hub, "user=Alice", createAccount: true);
        Assert.Equal("Alice", alice.DisplayName);
        Assert.False(alice.IsGuest);
        Assert.Equal("garvetra", hub.ActiveAuth?.Name);
        Assert.Equal("Alice", await hub.IdentityNameAsync());

        var next = Hub();
        Assert.True(next.Garvetra.Restore());
        Assert.Equal(alice, next.Garvetra.CurrentIdentity);
        Assert.True(await next.Garvetra.RefreshAsync(Cancel));
        Assert.Equal("garvetra", next.ActiveAuth?.Name);
        Assert.NotEmpty(await next.ActiveAuth!.TokenAsync(Cancel));

        // Continuing as guest while the account stays stored makes the guest the one in use.
        await next.Guest.SignInAsync(Cancel);
        Assert.Equal("guest", next.ActiveAuth?.Name);
    }

    [Fact]
    public async Task RefreshAfterSignOutElsewhereIsRefusedAndDropsToGuest()
    {
        var hub = Hub();
        await SignInAsync(hub, "user=Bob", provider: "steam");
        var other = Hub();
        Assert.True(other.Garvetra.Restore());

        await hub.Garvetra.SignOutAsync(Cancel);
        Assert.Null(hub.ActiveAuth);
        // New services with the same app id find nothing to restore, so signing out removed the
        // stored account.
        Assert.False(Hub().Garvetra.Restore());

        // other restored the account before the sign-out. Its refresh is now refused, after which
        // its identity is null and token requests throw.
        Assert.False(await other.Garvetra.RefreshAsync(Cancel));
        Assert.Null(other.Garvetra.CurrentIdentity);
        await Assert.ThrowsAsync<AuthException>(() => other.Garvetra.TokenAsync(Cancel));
        await other.Guest.SignInAsync(Cancel);
        Assert.Equal("guest", other.ActiveAuth?.Name);
    }

    [Fact]
    public async Task RefusedOrCancelledSignInLeavesNoAccount()
    {
        var hub = Hub();
        await Assert.ThrowsAsync<AuthException>(() => SignInAsync(hub, "cancel=1"));
        await Assert.ThrowsAsync<AuthException>(() => SignInAsync(hub, "user=Carol", provider: "nowhere"));

        // The source is linked, so cancelling it ends only this sign-in and leaves the test's own
        // token uncancelled.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
        var signIn = hub.Garvetra.SignInAsync(false, waiting.Token);
        waiting.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signIn);
        Assert.Null(hub.Garvetra.CurrentIdentity);
        Assert.False(Hub().Garvetra.Restore());
    }

    [Fact]
    public async Task GuestIdentityIsKeptAcrossStarts()
    {
        var first = await Hub().Guest.SignInAsync(Cancel);
        var hub = Hub();
        Assert.Equal(first, await hub.Guest.SignInAsync(Cancel));
        Assert.True(first.IsGuest);
        // For the guest, the token handed out is its subject.
        Assert.Equal(first.Subject, await hub.ActiveAuth!.TokenAsync(Cancel));
    }
}
