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

        IReadOnlyList<ProductAnalyticsEvent> loaded = new ProductAnalyticsStore(folder.File("a/product-analytics.json")).Load();
        store.Remove(loaded.Take(2).ToArray());

        Assert.Equal(["app_opened", "playback_started", "playback_failed"], loaded.Select(item => item.Name));
        Assert.Equal("windows", loaded[0].Properties["platform"]);
        ProductAnalyticsEvent left = Assert.Single(store.Load());
        Assert.Equal(("playback_failed", loaded[2].CreatedAtUtc), (left.Name, left.CreatedAtUtc));
        store.Clear();
        Assert.Empty(store.Load());
    }
}
