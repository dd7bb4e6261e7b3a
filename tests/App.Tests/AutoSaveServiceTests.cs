/*
 * Checks the static autosave recovery file: TrySave writes it, DiscardRecovery removes it, and a
 * snapshot prepared earlier is not written after a later one. Dispose discards any recovery file a
 * test leaves behind.
 */
using App.Core.Models;
using App.Core.Services;

namespace App.Tests;

[Collection("GlobalState")]
public sealed class AutoSaveServiceTests : IDisposable
{
    public void Dispose() => AutoSaveService.DiscardRecovery();

    [Fact]
    public void TrySaveWritesTheRecoveryFileAndDiscardRemovesIt()
    {
        var deck = new Deck { Title = "Lesson" };
        Assert.True(AutoSaveService.TrySave(deck));
        Assert.True(AutoSaveService.HasRecoverableWorkingCopy());
        Assert.Equal(deck.Id, DeckFileService.TryReadDeckId(AutoSaveService.RecoveryFilePath));

        AutoSaveService.DiscardRecovery();
        Assert.False(AutoSaveService.HasRecoverableWorkingCopy());
    }

    [Fact]
    public void AnOlderSnapshotFinishingAfterANewerOneIsNotWritten()
    {
        var older = AutoSaveService.TryPrepare(new Deck());
        var newer = new Deck();
        Assert.True(AutoSaveService.TryFinishAndWrite(AutoSaveService.TryPrepare(newer)));
        // The older snapshot was prepared first, so once the newer one has been written its write
        // is refused and the file keeps the newer deck's Id.
        Assert.False(AutoSaveService.TryFinishAndWrite(older));
        Assert.Equal(newer.Id, DeckFileService.TryReadDeckId(AutoSaveService.RecoveryFilePath));
    }
}
