/*
 * Holds what a startup scan of the WAL found: the header values, the page number of each valid
 * frame in file order, and the commit list. Checksum and DiscardedFrames stay settable after
 * construction.
 */
using System.Collections.Generic;

namespace TalleLin.Transactions;

/// <summary>Resultado del recorrido de arranque del WAL.</summary>
internal sealed class WalRecovery
{
    public required int PageSize { get; init; }
    public required uint Salt1 { get; init; }
    public required uint Salt2 { get; init; }
    public required uint Sequence { get; init; }
    public required uint Checksum { get; set; }

    /// <summary>Una entrada por frame válido en orden de aparición.</summary>
    public List<uint> FramePages { get; } = new();

    /// <summary>(frame, tamaño-en-páginas) de cada commit, ordenados.</summary>
    public List<(uint Frame, uint DbSize)> Commits { get; } = new();

    public int DiscardedFrames { get; set; }
}
