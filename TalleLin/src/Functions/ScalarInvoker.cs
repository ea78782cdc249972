/*
 * Delegate that computes a scalar function's value from argument values, execution context and
 * source position.
 */
namespace TalleLin.Functions;

using TalleLin.Execution;
using TalleLin.Records;
using TalleLin.Sql;

internal delegate DravonixValue ScalarInvoker(
    ReadOnlySpan<DravonixValue> arguments,
    ExecutionContext context,
    SourcePosition position
);
