/*
 * Holds one audio output experiment setting: a mode plus frame-count watermarks for the reserved
 * queue, the target fill level, the pre-conversion producer limit and the maximum runtime level.
 * Instances come either from the Default property or from FromName, which maps a configuration
 * string to a preset through the private Create helper. Both paths go through the validating
 * constructor, so every instance satisfies its ordering rules. The derived properties turn the
 * mode into switches: pacing and producer backpressure are both on for Paced and
 * PacedWithHeadroom, and tempo compression is on only for TempoCompress. Default is the only
 * preset with periodic diagnostics off.
 */
namespace NativeAotPlayer.App.Media;

/// <summary>选择一个实验音频输出方式，而不改变生产/播放线程的所有权模型。</summary>
internal sealed class AudioExperimentOptions
{
    /// <summary>默认的生产配置。</summary>
    public static AudioExperimentOptions Default { get; } = new AudioExperimentOptions(
        AudioExperimentMode.PacedWithHeadroom,
        queueCapacityFrameCount: 12,
        queueTargetFrameCount: 8,
        producerCapacityFrameCount: 8,
        queueMaximumFrameCount: 12,
        emitPeriodicDiagnostics: false);

    /// <summary>使用一对水位目标创建一个音频实验选项。</summary>
    private AudioExperimentOptions(
        AudioExperimentMode mode,
        int queueCapacityFrameCount,
        int queueTargetFrameCount,
        int producerCapacityFrameCount,
        int queueMaximumFrameCount,
        bool emitPeriodicDiagnostics)
    {
        // Capacity must be at least one frame, because the target check below is bounded by it.
        if (queueCapacityFrameCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(queueCapacityFrameCount));
        }

