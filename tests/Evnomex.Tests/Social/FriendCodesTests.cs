/*
 * The cases expect a name that may hold a space but not "#" or a leading space, then "#" and
 * exactly four digits.
 */
using Evnomex.Social;
using Xunit;

namespace Evnomex.Tests.Social;

public class FriendCodesTests
{
    [Theory]
    [InlineData("Ana#0042", true)] [InlineData("Ana Lee#1234", true)] [InlineData("#1234", false)] [InlineData("Ana#12a4", false)] [InlineData("Ana#123", false)]
    [InlineData("A#na#1234", false)] [InlineData(" Ana#1234", false)] [InlineData("Ana", false)]
    public void IsValid(string code, bool valid) => Assert.Equal(valid, FriendCodes.IsValid(code));
}
