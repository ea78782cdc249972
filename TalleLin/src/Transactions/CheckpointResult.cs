/*
 * Outcome of a checkpoint: pages written, WAL frames, and two completion flags.
 */
namespace TalleLin.Transactions;

internal readonly record struct CheckpointResult(int PagesWritten, uint WalFrames, bool Complete, bool WalReset);
