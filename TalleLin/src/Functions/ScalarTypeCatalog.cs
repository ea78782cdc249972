/*
 * Delegate that finds a scalar function's result type from its name, bound arguments and call
 * position.
 */
namespace TalleLin.Functions;

using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Sql;

internal delegate DravonixType ScalarTyper(
    string name,
    IReadOnlyList<BoundExpression> arguments,
    SourcePosition position
);
