/*
 * Holds two immutable carriers for the commit path. PendingRekey pairs a page cipher with a
 * password tag. PreparedCommit is a positional record that bundles the pages to write, the commit
 * frame, the header and cipher, an optional rekey, and a (Records, Offset) mark.
 */
using System.Buffers;
using System.Buffers.Binary;
using TalleLin.Engine;

namespace TalleLin.Storage;

/// <summary>A password bound by a DB-Wide Security change that attached it, carried from the snapshot to the commit's recording frame where the in-memory binding becomes part of the history.</summary>
internal sealed class PendingRekey
{
    public PendingRekey(PageCipher cipher, byte[] passwordTag)
    {
        Cipher = cipher;
        // The array reference is stored as passed, so later writes by the caller to that array
        // show through this property.
        PasswordTag = passwordTag;
    }

    public PageCipher Cipher { get; }

    public byte[] PasswordTag { get; }
}

/// <summary>Everything a commit decides before it is allowed to touch the recovery log.</summary>
internal sealed record PreparedCommit(List<Page> Pages, uint CommitFrame, FileHeader Header, PageCipher Cipher, PendingRekey? Rekey, (uint Records, uint Offset) Mark);
