/*
 * Pins two pure rules. Title-bar insets are mirrored for right-to-left layout and never go below
 * zero. The Help pages report Help as their root section.
 */
using Xunit;

namespace WinOneShot.Tests;

public class LayoutAndNavigationTests
{
    [Fact]
    public void TitleBarInsetsSwapInRightToLeftAndNeverGoNegative()
    {
        // With 40 and -5, the negative side becomes 0. Right-to-left then swaps the pair, giving
        // (0, 40).
        Assert.Equal((40d, 0d), TitleBarLayout.GetFlowRelativeInsets(40, -5, isRightToLeft: false));
        Assert.Equal((0d, 40d), TitleBarLayout.GetFlowRelativeInsets(40, -5, isRightToLeft: true));
    }

    [Fact]
    public void HelpDestinationsBelongToHelp()
    {
        Assert.Equal(NavigationSection.Help, NavigationSection.GetRootSection(NavigationSection.Support));
        Assert.Equal(NavigationSection.Help, NavigationSection.GetRootSection(NavigationSection.ChangeLog));
        Assert.Equal(NavigationSection.Help, NavigationSection.GetRootSection(NavigationSection.About));
        Assert.Equal(NavigationSection.Tweaks, NavigationSection.GetRootSection(NavigationSection.Tweaks));
        // Help is the root section, not one of its own destinations.
        Assert.False(NavigationSection.IsHelpDestination(NavigationSection.Help));
    }
}
