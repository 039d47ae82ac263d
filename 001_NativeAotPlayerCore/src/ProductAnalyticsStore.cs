using System.Text.Json;

namespace NativeAotPlayer.Core;

/// <summary>
/// Queues anonymous product events in a local JSON file until the app uploads them at exit; each
/// operation reads and writes the whole file under a single lock.
/// </summary>
public sealed class ProductAnalyticsStore
{
    private readonly string _path;
    private readonly object _sync = new();

    public ProductAnalyticsStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "belvoDex",
            "product-analytics.json");
    }

    /// <summary>
    /// Oldest first.
    /// </summary>
    public IReadOnlyList<ProductAnalyticsEvent> Load()
    {
        lock (_sync)
        {
            return LoadFile().Events.ToArray();
        }
    }

    /// <summary>
    /// The properties are copied, so later changes to the caller's dictionary are not stored.
    /// </summary>
    public void Track(string name, IReadOnlyDictionary<string, string> properties)
    {
        var item = new ProductAnalyticsEvent(name, DateTime.UtcNow, new Dictionary<string, string>(properties, StringComparer.Ordinal));
        lock (_sync)
        {
            var file = LoadFile();
            file.Events.Add(item);
            SaveFile(file);
        }
    }

    /// <summary>
    /// Loaded events are fresh objects, so each one is matched by value (name, time and
    /// properties) and one stored copy is removed per given event.
    /// </summary>
    public void Remove(ProductAnalyticsEvent[] events)
    {
        lock (_sync)
        {
            var file = LoadFile();
            foreach (var item in events)
            {
                var index = file.Events.FindIndex(stored => IsSameEvent(stored, item));
                if (index >= 0) file.Events.RemoveAt(index);
            }
            SaveFile(file);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
    }

    private static bool IsSameEvent(ProductAnalyticsEvent left, ProductAnalyticsEvent right) =>
        left.Name == right.Name &&
        left.CreatedAtUtc == right.CreatedAtUtc &&
        left.Properties.Count == right.Properties.Count &&
        left.Properties.All(pair => right.Properties.TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>
    /// A missing or damaged file reads as no events, so a bad file never stops tracking or the
    /// upload at exit; the next write replaces it.
    /// </summary>
    private ProductAnalyticsFile LoadFile()
    {
        if (!File.Exists(_path)) return new ProductAnalyticsFile([]);
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(_path), ProductAnalyticsJsonContext.Default.ProductAnalyticsFile)
                ?? new ProductAnalyticsFile([]);
        }
        catch (JsonException)
        {
            return new ProductAnalyticsFile([]);
        }
    }

    private void SaveFile(ProductAnalyticsFile file) =>
        AppDataFile.WriteAllText(_path, JsonSerializer.Serialize(file, ProductAnalyticsJsonContext.Default.ProductAnalyticsFile));
}
