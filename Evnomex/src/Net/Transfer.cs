namespace Evnomex.Net;

/// <summary>Bytes moved so far of a transfer; Fraction is 0, not NaN, while the total is unknown (0).</summary>
public readonly record struct TransferProgress(long Received, long Total, double BytesPerSecond = 0, TimeSpan? Eta = null)
{
    public double Fraction => Total > 0 ? (double)Received / Total : 0;
}

/// <summary>Downloaded or staged bytes that differ from the signed size or SHA-256.</summary>
public sealed class ChecksumException(string message) : IOException(message);

/// <summary>The download rules every remote fetch follows.</summary>
public static class DownloadHttp
{
    /// <summary>
    /// Https only; plain http is allowed to a loopback host alone, and only when the development
    /// setting allows it. Anything else throws InvalidOperationException.
    /// </summary>
    public static void RequireAllowed(Uri uri, bool allowLoopbackHttp)
    {
        if (uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && allowLoopbackHttp && uri.IsLoopback))) return;
        throw new InvalidOperationException("download address not allowed: " + uri);
    }
}
