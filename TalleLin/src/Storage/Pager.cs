/*
 * Mediates one session's access to the paged store. A reader session reads pages through a fixed
 * snapshot, and a writer session uses a private cache where pages are pinned, mutated and tracked
 * in a dirty map until commit. Savepoint journals keep pre-images per nesting level, so a rollback
 * can copy page contents back. A commit writes the header into page 1 and sorts the dirty pages by
 * number; when the database is unencrypted it also checksums them. It then hands them to the store
 * as one frame, and a failed append discards everything back to the last committed header. Every
 * page from GetPage must be handed back through Release, because discarding throws on a pinned
 * dirty page other than page 1.
 */
using System.Buffers;
using System.Collections.Concurrent;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Transactions;

namespace TalleLin.Storage;

/// <summary>
/// Administra el acceso atómico y durable al archivo paginado. Mantiene páginas
/// sucias en memoria, un journal por cada savepoint y publica los cambios
/// mediante frames durables.
/// </summary>
internal sealed class Pager : IDisposable
{
    private readonly PageStore _store;
    private readonly bool _ownsStore;
    /// <summary>
    /// A non-null snapshot makes the session a read-only reader, and null makes it a writer with a
    /// private cache.
    /// </summary>
    private readonly StoreSnapshot _snapshot;
    /// <summary>
    /// Keyed by page number, and each page is added once, which MarkDirty guards through
    /// page.IsDirty.
    /// </summary>
    private readonly Dictionary<uint, Page> _dirty = [];
    private readonly List<SavepointJournal> _savepoints = [];
    private readonly Stack<SavepointJournal> _freeJournals = new();
    /// <summary>
    /// Page-sized byte arrays are reused by savepoint journals through RentImage and ReturnImage,
    /// and at most 64 are kept.
    /// </summary>
    private readonly Stack<byte[]> _freeImages = new();
    private readonly PageCache _cache;
    /// <summary>
    /// Holds the header as of the last successful commit. DiscardChanges restores Header from it,
    /// and RestorePage uses its TotalPages to tell whether a page has committed contents.
    /// </summary>
    private FileHeader _committedHeader;
    /// <summary>
    /// Page 1 of a writer session stays pinned for the session's lifetime, because LoadFirstPage
    /// never releases it. Commits serialize the header into it.
    /// </summary>
    private Page _firstPage;
    /// <summary>
    /// Null means no key change is pending. A non-null value with a null Cipher means encryption is
    /// being removed.
    /// </summary>
    private PendingRekey _rekey;
    private bool _headerDirty;
    private bool _disposed;

    private Pager(PageStore store, bool ownsStore, StoreSnapshot snapshot)
    {
        _store = store;
        _ownsStore = ownsStore;
        _snapshot = snapshot;
        // Header and _committedHeader are separate clones, so Header can be mutated freely until
        // commit.
        var header = snapshot?.Header ?? store.Current.Header;
        Header = header.Clone();
        _committedHeader = header.Clone();
        // Readers get no private cache, so Cache falls back to the store's shared cache.
        _cache = snapshot == null ? new PageCache(store.Options.CacheSize) : null;
    }

    public FileHeader Header { get; private set; }
    public int PageSize => Header.PageSize;
    public int UsableSize => Header.UsableSize;
    public uint PageCount => Header.TotalPages;
    public bool IsReadOnly => _snapshot != null;
    public bool HasUncommittedChanges => _dirty.Count > 0 || _headerDirty;
    public PageStore Store => _store;
    public int SavepointDepth => _savepoints.Count;

    internal PageCache Cache => _cache ?? _store.SharedCache;

    public static Pager Create(IStorageBackend backend, PagerOptions options, bool ownsBackend = true)
    {
        var store = PageStore.Create(backend, options, ownsBackend);
        return store.BeginOwnedSessionOrDispose();
    }

    public static Pager Open(IStorageBackend backend, PagerOptions options, bool ownsBackend = true)
    {
        var store = PageStore.Open(backend, options, ownsBackend);
        return store.BeginOwnedSessionOrDispose();
    }

