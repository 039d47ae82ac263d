/*
 * Tests for the file-backed local stores: common addresses and playback history kept per account,
 * and the secret store. Each test works in a TempDirectory and reads results back through a new
 * store instance on the same file, which proves the data was written to disk. The assertions also
 * show that account names match regardless of case and surrounding spaces.
 */
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.Tests;

public class LocalStoreTests
{
    [Fact]
    public void Common_addresses_are_added_updated_deleted_and_read_back_from_the_file()
    {
        using TempDirectory folder = new();
        string path = folder.File("common-addresses.json");
        CommonAddressStore store = new(path);

        CommonAddress first = store.Add("alice", " 直播间一 ", "https://live.douyin.com/1");
        // "ALICE" lands in the same account as "alice", since the Delete under "alice" below
        // removes this entry.
        CommonAddress second = store.Add("ALICE", "直播间二", "https://live.kuaishou.com/u/2");
        // A whitespace-only remark is stored as null, as the reloaded record shows.
        store.Update("alice", first.Id, "新名字", "https://live.douyin.com/11", remark: "  ");
        store.Delete("alice", second.Id);

        CommonAddress reloaded = Assert.Single(new CommonAddressStore(path).Load(" Alice "));
        Assert.Equal(new CommonAddress(first.Id, "新名字", "https://live.douyin.com/11", "抖音", null), reloaded);
        Assert.Equal("live.kuaishou.com", second.Platform);
        // An account with no entries reads back as an empty list.
        Assert.Empty(store.Load("bob"));
    }

    [Fact]
    public void Common_address_store_refuses_bad_input_and_unknown_ids()
    {
        using TempDirectory folder = new();
        CommonAddressStore store = new(folder.File("c.json"));

        // An invalid URL or a blank account is an ArgumentException. Unknown ids are a
        // KeyNotFoundException for both Delete and Update.
        Assert.Throws<ArgumentException>(() => store.Add("alice", "x", "not a url"));
        Assert.Throws<ArgumentException>(() => store.Add(" ", "x", "https://live.douyin.com/1"));
        Assert.Throws<KeyNotFoundException>(() => store.Delete("alice", "missing"));
        store.Add("alice", "x", "https://live.douyin.com/1");
        Assert.Throws<KeyNotFoundException>(() => store.Update("alice", "missing", "y", "https://live.douyin.com/2"));
    }

    [Fact]
    public void Common_address_put_replaces_the_entry_with_the_same_url()
    {
        using TempDirectory folder = new();
        CommonAddressStore store = new(folder.File("c.json"));
        store.Add("alice", "旧", "https://live.douyin.com/1");

        // Put matches the existing entry by URL even though the host differs in case, and replaces
        // it instead of adding a second one. The empty id does not prevent the match.
        store.Put("alice", new CommonAddress("", "新", "https://LIVE.douyin.com/1", "抖音"));

        Assert.Equal("新", Assert.Single(store.Load("alice")).Name);
    }

    [Fact]
    public void Recent_history_keeps_six_newest_per_account_and_counts_replays()
    {
        using TempDirectory folder = new();
        string path = folder.File("history.json");
        PlaybackHistoryStore store = new(path);
        // A fixed UTC start makes ordering depend only on the minutes added below.
        DateTime start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Eight plays against the cap of six; the two oldest, URLs 0 and 1, fall out.
        for (int i = 0; i < 8; i++)
            store.AddOrUpdate("alice", $"room {i}", $"https://live.douyin.com/{i}", start.AddMinutes(i));
        // Replaying URL 5 an hour later moves it to the front (5,7,6,4,3,2) and raises its count
        // to 2. The blank name is replaced by a default name.
        store.AddOrUpdate("alice", " ", "https://live.douyin.com/5", start.AddHours(1));
        store.AddOrUpdate("bob", "other", "https://live.douyin.com/0", start);

        IReadOnlyList<PlaybackHistoryEntry> entries = new PlaybackHistoryStore(path).Load("ALICE");

        Assert.Equal(PlaybackHistoryStore.MaxEntriesPerAccount, entries.Count);
        Assert.Equal(["5", "7", "6", "4", "3", "2"], entries.Select(entry => entry.Url[^1..]));
        Assert.Equal(("直播音频", 2), (entries[0].Name, entries[0].PlayCount));
        Assert.Single(store.Load("bob"));
        // A non-HTTP scheme is rejected.
        Assert.Throws<ArgumentException>(() => store.AddOrUpdate("alice", "x", "file:///etc/passwd"));
    }

    [Fact]
    public void Secret_store_round_trips_values_and_reads_null_when_absent()
    {
        using TempDirectory folder = new();
        DpapiSecretStore store = new(folder.Path);

        store.Write("refresh-token", "r-1");
        // A second Write to the same key overwrites the first.
        store.Write("refresh-token", "r-2");
        Assert.Equal("r-2", new DpapiSecretStore(folder.Path).Read("refresh-token"));
        store.Delete("refresh-token");
        // Deleting a key that is already gone does not throw.
        store.Delete("refresh-token");
        Assert.Null(store.Read("refresh-token"));
        if (!OperatingSystem.IsWindows())
        {
            store.Write("installation-id", "id");
            // On Unix the secret file is readable and writable by its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite,
                File.GetUnixFileMode(Directory.GetFiles(folder.Path).Single()));
        }
    }

    [Fact]
    public void Secret_store_failures_surface_as_secret_storage_exceptions()
    {
        using TempDirectory folder = new();
        // A plain file where the store expects its folder makes Write fail; the failure surfaces
        // as a SecretStorageException.
        File.WriteAllText(folder.File("blocked"), "a file where the folder should be");

        Assert.Throws<SecretStorageException>(() => new DpapiSecretStore(folder.File("blocked")).Write("x", "y"));
    }
}
