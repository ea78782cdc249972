/*
 * A named parameter reference typed Null until bound; names compare ignoring case, and any
 * parameter makes a cache signature unavailable.
 */
using TalleLin.Sql;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>A reference to a prepared-statement parameter; its type is not yet known.</summary>
internal sealed class BoundParameter : BoundExpression
{
    public BoundParameter(SourcePosition position, string name)
        : base(position, DravonixType.Null)
    {
        Name = name;
    }

    /// <summary>Name without the @ sigil.</summary>
    public string Name { get; }
}
