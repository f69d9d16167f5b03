/*
 * Checks TransferProgress.Fraction: zero with no total, even for the default value, and 1 of 4
 * gives 0.25.
 */
using Evnomex.Net;
using Xunit;

namespace Evnomex.Tests.Net;

public class TransferProgressTests
{
    [Fact]
    public void FractionIsZeroWithoutTotal()
    {
        Assert.Equal(0, new TransferProgress(10, 0).Fraction);
        Assert.Equal(0, default(TransferProgress).Fraction);
        Assert.Equal(0.25, new TransferProgress(1, 4).Fraction);
    }
}
