using torvodex.Helpers;
using torvodex.Services;

namespace torvodex.Tests;

public class RulesTests
{
    [Fact]
    public void SaPassword()
    {
        Assert.True(NavigationManager.IsValidSaPassword("Obrivi4!x", out var msg));
    }
}
