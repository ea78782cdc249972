/*
 * Holds, for one savepoint, the first pre-image of each page touched after it opened, using images
 * rented from and returned to the pager's pool. Nested savepoints each own a journal: releasing
 * one merges it into its parent, and clearing it returns every image.
 */
using System.Collections.Generic;
using TalleLin.Storage;

namespace TalleLin.Transactions;

// Rollback state of a savepoint: the page pre-images to restore, plus - when this is the
// write transaction's outermost savepoint - a snapshot of the file header. Every other scrap
// of a transaction (attached files, allocation state, the schema version) is reachable only
// through page 1, and page 1 is header followed by schema, so restoring these pages undoes it.
sealed class SavepointJournal
{
    readonly Dictionary<uint, byte[]?> _preImages = [];

    public FileHeader? Header { get; private set; }
    public bool HeaderDirty { get; private set; }
    public IReadOnlyDictionary<uint, byte[]?> PreImages => _preImages;

    public void Reset(FileHeader? header, bool headerDirty)
    {
        Header = header;
        HeaderDirty = headerDirty;
    }

    // A null image means the page is still at its committed state and needs no restore.
    public void Record(Page page, Pager pager)
    {
        // Only the first touch is kept, because later changes must roll back to the state at the
        // savepoint.
        if (_preImages.ContainsKey(page.Number))
            return;
        byte[]? image = null;
        if (page.IsDirty)
        {
            image = pager.RentImage();
            page.Raw.CopyTo(image);
        }
        _preImages.Add(page.Number, image);
    }

    // Folds a released savepoint's journal into its parent: its (earlier) images win.
    public void MergeFrom(SavepointJournal inner, Pager pager)
    {
        // When the parent already holds the page, its image is older and is kept; the inner one
        // goes back to the pool.
        foreach (var (number, image) in inner._preImages)
            if (!_preImages.TryAdd(number, image) && image is not null)
                pager.ReturnImage(image);
        // Emptied so the inner journal no longer refers to images the parent now owns.
        inner._preImages.Clear();
    }

    public void Clear(Pager pager)
    {
        foreach (var image in _preImages.Values)
            if (image is not null)
                pager.ReturnImage(image);
        _preImages.Clear();
    }
}
