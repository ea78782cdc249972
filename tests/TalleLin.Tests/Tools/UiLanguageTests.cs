/*
 * Checks that UiLanguage.Resolve turns a locale, a language name or a padded mixed-case code into
 * a supported two-letter code, and falls back to the system language for Auto, unknown text and
 * null.
 */
using TalleLin.Tools;
using Xunit;

namespace TalleLin.Tests.Tools;

public class UiLanguageTests
{
    [Theory]
    [InlineData("es-MX", "es")]
    [InlineData("english", "en")]
    [InlineData(" EN-gb ", "en")]
    public void ResolveTakesALanguageOrLocale(string choice, string expected)
    {
        Assert.Equal(expected, UiLanguage.Resolve(choice));
    }

    [Fact]
    public void ResolveFollowsTheSystemForAutoAndUnknownValues()
    {
        string system = UiLanguage.Resolve(UiLanguage.Auto);
        Assert.Contains(system, UiLanguage.Supported);
        Assert.Equal(system, UiLanguage.Resolve("klingon"));
        Assert.Equal(system, UiLanguage.Resolve(null));
    }
}
