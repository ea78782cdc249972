using TalleLin.Sql.Ast;

namespace TalleLin.Sql;

/// <summary>Where something starts in the statement text.</summary>
internal readonly record struct SourcePosition(int Offset, int Line, int Column)
{
    /// <summary>The position of the first character of a statement.</summary>
    public static SourcePosition Start => new(0, 1, 1);

    /// <inheritdoc/>
    public override string ToString() => $"{Line}:{Column}";
}
