/*
 * Tests the store of product analytics events kept in a JSON file and the experiment arms derived
 * from an installation id. Events are read back in tracking order by a fresh store on the same
 * path, removed in part and cleared. A damaged file reads as empty without blocking new tracking,
 * and assignment gives the same arms for the same id.
 */
using NativeAotPlayer.Core;

namespace NativeAotPlayer.Tests;

public class AnalyticsStoreTests
{
    [Fact]
    public void Tracked_events_load_back_and_uploaded_ones_are_removed()
    {
        using TempDirectory folder = new();
        ProductAnalyticsStore store = new(folder.File("a/product-analytics.json"));
        store.Track("app_opened", new Dictionary<string, string> { ["platform"] = "windows" });
        store.Track("playback_started", new Dictionary<string, string>());
        store.Track("playback_failed", new Dictionary<string, string> { ["error_code"] = "LicenseRequired" });

        // A second instance reads the file, so the events are written to disk and not only held in
        // the first store.
        IReadOnlyList<ProductAnalyticsEvent> loaded = new ProductAnalyticsStore(folder.File("a/product-analytics.json")).Load();
        store.Remove(loaded.Take(2).ToArray());

        Assert.Equal(["app_opened", "playback_started", "playback_failed"], loaded.Select(item => item.Name));
        Assert.Equal("windows", loaded[0].Properties["platform"]);
        ProductAnalyticsEvent left = Assert.Single(store.Load());
        Assert.Equal(("playback_failed", loaded[2].CreatedAtUtc), (left.Name, left.CreatedAtUtc));
        store.Clear();
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Damaged_file_reads_as_empty_and_tracking_goes_on()
    {
        using TempDirectory folder = new();
        File.WriteAllText(folder.File("product-analytics.json"), "{ not json");
        ProductAnalyticsStore store = new(folder.File("product-analytics.json"));

        Assert.Empty(store.Load());
        store.Track("app_opened", new Dictionary<string, string>());
        Assert.Equal("app_opened", Assert.Single(store.Load()).Name);
    }

    [Fact]
    public void Experiment_assignment_is_stable_per_installation_and_uses_both_arms()
    {
        // Forty ids are enough here for both trial copy variants and both warning lengths, 5 and
        // 10 minutes, to appear.
        string[] ids = Enumerable.Range(0, 40).Select(i => $"INSTALLATION-{i}").ToArray();
        ProductExperimentAssignment[] assignments = ids.Select(ProductExperimentAssignment.FromInstallationId).ToArray();

        Assert.Equal(assignments, ids.Select(ProductExperimentAssignment.FromInstallationId));
        Assert.Equal(["benefit", "standard"], assignments.Select(a => a.TrialCopyVariant).Distinct().Order());
        Assert.Equal([5, 10], assignments.Select(a => a.TrialWarningMinutes).Distinct().Order());
    }
}
