/*
 * Compares pairs of names ignoring case, with a hash from the same comparer, so ("Main", "T") and
 * ("main", "t") are equal and hash alike.
 */
namespace TalleLin.Engine;

/// <summary>Equality on two-name references, used to recognise a table reference already in scope.</summary>
internal sealed class NamePairComparer : IEqualityComparer<(string, string)>
{
    public static NamePairComparer Instance { get; } = new();
    public bool Equals((string, string) x, (string, string) y) =>
        string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
        && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
    public int GetHashCode((string, string) obj) =>
        HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1),
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
}
