/*
 * The cases expect parsing to ignore case and spaces and to put Ctrl before Shift and Alt before
 * Win. Input with no key, more than one key, F25 or an unknown key name gives null.
 */
using Evnomex.Platform;
using Xunit;

namespace Evnomex.Tests.Overlay;

public class OverlayShortcutTests
{
    [Theory]
    [InlineData("Shift+Tab", "Shift+Tab")]
    [InlineData(" shift + ctrl + f12 ", "Ctrl+Shift+F12")]
    [InlineData("win+alt+o", "Alt+Win+O")]
    [InlineData("Shift", null)]
    [InlineData("Ctrl+A+B", null)]
    [InlineData("Ctrl+F25", null)]
    [InlineData("Ctrl+Nope", null)]
    [InlineData("", null)]
    public void ParsesModifiersAndOneKeyIntoTheNormalisedLabel(string text, string? label) =>
        Assert.Equal(label, OverlayShortcut.Parse(text)?.Label);
}
