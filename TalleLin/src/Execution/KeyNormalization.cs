/*
 * Byte-sized choice between Exact and Double normalization of a key.
 */
namespace TalleLin.Execution;

internal enum KeyNormalization : byte
{
    Exact = 0,
    Double = 1
}
