/*
 * Names the four collations and orders UTF-8 text under them through sort keys: byte strings whose
 * plain byte order is the collation's order, so comparisons, index keys and hash keys always agree.
 * BINARY's key is the text itself. NOCASE lowers A-Z and À-Þ (× excepted) in place, as LikeMatcher
 * does. The Spanish collations fold each letter into LikeMatcher's units (LatinFoldingTable, beyond
 * it the lower case), joining n + U+0303 into ñ, which stays a letter of its own between n and o;
 * their key is one weight per letter, and ES_CI_AS then adds a zero byte and each letter's mark, so
 * accents only break ties between texts with the same letters.
 */
using System.Buffers;
using System.Text;
using TalleLin.Execution;

namespace TalleLin.Collations;

/// <summary>The collations by name, and text comparison and sort keys under each.</summary>
internal static class Collation
{
    /// <summary>The SQL names, indexed by <see cref="CollationKind"/>.</summary>
    private static readonly string[] Names = ["BINARY", "NOCASE", "ES_CI_AS", "ES_CI_AI"];

    /// <summary>Resolves a collation name, ignoring case.</summary>
    public static bool TryParse(ReadOnlySpan<char> name, out CollationKind kind)
    {
        for (var i = 0; i < Names.Length; i++)
        {
            if (name.Equals(Names[i], StringComparison.OrdinalIgnoreCase))
            {
                kind = (CollationKind)i;
                return true;
            }
        }

        kind = CollationKind.Binary;
        return false;
    }

    /// <summary>The SQL name of <paramref name="kind"/>, as COLLATE takes it.</summary>
    public static string GetName(CollationKind kind) => Names[(int)kind];

    /// <summary>Whether a stored collation number names a known collation.</summary>
    public static bool IsDefined(ushort value) => value < Names.Length;

    /// <summary>
    /// The longest sort key for a text of <paramref name="length"/> UTF-8 bytes. A Spanish weight
    /// takes at most three bytes per source byte (an invalid byte weighs as U+FFFD), a mark one more.
    /// </summary>
    public static int MaxSortKeyLength(CollationKind kind, int length) => kind switch
    {
        CollationKind.EsCiAi => 3 * length,
        CollationKind.EsCiAs => 4 * length + 1,
        _ => length,
    };

    /// <summary>Orders two UTF-8 texts: negative, zero or positive.</summary>
    public static int Compare(CollationKind kind, ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (kind == CollationKind.Binary)
            return left.SequenceCompareTo(right);

        var leftKey = ArrayPool<byte>.Shared.Rent(Math.Max(1, MaxSortKeyLength(kind, left.Length)));
        var rightKey = ArrayPool<byte>.Shared.Rent(Math.Max(1, MaxSortKeyLength(kind, right.Length)));
        try
        {
            var leftLength = WriteSortKey(kind, left, leftKey);
            return leftKey.AsSpan(0, leftLength).SequenceCompareTo(rightKey.AsSpan(0, WriteSortKey(kind, right, rightKey)));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(leftKey);
            ArrayPool<byte>.Shared.Return(rightKey);
        }
    }

    /// <summary>
    /// Writes the sort key of <paramref name="source"/>, at most <see cref="MaxSortKeyLength"/> bytes,
    /// and returns its length.
    /// </summary>
    public static int WriteSortKey(CollationKind kind, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        switch (kind)
        {
            case CollationKind.Binary:
                source.CopyTo(destination);
                return source.Length;

            case CollationKind.NoCase:
                // Byte-wise: A-Z are single bytes and À-Þ are C3 80..C3 9E, each lowered by 0x20
                // without changing the length.
                for (var i = 0; i < source.Length; i++)
                {
                    var b = source[i];
                    var upper = b is >= 0x41 and <= 0x5A || i > 0 && source[i - 1] == 0xC3 && b is >= 0x80 and <= 0x9E and not 0x97;
                    destination[i] = upper ? (byte)(b + 0x20) : b;
                }

                return source.Length;
        }

        // Each letter is one of LikeMatcher's (base << 8 | mark) units, so LIKE and ordering fold
        // alike; the mark is kept for ES_CI_AS only.
        var units = new List<int>(source.Length);
        var previousN = -1;
        while (!source.IsEmpty)
        {
            Rune.DecodeFromUtf8(source, out var rune, out var consumed);
            source = source[consumed..];
            LikeMatcher.Add(units, rune.Value, kind, ref previousN);
        }

        var length = 0;
        foreach (var unit in units)
        {
            var b = unit >> 8;
            length += WriteWeight(b == LatinFoldingTable.Enye ? 'n' + 2 : b <= 'n' ? b + 1 : b + 2, destination[length..]);
        }

        if (kind == CollationKind.EsCiAs)
        {
            // The zero byte sorts below every weight byte, so a shorter run of letters comes first.
            destination[length++] = 0;
            foreach (var unit in units)
                destination[length++] = (byte)unit;
        }

        return length;
    }

    /// <summary>
    /// Writes a weight in the UTF-8 byte layout, which keeps numeric order across lengths; weights
    /// start at 1 so none writes the separator byte 0.
    /// </summary>
    private static int WriteWeight(int weight, Span<byte> destination)
    {
        if (weight < 0x80)
        {
            destination[0] = (byte)weight;
            return 1;
        }

        var length = weight < 0x800 ? 2 : weight < 0x10000 ? 3 : 4;
        destination[0] = (byte)(0xFF << (8 - length) | weight >> 6 * (length - 1));
        for (var i = 1; i < length; i++)
            destination[i] = (byte)(0x80 | weight >> 6 * (length - 1 - i) & 0x3F);
        return length;
    }
}
