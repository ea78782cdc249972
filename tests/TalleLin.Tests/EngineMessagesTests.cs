/*
 * Checks that engine errors are worded in the current UI language and that every message key has
 * usable text in both the neutral and the Spanish resources. The header test writes a header with
 * zero pages and expects reading it back to throw an EngineException in English or Spanish. The
 * key test also requires both translations of each message to use the same set of numbered
 * placeholders.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Storage;
using Xunit;

namespace TalleLin.Tests;

public class EngineMessagesTests
{
    [Theory]
    [InlineData("en", "Invalid total page count in the file header: 0.")]
    [InlineData("es", "Valor no válido en la cabecera del archivo (número total de páginas): 0.")]
    public void CorruptHeaderIsReportedInTheUiLanguage(string culture, string expected)
    {
        // A header with a 4096-byte page size and zero total pages is invalid, so Read must throw.
        var header = FileHeader.CreateNew(4096, DateTime.UnixEpoch);
        header.TotalPages = 0;
        var bytes = new byte[FileHeader.Size];
        header.Write(bytes);

        // The culture is restored in finally, so a failed assertion does not leave Spanish in
        // place for later tests.
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try
        {
            var error = Assert.Throws<EngineException>(() => FileHeader.Read(bytes));
            Assert.Equal(expected, error.Message);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void EveryKeyHasTextInBothLanguages()
    {
        // tryParents is false, so the Spanish set does not fall back to the neutral one. A key
        // missing in Spanish returns null and fails the check.
        var neutral = EngineMessages.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var spanish = EngineMessages.ResourceManager.GetResourceSet(new CultureInfo("es"), true, false)!;
        // Every static string property, public or not, is taken as a resource key under its own
        // name.
        var keys = typeof(EngineMessages).GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).ToList();

        // Without this check, an empty key list would let the loop pass vacuously.
        Assert.NotEmpty(keys);
        foreach (var key in keys)
        {
            string? en = neutral.GetString(key), es = spanish.GetString(key);
            Assert.False(string.IsNullOrWhiteSpace(en), key);
            Assert.False(string.IsNullOrWhiteSpace(es), key);
            // The same placeholders in both, so a message never formats in one language and throws in the other.
            Assert.True(Placeholders(en!) == Placeholders(es!), key);
        }
    }

    /// <summary>
    /// Collects the distinct {n} tokens, sorted and joined with commas. For example, "At {1} got
    /// {0} and {1}" gives "{0},{1}", so differing word order between languages does not matter.
    /// </summary>
    private static string Placeholders(string text)
        => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().Order());
}
