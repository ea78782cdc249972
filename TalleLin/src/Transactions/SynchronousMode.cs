/*
 * Internal sync levels, numbered the same as the public TalleLinSynchronousMode.
 */
namespace TalleLin.Transactions;

internal enum SynchronousMode
{
    Off = 0,
    Normal = 1,
    Full = 2
}
