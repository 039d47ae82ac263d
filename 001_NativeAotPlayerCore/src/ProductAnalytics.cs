/*
 * Defines an analytics event (name, timestamp, string properties) and a file holding a list of
 * events, with a source-generated System.Text.Json context that writes both as compact camelCase
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core;

public sealed class ProductAnalyticsEvent
{
    public ProductAnalyticsEvent(string name, DateTime createdAtUtc, Dictionary<string, string> properties)
    {
        Name = name;
        // Stored as passed, with no conversion to UTC.
        CreatedAtUtc = createdAtUtc;
        // The caller's dictionary reference is kept, so later changes to it show up in this event.
        Properties = properties;
    }

    public string Name { get; }

    public DateTime CreatedAtUtc { get; }

    public Dictionary<string, string> Properties { get; }
}

public sealed class ProductAnalyticsFile
{
    public ProductAnalyticsFile(List<ProductAnalyticsEvent> events)
    {
        // The list is kept by reference, so events added to it afterwards are serialized too.
        Events = events;
    }

    public List<ProductAnalyticsEvent> Events { get; }
}

[JsonSerializable(typeof(ProductAnalyticsFile))]
[JsonSerializable(typeof(ProductAnalyticsEvent))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false)]
internal partial class ProductAnalyticsJsonContext : JsonSerializerContext
{
}
