/*
 * Delegate that computes one value from a row array within an execution context.
 */
namespace TalleLin.Execution;

using TalleLin.Records;

internal delegate DravonixValue Evaluator(
    DravonixValue[] row,
    ExecutionContext context
);
