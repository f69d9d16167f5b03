namespace Evnomex.Social;

/// <summary>The friends service while nobody is signed in: not available, and every call refused.</summary>
public sealed class UnavailableFriends : IFriendsService
{
    public bool Available => false;
}
