namespace Evnomex.Auth;

/// <summary>The signed-in account, or the local guest.</summary>
public sealed record Identity(string Subject, string? DisplayName, bool IsGuest);

/// <summary>Sign-in, refresh or sign-out failed.</summary>
public sealed class AuthException(string message, Exception? inner = null) : Exception(message, inner);
