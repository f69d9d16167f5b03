/*
 * Runs the social features end to end against the shared StandInHub with two launchers per test,
 * each on its own data root and signed in as a new user. The test completes each sign-in itself by
 * fetching the URL the launcher gave its browser, with a user name appended, and then configures
 * the social service. Friendships are made by sending a request to a friend code and accepting it
 * from the recipient's request list. Dispose deletes every data root the test created.
 */
using Avalonia.Headless.XUnit;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Hub;
using Evnomex.Social;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.Social;

/// <summary>Two accounts signed in at the stand-in, each with its own launcher data, using its social service.</summary>
public sealed class FriendsTests(StandInHub server) : IClassFixture<StandInHub>, IDisposable
{
    /// <summary>
    /// Every launcher the test creates, so Dispose can remove their data roots.
    /// </summary>
    private readonly List<HubServices> hubs = [];
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    public void Dispose()
    {
        foreach (var hub in hubs.Where(h => Directory.Exists(h.DataRoot))) Directory.Delete(hub.DataRoot, true);
    }

    /// <summary>A launcher signed in as a new user (the test plays the browser), its social service configured.</summary>
    private async Task<HubServices> SignedInAsync(string name)
    {
        var hub = new HubServices(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
        hubs.Add(hub);
        // Started here but awaited only after the simulated browser visit below, which it waits
        // on.
        var signIn = hub.Garvetra.SignInAsync(false, Cancel);
        (await server.Http.GetAsync(hub.Browser.LastUrl + "&user=" + name + Guid.NewGuid().ToString("N")[..6], Cancel)).Dispose();
        await signIn;
        await hub.ConfigureSocialAsync(true, Cancel);
        return hub;
    }

    /// <summary>
    /// The user id lives on the concrete SocialClient, so this cast expects Friends to be one.
    /// </summary>
    private static string Id(HubServices hub) => ((SocialClient)hub.Friends).UserId!;

    private static async Task BefriendAsync(HubServices from, HubServices to)
    {
        await from.Friends.SendRequestAsync(to.Friends.FriendCode!, Cancel);
        // Single relies on the request just sent being the recipient's only pending one; accepting
        // it makes the two friends.
        await to.Friends.AnswerAsync((await to.Friends.GetRequestsAsync(Cancel)).Single().Id, true, Cancel);
    }

    [Fact]
    public async Task RequestByCodeAcceptedMakesBothFriendsWithPresence()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        Assert.True(ann.Friends.Available);
        Assert.True(FriendCodes.IsValid(ann.Friends.FriendCode!));

        await ben.Friends.SendRequestAsync(ann.Friends.FriendCode!, Cancel);
        // The same request shows on both sides: incoming for the recipient with the sender's code,
        // outgoing for the sender with the recipient's code.
        var incoming = Assert.Single(await ann.Friends.GetRequestsAsync(Cancel));
        var outgoing = Assert.Single(await ben.Friends.GetRequestsAsync(Cancel));
        Assert.True(incoming.Incoming);
        Assert.Equal(ben.Friends.FriendCode, incoming.FriendCode);
        Assert.False(outgoing.Incoming);
        Assert.Equal(ann.Friends.FriendCode, outgoing.FriendCode);

        await ann.Friends.AnswerAsync(incoming.Id, true, Cancel);
        // Accepting also clears the request from the sender's list.
        Assert.Empty(await ben.Friends.GetRequestsAsync(Cancel));
        var annSees = Assert.Single(await ann.Friends.GetFriendsAsync(Cancel));
        var benSees = Assert.Single(await ben.Friends.GetFriendsAsync(Cancel));
        Assert.Equal((Id(ben), Presence.Online), (annSees.Id, annSees.Presence));
        Assert.Equal((Id(ann), Presence.Online), (benSees.Id, benSees.Presence));
    }

