using ElreRo.Desktop.Services.Persistence;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>SessionVault's rules over the real session file and file marker channel.</summary>
public class SessionVaultTests
{
    private const string Token = "tok_abcdefghijklmnopqrstuvwxyz";

    [Fact]
    public void Saved_session_loads_back_and_a_missing_one_is_no_session()
    {
        var vault = TestSite.NewVault(TestSite.TempFolder("v"));
        Assert.Equal(LoadStatus.NoSession, vault.Load().Status);
        Assert.True(vault.Save(Token, "Anna").Ok);
        var loaded = vault.Load();
        Assert.Equal((LoadStatus.Loaded, Token, "Anna"), (loaded.Status, loaded.Token, loaded.FirstName));
    }

    [Fact]
    public void A_revocation_marker_blocks_a_reload_of_the_same_token()
    {
        var folder = TestSite.TempFolder("v");
        var vault = TestSite.NewVault(folder);
        vault.Save(Token, "Anna");
        var ended = vault.Terminate(Token);
        Assert.Equal(LocalTerminationOutcome.CompleteLocalRevocation, ended.Outcome);
        Assert.Equal(1, ended.MarkerChannelsWritten);

        // A copy of the revoked session written back (say, from a backup) is refused and removed.
        var restarted = TestSite.NewVault(folder);
        restarted.Save(Token, "Anna");
        Assert.Equal(LoadStatus.Blocked, TestSite.NewVault(folder).Load().Status);
        Assert.Equal(LoadStatus.NoSession, TestSite.NewVault(folder).Load().Status);
    }

    [Fact]
    public void A_corrupt_marker_file_fails_closed()
    {
        var folder = TestSite.TempFolder("v");
        var vault = TestSite.NewVault(folder);
        vault.Save(Token, "Anna");
        File.WriteAllText(Path.Combine(folder, "revoked.json"), "{not json");
        var load = vault.Load();
        Assert.Equal((LoadStatus.Failed, StorageFailure.MarkerUnavailable), (load.Status, load.Failure));
    }

    [Fact]
    public void Terminate_when_the_file_cannot_be_removed_blocks_the_process()
    {
        var folder = TestSite.TempFolder("v");
        // A folder where the session file should be: present, and File.Delete refuses it.
        Directory.CreateDirectory(Path.Combine(folder, "session.dat"));
        var vault = TestSite.NewVault(folder);

        var ended = vault.Terminate(Token);
        Assert.Equal(LocalTerminationOutcome.LocalLogoutWithRecordedRevocationMarker, ended.Outcome);
        Assert.Equal(DeleteStatus.Failed, ended.Delete.Status);
        Assert.True(vault.IsProcessBlocked);
        Assert.Equal(LoadStatus.Blocked, vault.Load().Status);

        // With no marker recorded either, the block is all that is left.
        var unmarked = new SessionVault(
            new LocalSessionFile(Path.Combine(folder, "session.dat")),
            new TestSite.PlainProtector(),
            new IRevocationMarkerChannel[] { new FileMarkerChannel(Path.Combine(folder, "session.dat", "x", "revoked.json")) });
        File.WriteAllText(Path.Combine(folder, "session.dat", "x"), "a file where the marker folder should be");
        Assert.Equal(LocalTerminationOutcome.LocalLogoutWithTerminationRecordingFailure, unmarked.Terminate(Token).Outcome);
        Assert.True(unmarked.IsProcessBlocked);
    }
}