    public static async ValueTask<Pager> OpenAsync(
        IStorageBackend backend,
        PagerOptions options,
        bool ownsBackend = true,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the store is opened, so an early cancel leaves nothing to
        // dispose.
        cancellationToken.ThrowIfCancellationRequested();
        var store = PageStore.Open(backend, options, ownsBackend);
        try
        {
            var pager = store.BeginOwnedSession();
            // Page 1 is read through the async path and unpinned at once. Any failure disposes the
            // store that was just opened before rethrowing.
            await pager.LoadFirstPageAsync(cancellationToken).ConfigureAwait(false);
            return pager;
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    public Page GetPage(uint pageNumber)
    {
        ThrowIfDisposed();
        ValidatePageNumber(pageNumber);
        // Snapshot readers take pages from the store, and Release routes them back to
        // ReleaseShared.
        if (_snapshot != null)
            return _store.GetSharedPage(pageNumber, _snapshot);
        // A cache hit adds one pin, and the caller owes one Release.
        if (_cache!.TryGet(pageNumber, out var cached))
        {
            _cache.Pin(cached);
            return cached;
        }
        var page = new Page(pageNumber, Header.PageSize, Header.UsableSize);
        // If the read fails, the page's buffer is handed back before rethrowing, so nothing
        // reaches the cache.
        try
        {
            _store.ReadCommittedPage(pageNumber, page.Raw);
        }
        catch
        {
            page.ReturnBuffer();
            throw;
        }
        // A freshly read page starts with a single pin, which belongs to the caller.
        page.PinCount = 1;
        _cache.Add(page);
        return page;
    }

    public async ValueTask<Page> GetPageAsync(uint pageNumber, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ValidatePageNumber(pageNumber);
        if (_snapshot != null)
            return await _store.GetSharedPageAsync(pageNumber, _snapshot, cancellationToken).ConfigureAwait(false);
        if (_cache!.TryGet(pageNumber, out var cached))
        {
            _cache.Pin(cached);
            return cached;
        }
        var page = new Page(pageNumber, Header.PageSize, Header.UsableSize);
        try
        {
            await _store.ReadCommittedPageAsync(pageNumber, page.RawMemory, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            page.ReturnBuffer();
            throw;
        }
        page.PinCount = 1;
        _cache.Add(page);
        return page;
    }

    public void Release(Page page)
    {
        if (_snapshot != null)
            _store.ReleaseShared(page);
        else
            _cache!.Unpin(page);
    }

    /// <summary>Copia-en-escritura: la primera mutación de una página anota su pre-imagen.</summary>
    public void MarkDirty(Page page)
    {
        ThrowIfReadOnly();
        // Every mutation calls Record on the innermost journal only. Outer levels get images
        // later, when an inner level is released and merged into them.
        if (_savepoints.Count > 0)
            // La primera mutación en un savepoint anota su pre-imagen en ese nivel.
            _savepoints[^1].Record(page, this);
        // Dictionary.Add would throw on a second insert of the same page, so only a page's first
        // mutation enters the dirty map.
        if (!page.IsDirty)
        {
            _cache!.SetDirty(page, true);
            _dirty.Add(page.Number, page);
        }
    }

    public void MarkHeaderDirty()
    {
        ThrowIfDisposed();
        ThrowIfReadOnly();
        _headerDirty = true;
    }

    public Page AllocatePage()
    {
        ThrowIfDisposed();
        ThrowIfReadOnly();
        // Zero means the free list had nothing to reuse, so the file grows instead.
        var number = FreeList.TryAllocate(this);
        if (number == 0)
        {
            // At uint.MaxValue the increment would wrap to 0, so the database is reported full.
            if (Header.TotalPages == uint.MaxValue)
                throw EngineException.General(EngineMessages.DatabaseFull);
            // For example, with TotalPages at 10 the new page is 11 and TotalPages becomes 11.
            number = Header.TotalPages + 1;
            Header.TotalPages = number;
        }
        _headerDirty = true;
        return GetPageForOverwrite(number);
    }

    public void FreePage(uint pageNumber)
    {
        ThrowIfDisposed();
        ThrowIfReadOnly();
        // Page 1 holds the header and can never be freed. With 10 pages, only pages 2 through 10
        // are accepted.
        if (pageNumber < 2 || pageNumber > Header.TotalPages)
            throw EngineException.Corrupt(EngineMessages.PageOutOfRange, pageNumber, Header.TotalPages);
        FreeList.Free(this, pageNumber);
        _headerDirty = true;
    }

    /// <summary>Publica todos los cambios pendientes mediante un frame durable.</summary>
    public void Commit()
        => _store.WaitDurable(CommitNoWait());

    /// <summary>Publica todos los cambios pendientes mediante un frame durable.</summary>
    public async ValueTask CommitAsync(CancellationToken cancellationToken = default)
        => _store.WaitDurable(await CommitNoWaitAsync(cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Returns the store position of the appended frame, or 0 when there was nothing to commit.
    /// Commit passes the value to WaitDurable.
    /// </summary>
    internal long CommitNoWait()
    {
        ThrowIfDisposed();
        if (!HasUncommittedChanges)
            return 0;
        // PrepareCommit has already changed Header and page 1 at this point, so a failed append
        // must discard to stay consistent.
        var (pages, nonceBase) = PrepareCommit();
        long position;
        try
        {
            position = _store.AppendCommit(pages, Header, nonceBase, _rekey);
        }
        catch
        {
            // La publicación falló: los cambios se descartan y el pager vuelve
            // al último estado confirmado.
            DiscardChanges();
            throw;
        }
        // In-memory state only advances to committed after the append has succeeded.
        FinishCommit();
        try
        {
            // The checkpoint runs after FinishCommit, so its failure cannot leave committed
            // changes marked dirty.
            _store.MaybeAutoCheckpoint();
        }
        catch (Exception ex) when (ex is IOException or EngineException or UnauthorizedAccessException)
        {
            // El fallo del checkpoint no invalida la publicación ya confirmada.
        }
        return position;
    }

    /// <summary>
    /// Prepara el frame de dos fases, escribiendo bloques PREPARED duraderos e inactivos.
    /// </summary>
    internal PreparedCommit? PrepareTwoPhase()
    {
        ThrowIfDisposed();
        // Returns null when nothing changed. On success the pages stay dirty until PublishTwoPhase
        // or AbortTwoPhase settles them.
        if (!HasUncommittedChanges)
            return null;
        var (pages, nonceBase) = PrepareCommit();
        try
        {
            return _store.AppendPrepared(pages, Header, nonceBase, _rekey);
        }
        catch
        {
            DiscardChanges();
            throw;
        }
    }

    internal void PublishTwoPhase(PreparedCommit prepared)
    {
        // Publication is waited on until durable before FinishCommit clears the dirty state.
        _store.WaitDurable(_store.PublishPrepared(prepared));
        FinishCommit();
    }

    internal void AbortTwoPhase(PreparedCommit prepared)
    {
        try
        {
            // The finally block discards the changes even when the store's abort throws.
            _store.AbortPrepared(prepared);
        }
        finally
        {
            DiscardChanges();
        }
    }

    /// <summary>
    /// Mirrors CommitNoWait step for step, with awaited append and checkpoint.
    /// </summary>
    internal async ValueTask<long> CommitNoWaitAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (!HasUncommittedChanges)
            return 0;
        var (pages, nonceBase) = PrepareCommit();
        long position;
        try
        {
            position = await _store.AppendCommitAsync(pages, Header, nonceBase, _rekey, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            DiscardChanges();
            throw;
        }
        FinishCommit();
        try
        {
            await _store.MaybeAutoCheckpointAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or EngineException or UnauthorizedAccessException or OperationCanceledException)
        {
            // El checkpoint es mantenimiento posterior; su fallo no invalida el commit.
        }
        return position;
    }

    /// <summary>Elimina la lista sucia restaurando el último estado confirmado.</summary>
    public void DiscardChanges()
    {
        ThrowIfDisposed();
        if (_snapshot != null)
            return;
        // Page 1 stays cached because _firstPage pins it. Its bytes are reloaded from the
        // committed store at the end instead.
        foreach (var page in _dirty.Values)
        {
            _cache!.SetDirty(page, false);
            if (page.Number == 1u)
                continue;
            if (page.PinCount > 0)
                throw new InvalidOperationException($"No se pueden descartar cambios con la página {page.Number} fijada.");
            _cache.Remove(page);
        }
        _dirty.Clear();
        RecycleSavepoints(0);
        DropRekey();
        // Page-count growth and header flags from the abandoned work are undone by restoring the
        // committed clone.
        Header = _committedHeader.Clone();
        _headerDirty = false;
        // Page 1 may hold a header already serialized by PrepareCommit, so its committed bytes are
        // re-read.
        _store.ReadCommittedPage(1, _firstPage.Raw);
    }

    /// <summary>Cambia la clave de cifrado de la base y reescribe todas las páginas en el siguiente commit.</summary>
    public void Rekey(string newPassword)
    {
        ThrowIfDisposed();
        ThrowIfReadOnly();
        if (_savepoints.Count > 0)
            throw EngineException.General(EngineMessages.RekeyInsideSavepoint);
        var encrypted = !string.IsNullOrEmpty(newPassword);
        // Encrypting requires the 32-byte trailer layout. A database whose trailer size is
        // different cannot gain a key.
        if (encrypted && Header.TrailerSize != 32)
            throw EngineException.General(EngineMessages.RekeyRequiresEncryptedFormat);
        // Removing a key is a no-op when the header is unencrypted and no key change is pending.
        if (!encrypted && !Header.IsEncrypted && _rekey is null)
            return;
        // Every page is marked dirty so the next commit rewrites the whole file under the new key.
        // Each page is unpinned right after being marked.
        for (uint page = 1; page <= Header.TotalPages; page++)
        {
            var loaded = GetPage(page);
            try { MarkDirty(loaded); }
            finally { Release(loaded); }
        }
        // A rekey that is still pending has its cipher disposed first, so repeated calls before
        // commit keep only the last key.
        DropRekey();
        if (encrypted)
        {
            var cipher = PageCipher.CreateFor(newPassword, _store.Options.KdfIterations, Header);
            Header.Flags |= HeaderFlags.Encrypted;
            _rekey = new PendingRekey(cipher, _store.PasswordTag(newPassword));
        }
        else
        {
            // Removing encryption also zeroes the KDF parameters and key check stored in the
            // header.
            Header.Flags &= ~HeaderFlags.Encrypted;
            Header.KdfIterations = 0;
            Array.Clear(Header.KdfSalt);
            Array.Clear(Header.KeyCheck);
            // A null cipher here is what makes PrepareCommit treat the next commit as unencrypted.
            _rekey = new PendingRekey(null, null);
        }
        _headerDirty = true;
    }

    public int CreateSavepoint()
    {
        ThrowIfDisposed();
        ThrowIfReadOnly();
        var journal = _freeJournals.TryPop(out var reused) ? reused : new SavepointJournal();
        // The journal snapshots the header and the header-dirty flag, which RollbackToSavepoint
        // restores.
        journal.Reset(Header.Clone(), _headerDirty);
        _savepoints.Add(journal);
        // The returned level is zero-based and is the value expected by ReleaseSavepoint and
        // RollbackToSavepoint.
        return _savepoints.Count - 1;
    }

    internal byte[] RentImage()
    {
        var size = PageSize;
        // Images of a different size are popped and dropped, because the page size may have
        // changed.
        while (_freeImages.TryPop(out var image))
        {
            // Las imágenes recicladas de otro tamaño de página se descartan.
            if (image.Length == size)
                return image;
        }
        return new byte[size];
    }

    internal void ReturnImage(byte[] image)
    {
        if (_freeImages.Count < 64)
            _freeImages.Push(image);
    }

    private void RecycleSavepoints(int level)
    {
        // Clears and pools every journal from the given level upward, then removes them from the
        // list.
        for (var index = level; index < _savepoints.Count; index++)
        {
            _savepoints[index].Clear(this);
            _freeJournals.Push(_savepoints[index]);
        }
        _savepoints.RemoveRange(level, _savepoints.Count - level);
    }

    public void ReleaseSavepoint(int level)
    {
        ThrowIfDisposed();
        ValidateSavepoint(level);
        // Releasing level 0 merges nothing, because no enclosing journal exists. Its changes
        // simply stay in the dirty map.
        if (level > 0)
        {
            // Una imagen del nivel liberado es válida como pre-imagen del nivel padre.
            var parent = _savepoints[level - 1];
            for (var index = level; index < _savepoints.Count; index++)
                parent.MergeFrom(_savepoints[index], this);
        }
        RecycleSavepoints(level);
    }

    public void RollbackToSavepoint(int level)
    {
        ThrowIfDisposed();
        ValidateSavepoint(level);
        // Journals are walked from innermost to the target, so the target level's image is applied
        // last and wins. For example, if page 7 was journaled at levels 0 and 1, rolling back to 0
        // ends with the level-0 image.
        for (var journalIndex = _savepoints.Count - 1; journalIndex >= level; journalIndex--)
            foreach (var (number, image) in _savepoints[journalIndex].PreImages)
                RestorePage(number, image);
        // The target journal is cleared but kept, so the savepoint stays open at the same level.
        var target = _savepoints[level];
        Header = target.Header.Clone();
        _headerDirty = target.HeaderDirty;
        RecycleSavepoints(level + 1);
        target.Clear(this);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        try
        {
            // A writer with pending changes discards them. If a pinned page blocks the discard,
            // the changes are left as they are and closing continues.
            if (_snapshot == null && HasUncommittedChanges)
            {
                try
                {
                    DiscardChanges();
                    // The return inside the try still runs the finally block below.
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Una página sucia sigue fijada; el cierre continúa sin descartarla.
                    return;
                }
            }
        }
        finally
        {
            _disposed = true;
            DropRekey();
            _cache?.Clear();
            _dirty.Clear();
            _savepoints.Clear();
            // Ends the store session that matches this pager's role: EndRead for a reader,
            // EndWrite for a writer.
            if (_snapshot != null)
                _store.EndRead(_snapshot);
            else
                _store.EndWrite();
            // The store is disposed only if this pager owns it.
            if (_ownsStore)
                _store.Dispose();
        }
    }

    internal static Pager ForReader(PageStore store, StoreSnapshot snapshot, bool ownsStore)
        => new(store, ownsStore, snapshot);

    internal static Pager ForWriter(PageStore store, bool ownsStore)
    {
        var pager = new Pager(store, ownsStore, null);
        // Writers load page 1 at construction and keep it pinned for commits.
        pager.LoadFirstPage();
        return pager;
    }

    /// <summary>Devuelve una página lista para recibir el contenido completo del layout de nodo.</summary>
    internal Page GetPageForOverwrite(uint pageNumber)
    {
        ThrowIfReadOnly();
        // A cached page gets an extra pin. An uncached page is created without reading the disk,
        // because its contents are about to be overwritten.
        if (_cache!.TryGet(pageNumber, out var cached))
        {
            _cache.Pin(cached);
            MarkDirty(cached);
        }
        else
        {
            cached = new Page(pageNumber, Header.PageSize, Header.UsableSize);
            cached.PinCount = 1;
            MarkDirty(cached);
            _cache.Add(cached);
        }
        // The zeroing happens after MarkDirty, so a savepoint journal records the old contents
        // before they are cleared.
        cached.Raw.Clear();
        return cached;
    }

    private void LoadFirstPage()
    {
        if (_snapshot == null)
            _firstPage = GetPage(1);
    }

    private async ValueTask LoadFirstPageAsync(CancellationToken cancellationToken)
    {
        var page = await GetPageAsync(1, cancellationToken).ConfigureAwait(false);
        Release(page);
    }

    private (List<Page> Pages, ulong NonceBase) PrepareCommit()
    {
        ThrowIfReadOnly();
        // Page 1 is always part of the commit, because the header is written into it.
        MarkDirty(_firstPage);
        Header.ChangeCounter++;
        // A pending key change decides encryption. Otherwise the store's current cipher does.
        var encrypted = _rekey == null ? _store.Current.Cipher != null : _rekey.Cipher != null;
        var nonceBase = 0ul;
        if (encrypted)
        {
            // One nonce is reserved per dirty page, including page 1, and the header records the
            // next unused value. For example, 5 dirty pages with base 100 set NonceCounter to 105.
            nonceBase = _store.ReserveNonces(_dirty.Count);
            Header.NonceCounter = nonceBase + (ulong)_dirty.Count;
        }
        // The header is serialized after the counters are updated, so page 1 carries them.
        Header.Write(_firstPage.Raw);
        var pages = new List<Page>(_dirty.Values);
        // Pages are sorted by ascending page number.
        pages.Sort((a, b) => a.Number.CompareTo(b.Number));
        // Checksums are written only when the commit is unencrypted.
        if (!encrypted)
            foreach (var page in pages)
                PageChecksum.Write(page.Raw, Header.TrailerSize);
        return (pages, nonceBase);
    }

    private void DropRekey()
    {
        _rekey?.Cipher?.Dispose();
        _rekey = null;
    }

    private void FinishCommit()
    {
        foreach (var page in _dirty.Values)
            _cache!.SetDirty(page, false);
        _dirty.Clear();
        RecycleSavepoints(0);
        // The pending key change is cleared here without disposing its cipher, unlike in
        // DropRekey.
        _rekey = null;
        _headerDirty = false;
        _committedHeader = Header.Clone();
        // Trim runs after the dirty flags are cleared.
        _cache!.Trim();
    }

    private void RestorePage(uint number, byte[]? image)
    {
        // An uncached page has no in-memory changes to undo.
        if (!_cache!.TryGet(number, out var cached))
            return;
        // A non-null image is copied back, and the page stays dirty.
        if (image != null)
        {
            image.CopyTo(cached.Raw);
            return;
        }
        // A null image makes the page clean again, matching its committed state.
        _dirty.Remove(number);
        _cache.SetDirty(cached, false);
        // Page 1 and pinned pages cannot be evicted, so their committed bytes are reloaded. A page
        // beyond the committed page count has no such bytes.
        if (number == 1 || cached.PinCount > 0)
        {
            if (number > _committedHeader.TotalPages)
                throw new InvalidOperationException($"No se puede deshacer con la página {number} fijada.");
            _store.ReadCommittedPage(number, cached.Raw);
        }
        else
        {
            // An unpinned page is evicted, and the next GetPage rereads it.
            _cache.Remove(cached);
        }
    }

    private void ValidateSavepoint(int level)
    {
        if (level < 0 || level >= _savepoints.Count)
            throw new ArgumentOutOfRangeException(nameof(level));
    }

    private void ValidatePageNumber(uint pageNumber)
    {
        // Valid page numbers run from 1 to TotalPages inclusive.
        if (pageNumber == 0 || pageNumber > Header.TotalPages)
            throw EngineException.Corrupt(EngineMessages.PageOutOfRange, pageNumber, Header.TotalPages);
    }

    private void ThrowIfReadOnly()
    {
        if (_snapshot != null)
            throw EngineException.General(EngineMessages.DatabaseReadOnly);
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(_disposed, this);
}