    [Fact]
    public async Task RequestsAreRefusedWithTheServersCode()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        // An unknown code and one's own code are refused with distinct server codes, carried in
        // SocialException.Code.
        var unknown = await Assert.ThrowsAsync<SocialException>(() => ann.Friends.SendRequestAsync("Nobody#0000", Cancel));
        Assert.Equal("friend_code_invalid", unknown.Code);
        Assert.Equal("own_code", (await Assert.ThrowsAsync<SocialException>(() => ann.Friends.SendRequestAsync(ann.Friends.FriendCode!, Cancel))).Code);

        await BefriendAsync(ann, ben);
        // Once friends, a request by user id is refused as already_friends, and Params carries the
        // friend's display name for the message.
        var again = await Assert.ThrowsAsync<SocialException>(() => ann.Friends.SendRequestToUserAsync(Id(ben), Cancel));
        Assert.Equal(("already_friends", ben.Garvetra.CurrentIdentity!.DisplayName), (again.Code, again.Params["name"]));
    }

    [Fact]
    public async Task RemovedFriendsMayAskAgainButABlockedOneCannot()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        await BefriendAsync(ann, ben);
        // Removing is mutual: neither list keeps the other.
        await ann.Friends.RemoveAsync(Id(ben), Cancel);
        Assert.Empty(await ann.Friends.GetFriendsAsync(Cancel));
        Assert.Empty(await ben.Friends.GetFriendsAsync(Cancel));

        // After a removal either side may ask again, and the friendship comes back.
        await BefriendAsync(ben, ann);
        // The block ends the friendship, makes the blocker's code look invalid to the blocked
        // user, and no request reaches the blocker.
        await ann.Friends.BlockAsync(Id(ben), Cancel);
        Assert.Empty(await ben.Friends.GetFriendsAsync(Cancel));
        Assert.Equal("friend_code_invalid", (await Assert.ThrowsAsync<SocialException>(() => ben.Friends.SendRequestAsync(ann.Friends.FriendCode!, Cancel))).Code);
        Assert.Empty(await ann.Friends.GetRequestsAsync(Cancel));
    }

    [Fact]
    public async Task InvitesAreAcceptedWithTheirJoinOrDeclined()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        await BefriendAsync(ann, ben);
        var join = new JoinInfo { Kind = "party", Realm = "eu", Id = "session-1" };
        // Two invites with the same join: one whose activity also has a title and join, and one
        // whose activity holds only the game id.
        await ann.SendActivityAsync(Id(ben), new Activity { Game = "lantern-keep", Title = "Lantern Keep", Join = join }, new Invitation { Join = join });
        await ann.SendActivityAsync(Id(ben), new Activity { Game = "lantern-keep" }, new Invitation { Join = join });

        var invites = await ben.Friends.GetInvitesAsync(Cancel);
        Assert.Equal(2, invites.Count);
        Assert.All(invites, i => Assert.Equal(("lantern-keep", ann.Friends.FriendCode), (i.GameId, i.FromCode)));
        // Accepting returns the join's kind and realm, its Id as Target, and the sender's display
        // name as From.
        var joined = await ben.Friends.AcceptInviteAsync(invites[0].Id, Cancel);
        Assert.Equal(("party", "eu", "session-1", ann.Garvetra.CurrentIdentity!.DisplayName), (joined.Kind, joined.Realm, joined.Target, joined.From));
        await ben.Friends.DeclineInviteAsync(invites[1].Id, Cancel);
        Assert.Empty(await ben.Friends.GetInvitesAsync(Cancel));
        // A declined invite is gone, so accepting it afterwards fails with not_found.
        Assert.Equal("not_found", (await Assert.ThrowsAsync<SocialException>(() => ben.Friends.AcceptInviteAsync(invites[1].Id, Cancel))).Code);
    }

    [Fact]
    public async Task PrivacyIsSavedReadBackAndKept()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        // The two changes are made on the settings read back, so the other fields are sent with
        // their current values.
        var privacy = await ann.Friends.GetPrivacyAsync(Cancel);
        privacy.FriendRequests = "nobody";
        privacy.ShowActivity = false;
        await ann.Friends.SetPrivacyAsync(privacy, Cancel);

        var read = await ann.Friends.GetPrivacyAsync(Cancel);
        // The unchanged Invites and ShowPresence read back as "friends" and true beside the two
        // changed values.
        Assert.Equal(("nobody", "friends", true, false), (read.FriendRequests, read.Invites, read.ShowPresence, read.ShowActivity));
        // With FriendRequests set to nobody, a new request is refused with requests_closed.
        Assert.Equal("requests_closed", (await Assert.ThrowsAsync<SocialException>(() => ben.Friends.SendRequestAsync(ann.Friends.FriendCode!, Cancel))).Code);
    }

    [Fact]
    public async Task StatusChangeIsSeenAndNoticedByTheFriend()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        await BefriendAsync(ann, ben);
        await ann.Friends.SetStatusAsync("away", Cancel);
        Assert.Equal(Presence.Away, (await ben.Friends.GetFriendsAsync(Cancel)).Single().Presence);
        await ann.Friends.SetStatusAsync("invisible", Cancel);
        // Invisible shows to friends as Offline.
        Assert.Equal(Presence.Offline, (await ben.Friends.GetFriendsAsync(Cancel)).Single().Presence);

        // A change notice reaches a listener: changes are made until one lands after its first look.
        var noticed = new TaskCompletionSource();
        Action heard = () => noticed.TrySetResult();
        ben.Friends.Changed += heard;
        for (var online = true; !noticed.Task.IsCompleted; online = !online)
        {
            await ann.Friends.SetStatusAsync(online ? "online" : "away", Cancel);
            // Each round waits at most 200 ms for the notice before making the next change.
            await Task.WhenAny(noticed.Task, Task.Delay(200, Cancel));
        }
        ben.Friends.Changed -= heard;
    }

    [AvaloniaFact]
    public async Task TheFriendsPanelLoadsWhatTheServiceHolds()
    {
        var (ann, ben) = (await SignedInAsync("Ann"), await SignedInAsync("Ben"));
        FriendsSnapshot? snapshot = null;
        var friends = new FriendsViewModel(() => ann.Friends, _ => Task.CompletedTask, id => id, () => true, () => Id(ann));
        friends.SnapshotLoaded += s => snapshot = s;

        friends.Code = "Nobody#0000";
        // An unknown code leads the add command to show the localized friend_code_invalid message;
        // Until polls because the command finishes asynchronously.
        friends.Add.Execute(null);
        await Until(() => friends.HasMessage);
        Assert.Equal(Localizer.Current["social.friend_code_invalid"], friends.Message);

        await ben.Friends.SendRequestAsync(ann.Friends.FriendCode!, Cancel);
        // A refresh picks up the other account's request, which counts as incoming.
        await friends.RefreshAsync();
        var request = Assert.Single(friends.Requests);
        Assert.Equal(1, friends.IncomingCount);
        request.Accept.Execute(null);
        // Accepting moves the other account into Online and raises SnapshotLoaded with it as the
        // only friend.
        await Until(() => friends.Online.Count == 1);
        Assert.Empty(friends.Requests);
        Assert.Equal(Id(ben), Assert.Single(snapshot!.Friends).Id);

        // Privacy shows what the service holds, so a toggle never sends stale settings.
        await ann.Friends.SetPrivacyAsync(new PrivacySettings { FriendRequests = "friendsOfFriends", ShowPresence = false }, Cancel);
        await friends.RefreshAsync();
        // The panel shows the values just saved on the service, as RefreshAsync read them back.
        Assert.Equal(("friendsOfFriends", false), (friends.PrivacyFriendRequests?.Value, friends.PrivacyShowPresence));
    }

    private static async Task Until(Func<bool> done)
    {
        // Bounded, so a broken flow fails instead of hanging; the dispatcher runs meanwhile.
        for (var waited = 0; !done(); waited += 20)
        {
            // waited counts only the delays, so the real limit is somewhat over 30 seconds.
            Assert.True(waited < 30_000, "timed out");
            await Task.Delay(20, Cancel);
        }
    }
}