        // The target must fall in 1..capacity. For example, the default target 8 against capacity
        // 12 passes, while a target of 13 would throw.
        if (queueTargetFrameCount <= 0 || queueTargetFrameCount > queueCapacityFrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(queueTargetFrameCount));
        }

        // The producer limit is bounded by the maximum, not by the capacity, so it may exceed
        // capacity as long as it stays at or below the maximum. This check runs before the maximum
        // itself is validated, so a maximum of 0 with a producer limit of 8 throws as a producer
        // error.
        if (producerCapacityFrameCount <= 0 || producerCapacityFrameCount > queueMaximumFrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(producerCapacityFrameCount));
        }

        // The maximum may not be below capacity. Together these checks give target <= capacity <=
        // maximum and producer <= maximum.
        if (queueMaximumFrameCount < queueCapacityFrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(queueMaximumFrameCount));
        }

        Mode = mode;
        QueueCapacityFrameCount = queueCapacityFrameCount;
        QueueTargetFrameCount = queueTargetFrameCount;
        ProducerCapacityFrameCount = producerCapacityFrameCount;
        QueueMaximumFrameCount = queueMaximumFrameCount;
        EmitPeriodicDiagnostics = emitPeriodicDiagnostics;
    }

    /// <summary>音频实验模式。</summary>
    public AudioExperimentMode Mode { get; }

    /// <summary>保留的音频池容量，以解码帧数计量。</summary>
    public int QueueCapacityFrameCount { get; }

    /// <summary>运行时转换缓冲区注入前尝试达到的水位。</summary>
    public int QueueTargetFrameCount { get; }

    /// <summary>预转换的音频块上限，以解码帧数计量。</summary>
    public int ProducerCapacityFrameCount { get; }

    /// <summary>所有实验模式支持的最大运行时水位。</summary>
    public int QueueMaximumFrameCount { get; }

    /// <summary>是否输出周期性诊断行。</summary>
    public bool EmitPeriodicDiagnostics { get; }

    /// <summary>实验模式是否启用节拍驱动的生产。</summary>
    public bool IsPacingEnabled => Mode is AudioExperimentMode.Paced or
        AudioExperimentMode.PacedWithHeadroom;

    /// <summary>该实验模式是否在滞后时启用自适应倍速追赶。</summary>
    public bool IsTempoCompressionEnabled => Mode == AudioExperimentMode.TempoCompress;

    /// <summary>该实验模式是否暂停预转换以保持目标队列水位。</summary>
    public bool IsProducerBackpressureEnabled => IsPacingEnabled;

    /// <summary>起播时维持原生缓冲的解码帧数。</summary>
    public int StartupBufferFrameCount => 0;

    /// <summary>用于诊断日志的稳定名称。</summary>
    public string Name => Mode switch
    {
        AudioExperimentMode.Baseline => "baseline",
        AudioExperimentMode.Paced => "paced",
        AudioExperimentMode.PacedWithHeadroom => "pacedWithHeadroom",
        AudioExperimentMode.TempoCompress => "tempoCompress",
        AudioExperimentMode.BufferOnly => $"buffer{QueueCapacityFrameCount}",
        _ => throw new InvalidOperationException($"未知音频实验模式：{Mode}。"),
    };

    /// <summary>解析设备专用配置使用的音频实验模式名称。</summary>
    public static AudioExperimentOptions FromName(string? value)
    {
        // Null, empty or whitespace input falls back to Default, which keeps periodic diagnostics
        // off. Asking for "headroom" gives the same watermarks with diagnostics on.
        if (string.IsNullOrWhiteSpace(value))
        {
            return Default;
        }

        // Matching is case-insensitive after trimming, so " PacedWithHeadroom " hits the
        // "pacedwithheadroom" arm. Several aliases share one preset, and any other text throws an
        // ArgumentException that lists the accepted names.
        return value.Trim().ToLowerInvariant() switch
        {
            "baseline" =>
                Create(AudioExperimentMode.Baseline, queueCapacityFrameCount: 8, queueTargetFrameCount: 8, producerCapacityFrameCount: 8, queueMaximumFrameCount: 8),
            "paced" =>
                Create(AudioExperimentMode.Paced, queueCapacityFrameCount: 8, queueTargetFrameCount: 8, producerCapacityFrameCount: 8, queueMaximumFrameCount: 8),
            "headroom" or "pacedwithheadroom" or "paced-with-headroom" =>
                Create(AudioExperimentMode.PacedWithHeadroom, queueCapacityFrameCount: 12, queueTargetFrameCount: 8, producerCapacityFrameCount: 8, queueMaximumFrameCount: 12),
            "tempocompress" or "tempo-compress" or "adaptive-tempo" =>
                Create(AudioExperimentMode.TempoCompress, queueCapacityFrameCount: 10, queueTargetFrameCount: 8, producerCapacityFrameCount: 10, queueMaximumFrameCount: 10),
            "buffer4" => Create(AudioExperimentMode.BufferOnly, queueCapacityFrameCount: 4, queueTargetFrameCount: 4, producerCapacityFrameCount: 4, queueMaximumFrameCount: 4),
            "buffer8" => Create(AudioExperimentMode.BufferOnly, queueCapacityFrameCount: 8, queueTargetFrameCount: 8, producerCapacityFrameCount: 8, queueMaximumFrameCount: 8),
            "buffer12" => Create(AudioExperimentMode.BufferOnly, queueCapacityFrameCount: 12, queueTargetFrameCount: 12, producerCapacityFrameCount: 12, queueMaximumFrameCount: 12),
            _ => throw new ArgumentException(
                "未知音频实验模式“" + value + "”。可选值：baseline、paced、pacedWithHeadroom、tempoCompress、buffer4、buffer8、buffer12。",
                nameof(value)),
        };
    }

    /// <summary>使用诊断日志参考水位创建一个新的实验选项。</summary>
    private static AudioExperimentOptions Create(
        AudioExperimentMode mode,
        int queueCapacityFrameCount,
        int queueTargetFrameCount,
        int producerCapacityFrameCount,
        int queueMaximumFrameCount)
    {
        // Every named preset turns periodic diagnostics on; Default bypasses this helper so that
        // they stay off.
        return new AudioExperimentOptions(mode, queueCapacityFrameCount, queueTargetFrameCount, producerCapacityFrameCount, queueMaximumFrameCount, emitPeriodicDiagnostics: true);
    }
}
