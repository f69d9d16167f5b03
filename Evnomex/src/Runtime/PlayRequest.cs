namespace Evnomex.Runtime.Models;

/// <summary>A request to play a game, possibly handed over from another launcher process.</summary>
public sealed class PlayRequest
{
    public string GameId { get; init; } = "";
    /// <summary>Names the status files the requesting process waits on; null when nobody waits.</summary>
    public string? ReplyId { get; init; }
    /// <summary>Extra environment for the game.</summary>
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
}
