using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Core.Models;

namespace App.Core.Services;

public static class AutoSaveService
{
    public static string RecoveryFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NTClass", "autosave.ntclass");

    private static readonly object _writeGate = new();

    // Background saves each stamp a captured deck with a monotonically-increasing
    // sequence at the moment the caller decides to autosave — not later, when the
    // off-thread write step happens to run. Disk writes can complete out of order;
    // without this, an older snapshot could land on top of a newer one's
    // already-finished write.
    private static long _prepareSequence;
    private static long _lastWrittenSequence;

    /// <summary>
    /// A prepared snapshot of a deck, stamped with its save sequence; written out by
    /// TryFinishAndWrite, which a caller can move onto a background thread.
    /// </summary>
    public sealed record PendingAutoSave(DeckFileService.PendingSave Inner, long Sequence);

    public static PendingAutoSave? TryPrepare(Deck? deck)
    {
        if (deck == null)
        {
            return null;
        }
        try
        {
            // The sequence is taken here, on the caller's thread, so the order of stamps follows
            // the order of decisions to save rather than the order in which writes run.
            return new PendingAutoSave(DeckFileService.Prepare(deck), Interlocked.Increment(ref _prepareSequence));
        }
        catch (Exception)
        {
            // Any preparation failure gives null, which the write step treats as "nothing
            // written".
            return null;
        }
    }

    /// <summary>
    /// Off-thread half of a background save. A save that finishes after a newer
    /// one has already been written is a harmless no-op rather than a rewrite of
    /// stale content.
    /// </summary>
    public static bool TryFinishAndWrite(PendingAutoSave? pending)
    {
        if (pending is null)
        {
            return false;
        }
        try
        {
            lock (_writeGate)
            {
                // The stale check and the write happen under the same lock, so a newer write
                // cannot slip in between them.
                if (pending.Sequence <= _lastWrittenSequence)
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(RecoveryFilePath)!);
                DeckFileService.WriteBytesAtomically(DeckFileService.BuildZipBytes(pending.Inner), RecoveryFilePath);
                // The sequence advances only after a successful write, so when a write fails, an
                // older pending snapshot can still be written later.
                _lastWrittenSequence = pending.Sequence;
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// This runs both halves on the calling thread.
    /// </summary>
    public static bool TrySave(Deck? deck) => TryFinishAndWrite(TryPrepare(deck));

    public static bool HasRecoverableWorkingCopy() => File.Exists(RecoveryFilePath);

    /// <summary>
    /// This is null when no recovery file exists.
    /// </summary>
    public static DateTime? RecoveryWrittenUtc => File.Exists(RecoveryFilePath)
        ? File.GetLastWriteTimeUtc(RecoveryFilePath)
        : null;

    public static void DiscardRecovery()
    {
        try
        {
            if (File.Exists(RecoveryFilePath))
            {
                File.Delete(RecoveryFilePath);
            }
        }
        catch (IOException)
        {
        }
    }
}

public sealed record DeckLoadResult(
    Deck Deck,
    string MediaFolder,
    IReadOnlyDictionary<string, string>? EmbeddedFonts = null);
