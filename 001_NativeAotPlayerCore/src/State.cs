/*
 * Two immutable positional records: a point-in-time view of playback, and the outcome of resolving
 * a page to a stream address, both defaulting ErrorCode to Unknown when callers omit it.
 */
using System;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.Core;

/// <summary>
/// Only the first six arguments are required; the optional ones default to null, zero or false.
/// </summary>
public sealed record PlaybackSnapshot(
    PlaybackState State,
    string Message,
    TimeSpan Elapsed,
    bool HasAudio,
    int AudioSampleRate,
    int AudioChannels,
    PlaybackBillingMode? BillingMode = null,
    long TimedRemainingSeconds = 0,
    bool CanPause = false,
    AudioPlaybackSnapshot? AudioPlayback = null,
    FlvExtractionResult? FlvSelection = null,
    string? PageUrl = null,
    PlaybackErrorCode ErrorCode = PlaybackErrorCode.Unknown);

/// <summary>
/// FlvUrl, FlvSelection and the later members may be null; Duration is always required.
/// </summary>
public sealed record GrabResult(
    bool Success,
    string? FlvUrl,
    string Message,
    TimeSpan Duration,
    PlaybackErrorCode ErrorCode = PlaybackErrorCode.Unknown,
    FlvExtractionResult? FlvSelection = null,
    string? PageTitle = null,
    CaptureDiagnostics? Diagnostics = null,
    LivePlatform? Platform = null,
    string? FinalUrl = null);
