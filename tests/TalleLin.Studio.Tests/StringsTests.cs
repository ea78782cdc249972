/*
 * Checks the Strings resources. A message must format in the current UI language, and every string
 * key must have non-blank English and Spanish text with the same placeholders.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using TalleLin.Studio.Resources;
using Xunit;

namespace TalleLin.Studio.Tests;

public class StringsTests
{
    [Theory]
    [InlineData("en", "Project demo.orionproj opened. Attached databases not found and skipped: arch, old.")]
    [InlineData("es", "Proyecto demo.orionproj abierto. Bases de datos adjuntas no encontradas y omitidas: arch, old.")]
    public void MessageIsFormattedInTheUiLanguage(string culture, string expected)
    {
        var previous = CultureInfo.CurrentUICulture;
        // Strings looks text up by the UI culture; the finally block restores it so later tests
        // keep theirs.
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try
        {
            Assert.Equal(expected, string.Format(CultureInfo.CurrentCulture, Strings.ProjectOpenedSkipped, "demo.orionproj", "arch, old"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void EveryKeyHasTextInBothLanguages()
    {
        // tryParents false returns only that culture's own set, so an untranslated key comes back
        // null instead of falling back to English.
        var neutral = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var spanish = Strings.ResourceManager.GetResourceSet(new CultureInfo("es"), true, false)!;
        // Keys are taken from the public static string properties of Strings.
        var keys = typeof(Strings).GetProperties(BindingFlags.Static | BindingFlags.Public)
            .Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).ToList();

        Assert.NotEmpty(keys);
        foreach (var key in keys)
        {
            string? en = neutral.GetString(key), es = spanish.GetString(key);
            Assert.False(string.IsNullOrWhiteSpace(en), key);
            Assert.False(string.IsNullOrWhiteSpace(es), key);
            // The same placeholders in both, so a text never formats in one language and throws in the other.
            Assert.True(Placeholders(en!) == Placeholders(es!), key);
        }
    }

    /// <summary>
    /// Collects distinct placeholder indexes, sorted and joined: for example, "{1} of {0:N0} and
    /// {0}" gives "0,1".
    /// </summary>
    private static string Placeholders(string text)
        => string.Join(",", Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => m.Groups[1].Value).Distinct().Order());
}
