/*
 * Binding scope mode, Normal by default as value zero, or Aggregated.
 */
namespace TalleLin.Planning.Binding;

internal enum ScopeMode
{
    Normal = 0,
    Aggregated = 1
}
