namespace Evnomex.Delivery;

/// <summary>The content-addressed objects a delta install still has to fetch, and the object cache they go to.</summary>
public sealed class DeltaPlan
{
    /// <summary>Lowercase SHA-256 hex names.</summary>
    public IReadOnlyCollection<string> Missing { get; init; } = [];
    public string Cache { get; init; } = "";
}

/// <summary>How the last install was delivered.</summary>
public sealed class DeliveryMetrics
{
    /// <summary>True when objects were fetched instead of the full archive.</summary>
    public bool Delta { get; init; }
    public int Objects { get; init; }
    public long Bytes { get; init; }
}
