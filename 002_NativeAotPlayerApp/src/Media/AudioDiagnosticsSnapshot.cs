namespace NativeAotPlayer.App.Media;

/// <summary>用于测量诊断的一次性音频计数快照。</summary>
internal sealed record AudioDiagnosticsSnapshot(
    string Mode,
    int PcmChannels,
    int DeviceChannels,
    long WriteCalls,
    long WrittenBytes,
    long CallbackCalls,
    long CallbackBytes,
    long CallbackReadBytes,
    long CallbackRenderedBytes,
    long CallbackNonSilentBytes,
    long CallbackUnderrunCount,
    int QueueBytes,
    int QueueMinimumBytes,
    int QueuePeakBytes,
    int QueueCapacityBytes,
    long QueueDroppedBytes,
    long QueueLastDroppedBytes,
    long PacerWaitCount,
    long PacerWaitTicks,
    double TempoRatio,
    long TempoCorrectionCount,
    long TempoSourceFrames,
    long TempoOutputFrames);
