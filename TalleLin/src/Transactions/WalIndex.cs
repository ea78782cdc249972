/*
 * Indexes WAL frames by page: each page keeps the ascending list of frames holding a copy of it,
 * and each commit keeps its database size in pages. Add accepts only frames above MaxFrame, which
 * keeps every list sorted so Find can binary-search for the newest copy within a reader's
 * snapshot. FramesToBackfill reuses Find for each page, and Clear resets everything so frame
 * numbering can restart.
 */
using System;
using System.Collections.Generic;

namespace TalleLin.Transactions;

/// <summary>
/// Índice en memoria del WAL: cada página tiene la lista creciente de frames
/// que la contienen. Al leer una página nos quedamos con el más reciente
/// que no supere el snapshot del lector.
/// </summary>
internal sealed class WalIndex
{
    private readonly Dictionary<uint, List<uint>> _frames = new();
    private readonly List<(uint Frame, uint DbSize)> _commits = new();

    public uint MaxFrame { get; private set; }

    public int PageCount => _frames.Count;

    /// <param name="frame">Debe ser estrictamente creciente.</param>
    public void Add(uint pageNumber, uint frame)
    {
        // Frame order is global across pages, not per page: after frame 7 for page 2, frame 5 for
        // page 9 is rejected.
        if (frame <= MaxFrame)
        {
            throw new InvalidOperationException($"El frame {frame} no es posterior a {MaxFrame}.");
        }

        if (!_frames.TryGetValue(pageNumber, out var positions))
        {
            positions = new List<uint>(2);
            _frames.Add(pageNumber, positions);
        }

        positions.Add(frame);
        MaxFrame = frame;
    }

    public void AddCommit(uint frame, uint dbSize) => _commits.Add((frame, dbSize));

    /// <summary>
    /// Devuelve dónde está la versión de la página dentro de lo visible para un lector
    /// con snapshot <paramref name="maxFrame"/>, o 0 si esa versión está en el archivo principal.
    /// </summary>
    public uint Find(uint pageNumber, uint maxFrame)
    {
        // A snapshot of 0, or a page never logged, means the reader uses the main file.
        if (maxFrame == 0 || !_frames.TryGetValue(pageNumber, out var positions))
        {
            return 0;
        }

        // Lista ordenada: buscamos el mayor frame <= maxFrame.
        int lo = 0, hi = positions.Count - 1, found = -1;
        while (lo <= hi)
        {
            // Example: frames [2, 5, 9] with maxFrame 7 end at index 1 and return 5, while
            // maxFrame 1 matches no index and returns 0.
            int mid = (lo + hi) >>> 1;
            if (positions[mid] <= maxFrame)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return found >= 0 ? positions[found] : 0;
    }

    /// <summary>Tamaño de la base marcado por el mayor commit hasta ese frame.</summary>
    public uint DbSizeAt(uint commitFrame)
    {
        // Scans from the last added commit. With commits (3, 10) and (7, 12), commitFrame 5 gives
        // 10 and any value below 3 gives 0.
        for (var i = _commits.Count - 1; i >= 0; i--)
        {
            if (_commits[i].Frame <= commitFrame)
            {
                return _commits[i].DbSize;
            }
        }

        return 0;
    }

    /// <summary>
    /// Una entrada por página: la versión más reciente que cabe en el límite.
    /// </summary>
    public List<(uint PageNumber, uint Frame)> FramesToBackfill(uint after, uint limit)
    {
        var result = new List<(uint PageNumber, uint Frame)>();
        foreach (var (page, _) in _frames)
        {
            // Example: frames [2, 5, 9] with after 4 and limit 8 give frame 5, while after 5 skips
            // the page.
            var frame = Find(page, limit);
            if (frame > after)
            {
                result.Add((page, frame));
            }
        }

        // Dictionary enumeration order is unspecified, so the result is sorted by page number.
        result.Sort((a, b) => a.PageNumber.CompareTo(b.PageNumber));
        return result;
    }

    public void Clear()
    {
        _frames.Clear();
        _commits.Clear();
        MaxFrame = 0;
    }
}
