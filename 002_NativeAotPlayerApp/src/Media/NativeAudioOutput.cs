/*
 * Plays interleaved PCM through an SDL2 audio device. Open asks SDL for a float32 device and
 * builds a ring buffer sized from the experiment options; SDL's audio thread then pulls from it
 * through AudioCallback and FillBuffer. Producers push frame-aligned bytes with Write, optionally
 * held back by a clock pacer. The callback reads at normal speed, at a fixed faster speed or
 * through a tempo controller, maps to the device channel layout, applies volume and mute, and
 * updates levels and counters. Open must come before Start, Pause, Resume and Write, while Stop
 * releases the device and the SDL audio subsystem.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.App.Media;

/// <summary>
/// 通过 SDL2 向原生音频设备播放 PCM。
/// </summary>
internal sealed partial class NativeAudioOutput : IDisposable
{
    /// <summary>
    /// Flag passed to SDL_InitSubSystem and SDL_QuitSubSystem, so the audio subsystem is brought up
    /// and down as a pair.
    /// </summary>
    private const uint SdlInitAudio = 0x00000010u;
    /// <summary>
    /// Format tag for native-endian signed 16-bit samples, one of the two formats FillBuffer and
    /// ApplyOutputGain can render.
    /// </summary>
    private const ushort AudioS16Sys = 0x8010;
    /// <summary>
    /// Format tag for native-endian 32-bit float samples, which Open always requests.
    /// </summary>
    private const ushort AudioF32Sys = 0x8120;
    /// <summary>
    /// Unit for every frame count in the experiment options, and also the sample count Open
    /// requests per SDL buffer.
    /// </summary>
    private const int SamplesPerQueueFrame = 1024;
    private readonly AppLogger _logger;
    /// <summary>
    /// Replaced by Reconfigure, SetExperimentMode and ApplyExperimentOptions, and read on both the
    /// producer and callback threads.
    /// </summary>
    private AudioExperimentOptions _experimentOptions;
    /// <summary>
    /// Ring buffer shared by Write and the SDL callback; it is null whenever the device is not
    /// open.
    /// </summary>
    private AudioRingBuffer? _queue;
    /// <summary>
    /// Present only when producer backpressure is enabled; WriteChunk waits on it before each
    /// write.
    /// </summary>
    private AudioClockPacer? _clockPacer;
    /// <summary>
    /// Present only in tempo compression mode; when set, FillBuffer reads through it instead of the
    /// speed paths.
    /// </summary>
    private AudioTempoController? _tempoController;
    private Timer? _diagnosticsTimer;
    /// <summary>
    /// Handle to this instance, passed to SDL as the callback's userdata so the static callback can
    /// find its object again.
    /// </summary>
    private GCHandle _selfHandle;
    private bool _audioSubsystemInitialized;
    private bool _opened;
    private bool _disposed;
    /// <summary>
    /// The counters below are written with Interlocked on the producer or callback thread and read
    /// by diagnostics on other threads.
    /// </summary>
    private long _writeCalls;
    private long _writtenBytes;
    private long _callbackCalls;
    private long _callbackBytes;
    private long _callbackReadBytes;
    private long _callbackRenderedBytes;
    private long _callbackNonSilentBytes;
    private long _callbackUnderrunCount;
    private long _lastDroppedBytes;
    private int _leftLevel;
    private int _rightLevel;
    /// <summary>
    /// The three timestamps hold Stopwatch ticks and stay 0 until their first event, which
    /// CompareExchange records only once.
    /// </summary>
    private long _firstWriteTimestamp;
    private long _firstCallbackTimestamp;
    private long _firstNonSilentCallbackTimestamp;
    /// <summary>
    /// Stored as an int so Volatile can publish it to the callback thread.
    /// </summary>
    private int _muted;
    /// <summary>
    /// Scratch buffer reused by the callback; it only grows and is reset to empty by Stop.
    /// </summary>
    private byte[] _callbackPcmBuffer = [];
    /// <summary>
    /// Source scratch buffer for ReadAtPlaybackSpeed, which needs more source frames than it
    /// outputs.
    /// </summary>
    private byte[] _speedPcmBuffer = [];
    private int _volumePercent = 100;
    /// <summary>
    /// Percent times 100, so 100 means normal speed; the callback divides it back into a double.
    /// </summary>
    private int _playbackSpeedPercent = 100;

    public NativeAudioOutput(AppLogger logger, AudioExperimentOptions? experimentOptions = null)
    {
        _logger = logger;
        // A null argument falls back to the default options, so _experimentOptions is never null.
        _experimentOptions = experimentOptions ?? AudioExperimentOptions.Default;
    }

    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    /// <summary>
    /// Channels is the count the device obtained, and PcmChannels is the count callers write; they
    /// differ when SDL gives a different layout.
    /// </summary>
    public int PcmChannels { get; private set; }
    public bool UsesFloat32 { get; private set; }
    public int BytesPerSample => UsesFloat32 ? sizeof(float) : sizeof(short);
    /// <summary>
    /// Bytes per interleaved input frame; for example, stereo float is 2 × 4 = 8 bytes. Write
    /// requires every input to be a multiple of this.
    /// </summary>
    public int SampleFrameBytes => checked(PcmChannels * BytesPerSample);
    /// <summary>
    /// Bytes per device frame; for example, a mono float device uses 4 bytes.
    /// </summary>
    private int DeviceSampleFrameBytes => checked(Channels * BytesPerSample);
    public int ObtainedSamples { get; private set; }
    public uint ObtainedBufferBytes { get; private set; }
    /// <summary>
    /// True once the callback has pulled any source bytes from the queue, including bytes consumed
    /// by the speed or tempo paths.
    /// </summary>
    public bool HasConsumedAudioData => Interlocked.Read(ref _callbackReadBytes) > 0;
    public bool IsTempoCompressionMode => _experimentOptions.IsTempoCompressionEnabled;
    public long FirstWriteTimestamp => Interlocked.Read(ref _firstWriteTimestamp);
    public long FirstCallbackTimestamp => Interlocked.Read(ref _firstCallbackTimestamp);
    public long FirstNonSilentCallbackTimestamp => Interlocked.Read(ref _firstNonSilentCallbackTimestamp);
    public bool IsStarted { get; private set; }

    public void SetVolume(int percent)
    {
        // Out-of-range requests are clamped, so 150 becomes 100 and -5 becomes 0; ApplyOutputGain
        // then leaves audio untouched at 100.
        var volume = Math.Clamp(percent, 0, 100);
        Volatile.Write(ref _volumePercent, volume);
    }

    public void SetMuted(bool muted)
    {
        Volatile.Write(ref _muted, muted ? 1 : 0);
    }

    public void SetPlaybackSpeed(double speed)
    {
        // Only speeding up is supported: 0.5 becomes 1.0 and 1.5 becomes 1.2. After rounding, 1.05
        // is stored as 105.
        var boundedSpeed = Math.Clamp(speed, 1d, 1.2d);
        var percent = (int)Math.Round(boundedSpeed * 100d);
        Volatile.Write(ref _playbackSpeedPercent, percent);
    }

    /// <summary>
    /// 读取已经被 SDL 音频回调消费的播放时间，音量为同一块回调缓冲的 L/R 峰值。
    /// </summary>
    public AudioPlaybackSnapshot GetPlaybackSnapshot()
    {
        // Copied to a local so a concurrent Stop that nulls the field cannot change it between the
        // check and the reads below.
        var queue = _queue;
        if (!_opened || queue is null || SampleRate <= 0 || SampleFrameBytes <= 0)
        {
            return AudioPlaybackSnapshot.Unavailable;
        }

        // HasOutput turns true after the first callback that rendered a non-zero byte. Level
        // values are the peaks of the most recent callback buffer after gain.
        return new AudioPlaybackSnapshot(
            IsAvailable: true,
            HasOutput: FirstNonSilentCallbackTimestamp > 0,
            QueueMilliseconds: (int)Math.Clamp(
                BytesToMilliseconds(queue.Count),
                0,
                int.MaxValue),
            LeftLevel: Volatile.Read(ref _leftLevel),
            RightLevel: Volatile.Read(ref _rightLevel),
            QueueBytes: queue.Count,
            QueueCapacityBytes: queue.Capacity,
            QueueDroppedBytes: queue.DroppedBytes);
    }

    /// <summary>
    /// 打开 SDL 音频设备（暂停状态）：channels 是写入的 PCM 声道数，设备的采样率、格式与声道数以 SDL
    /// 实际提供的为准。
    /// </summary>
    public unsafe void Open(int sampleRate, int channels)
    {
        // Initialization runs in order: subsystem, self handle, device, then the queue; the catch
        // undoes whatever finished.
        ObjectDisposedException.ThrowIf(_disposed, this);
        var deviceOpened = false;
        try
        {
            if (!_audioSubsystemInitialized)
            {
                // CheckSdlResult throws on a negative SDL result, so the flag is set only after
                // initialization succeeds.
                CheckSdlResult(SdlNative.SDL_InitSubSystem(SdlInitAudio), "初始化 SDL 音频子系统失败");
                _audioSubsystemInitialized = true;
            }

            if (!_selfHandle.IsAllocated)
            {
                // The callback cannot capture this instance directly, so the handle carries it
                // across as an IntPtr until CleanupNative frees it.
                _selfHandle = GCHandle.Alloc(this);
            }

            // Float32 is asked for; SDL may hand back another rate, format or channel count, and
            // the obtained spec is what the callback renders.
            var desired = new SdlAudioSpec
            {
                Frequency = sampleRate,
                Format = AudioF32Sys,
                Channels = (byte)channels,
                Samples = SamplesPerQueueFrame,
                Callback = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int, void>)&AudioCallback,
                UserData = GCHandle.ToIntPtr(_selfHandle),
            };
            CheckSdlResult(SdlNative.SDL_OpenAudio(ref desired, out var obtained), "打开 SDL 音频设备失败");
            // Set right after a successful open so the catch knows whether SDL_CloseAudio is
            // needed.
            deviceOpened = true;
            // The callback renders float or 16-bit samples only, and copies the left channel only
            // into a mono or stereo device when the device's channel count differs from the PCM's.
            if (obtained.Format is not (AudioF32Sys or AudioS16Sys) ||
                (obtained.Channels != channels && obtained.Channels is not (1 or 2)))
            {
                // Thrown after the device is open, so the catch closes it and cleans up before
                // rethrowing.
                throw new PlaybackException(
                    $"SDL 音频设备格式不受支持：format=0x{obtained.Format:X4}, channels={obtained.Channels}。",
                    PlaybackErrorCode.AudioOutputFailed);
            }

            // From here on, device-side properties reflect what SDL granted, not what was asked,
            // and BytesPerSample follows the obtained format.
            SampleRate = obtained.Frequency;
            Channels = obtained.Channels;
            PcmChannels = channels;
            UsesFloat32 = obtained.Format == AudioF32Sys;
            ObtainedSamples = obtained.Samples;
            ObtainedBufferBytes = obtained.Size;
            // Capacity comes from the options' frame count in input-format bytes, and the ring
            // buffer also receives the frame size.
            _queue = new AudioRingBuffer(
                AudioQueueWatermark.CalculateCapacityBytes(
                    PcmChannels,
                    BytesPerSample,
                    _experimentOptions.QueueCapacityFrameCount),
                SampleFrameBytes);
            // Must run after the format properties are set, because the pacer and tempo controller
            // are sized from SampleFrameBytes and ObtainedSamples.
            ApplyExperimentOptions(_experimentOptions);
            if (_experimentOptions.EmitPeriodicDiagnostics)
            {
                // Logs statistics every five seconds on a thread-pool thread until Stop disposes
                // the timer.
                _diagnosticsTimer = new Timer(
                    _ => LogPeriodicDiagnostics(),
                    null,
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromSeconds(5));
            }

            _opened = true;
        }
        catch
        {
            // Only the device is closed here; CleanupNative then quits the subsystem and frees the
            // handle so a later Open starts fresh.
            if (deviceOpened)
            {
                SdlNative.SDL_CloseAudio();
            }

            CleanupNative();
            throw;
        }

        // Logged only after a successful open; a failed open rethrows before reaching this.
        _logger.Info(
            "SDL 音频设备已打开：" +
            $"driver={GetCurrentAudioDriver()}, " +
            $"outputDevices={SdlNative.SDL_GetNumAudioDevices(0)}, " +
            $"status={SdlNative.SDL_GetAudioStatus()}, " +
            $"sampleRate={SampleRate}, " +
            $"float32={UsesFloat32}, " +
            $"pcmChannels={PcmChannels}, " +
            $"deviceChannels={Channels}, " +
            $"audioExperiment={_experimentOptions.Name}, " +
            $"queueTargetMs={GetQueueTargetMilliseconds()}, " +
            $"queueCapacityMs={GetQueueCapacityMilliseconds()}, " +
            $"obtainedSamples={ObtainedSamples}, " +
            $"obtainedBytes={ObtainedBufferBytes}。");
    }

    public void Start()
    {
        // The device is opened paused, so Start unpauses it. Calling Start before Open throws
        // instead of silently doing nothing.
        if (!_opened)
        {
            throw new PlaybackException("SDL 音频设备尚未打开。", PlaybackErrorCode.AudioOutputNotInitialized);
        }

        // Unpausing lets SDL begin invoking AudioCallback on its audio thread.
        SdlNative.SDL_PauseAudio(0);
        IsStarted = true;
    }

    public Task WaitForStartupBufferAsync(Task producerTask, CancellationToken cancellationToken)
    {
        // Pre-buffering applies only in tempo compression mode; other modes return a completed
        // task at once.
        if (!IsTempoCompressionMode)
        {
            return Task.CompletedTask;
        }

        var queue = _queue ?? throw new PlaybackException(
            "实验音频队列尚未初始化。",
            PlaybackErrorCode.AudioOutputFailed);
        // Target fill in input bytes. For example, 8 startup frames of stereo float give 8 × 1024
        // × 8 = 65536 bytes, about 171 ms at 48 kHz.
        var startupBytes = checked(
            _experimentOptions.StartupBufferFrameCount *
            SamplesPerQueueFrame *
            SampleFrameBytes);
        if (startupBytes <= 0)
        {
            return Task.CompletedTask;
        }

        // The queue wait blocks, so it runs on the thread pool and races against the producer
        // finishing early.
        var bufferTask = Task.Run(
            () => queue.WaitForMinimumBytes(startupBytes, cancellationToken),
            cancellationToken);
        return Task.WhenAny(bufferTask, producerTask).ContinueWith(
            completedTask =>
            {
                // The producer ended first: its exception, if any, is rethrown, and a queue still
                // below the target counts as an underrun.
                if (completedTask.Result == producerTask)
                {
                    producerTask.GetAwaiter().GetResult();
                    if (queue.Count < startupBytes)
                    {
                        throw new PlaybackException(
                            "实验音频在播放启动前没有积累足够数据。",
                            PlaybackErrorCode.AudioBufferUnderrun);
                    }

                    return;
                }

                // Rethrows a cancellation or failure from the queue wait before logging success.
                bufferTask.GetAwaiter().GetResult();
                _logger.Info(
                    $"实验音频预缓冲完成：startupBufferMs={BytesToMilliseconds(startupBytes)}, " +
                    $"queueMs={BytesToMilliseconds(queue.Count)}, " +
                    $"queueCapacityMs={GetQueueCapacityMilliseconds()}。");
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public void Pause()
    {
        if (!_opened)
        {
            throw new PlaybackException("SDL 音频设备尚未打开。", PlaybackErrorCode.AudioOutputNotInitialized);
        }

        // Pausing stops callbacks first, then the queued audio is discarded, so Resume starts from
        // whatever is written next.
        SdlNative.SDL_PauseAudio(1);
        IsStarted = false;
        _queue?.Clear();
    }

    public void Resume()
    {
        if (!_opened)
        {
            throw new PlaybackException("SDL 音频设备尚未打开。", PlaybackErrorCode.AudioOutputNotInitialized);
        }

        // Unlike Pause, nothing is cleared here; playback continues from the current queue
        // contents.
        SdlNative.SDL_PauseAudio(0);
        IsStarted = true;
    }

    public void Reconfigure(
        int requestedSampleRate,
        int requestedChannels,
        AudioExperimentOptions experimentOptions,
        bool resumePlayback)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // With no open device, only the options are stored; the next Open applies them.
        if (!_opened)
        {
            _experimentOptions = experimentOptions;
            return;
        }

        var previousExperimentOptions = _experimentOptions;
        var previousSampleRate = SampleRate;
        var previousChannels = PcmChannels;
        // Playback restarts after reopening only if the device was running and the caller asked
        // for it.
        var previousResumePlayback = IsStarted && resumePlayback;
        // Stop closes the device and the subsystem and discards queued audio, so the new Open
        // begins from scratch.
        Stop();
        _experimentOptions = experimentOptions;

        try
        {
            Open(requestedSampleRate, requestedChannels);
            if (previousResumePlayback)
            {
                Start();
            }
        }
        catch
        {
            // Rolls back to the previous rate, channels and options. The original failure is
            // rethrown only if that rollback works.
            Stop();
            _experimentOptions = previousExperimentOptions;
            try
            {
                Open(previousSampleRate, previousChannels);
                if (previousResumePlayback)
                {
                    Start();
                }
            }
            catch (Exception recoveryException)
            {
                // Both attempts failed, so the device stays closed and the recovery error is
                // reported with the original as context.
                throw new PlaybackException(
                    "重新配置 SDL 音频失败，且无法恢复原音频设备。",
                    recoveryException,
                    PlaybackErrorCode.AudioOutputFailed);
            }

            throw;
        }
    }

    public void SetExperimentMode(AudioExperimentOptions experimentOptions)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Options are compared by Mode only, so new options with the same mode but different
        // counts are ignored.
        if (_experimentOptions.Mode == experimentOptions.Mode)
        {
            return;
        }

        if (!_opened)
        {
            _experimentOptions = experimentOptions;
            return;
        }

        // Holding the SDL audio lock keeps the callback from running while the queue resizes and
        // the pacer and tempo controller are replaced.
        SdlNative.SDL_LockAudio();
        try
        {
            if (_queue is not null)
            {
                // The new capacity uses the current PCM format, so only the frame count from the
                // new options changes.
                _queue.Resize(AudioQueueWatermark.CalculateCapacityBytes(
                    PcmChannels,
                    BytesPerSample,
                    experimentOptions.QueueCapacityFrameCount));
            }

            ApplyExperimentOptions(experimentOptions);
        }
        finally
        {
            SdlNative.SDL_UnlockAudio();
        }

        _logger.Info(
            "SDL 音频模式已切换：" +
            $"audioExperiment={experimentOptions.Name}。");
    }

    /// <summary>
    /// Creates the pacer and tempo controller the options ask for, sized to the open PCM format.
    /// </summary>
    private void ApplyExperimentOptions(AudioExperimentOptions experimentOptions)
    {
        _experimentOptions = experimentOptions;
        // Rebuilt on every call, so any state kept by an earlier pacer or tempo controller is
        // dropped.
        _clockPacer = experimentOptions.IsProducerBackpressureEnabled
            ? new AudioClockPacer(
            SampleFrameBytes,
            SamplesPerQueueFrame,
            experimentOptions.ProducerCapacityFrameCount,
            experimentOptions.QueueMaximumFrameCount)
            : null;
        _tempoController = experimentOptions.IsTempoCompressionEnabled
            ? new AudioTempoController(
                SampleFrameBytes,
                PcmChannels,
                BytesPerSample,
                SamplesPerQueueFrame,
                experimentOptions.QueueTargetFrameCount,
                experimentOptions.QueueMaximumFrameCount,
                Math.Max(ObtainedSamples, SamplesPerQueueFrame))
            : null;
    }

    public void Write(ReadOnlySpan<byte> samples, CancellationToken cancellationToken = default)
    {
        var queue = _queue;
        // Writes before Open or after Stop are dropped silently instead of throwing.
        if (!_opened || queue is null)
        {
            return;
        }

        // Partial frames are rejected; for example, 10 bytes of stereo float (8-byte frames) would
        // throw.
        if (samples.Length % SampleFrameBytes != 0)
        {
            throw new ArgumentException(
                "写入音频数据必须按完整 PCM sample frame 对齐。",
                nameof(samples));
        }

        if (_experimentOptions.IsTempoCompressionEnabled)
        {
            // In tempo mode, input is split into rate-dependent chunks so pacing and dropping work
            // on smaller pieces. The last chunk may be shorter, but it stays frame-aligned because
            // every chunk is.
            var chunkBytes = AudioPcmChunking.GetChunkBytes(SampleRate, SampleFrameBytes);
            for (var offset = 0; offset < samples.Length; offset += chunkBytes)
            {
                var length = Math.Min(chunkBytes, samples.Length - offset);
                WriteChunk(queue, samples.Slice(offset, length), cancellationToken);
            }

            return;
        }

        WriteChunk(queue, samples, cancellationToken);
    }

    private void WriteChunk(
        AudioRingBuffer queue,
        ReadOnlySpan<byte> samples,
        CancellationToken cancellationToken)
    {
        // May block until the pacer judges there is room, or until cancellation.
        _clockPacer?.WaitForSpace(queue, samples.Length, cancellationToken);
        var droppedBefore = queue.DroppedBytes;
        queue.Write(samples);
        // The change in the queue's drop total across this write shows how much of this chunk, or
        // older data, was discarded.
        Interlocked.Exchange(ref _lastDroppedBytes, queue.DroppedBytes - droppedBefore);

        // Records only the first write's time, because the exchange succeeds only while the field
        // is still 0.
        Interlocked.CompareExchange(
            ref _firstWriteTimestamp,
            Stopwatch.GetTimestamp(),
            0);
        Interlocked.Increment(ref _writeCalls);
        Interlocked.Add(ref _writtenBytes, samples.Length);
    }

    public void Stop()
    {
        // Calling Stop when nothing is open does nothing, so Dispose and Reconfigure can call it
        // freely.
        if (!_opened)
        {
            return;
        }
        // The timer goes first so a periodic log cannot run while the state below is being torn
        // down.
        _diagnosticsTimer?.Dispose();
        _diagnosticsTimer = null;
        SdlNative.SDL_PauseAudio(1);
        IsStarted = false;
        // Closing the device stops callbacks, so the queue and controllers can then be released
        // without the audio thread touching them.
        SdlNative.SDL_CloseAudio();
        // Logged before the queue is cleared, so the final statistics still include its fill
        // level. Cumulative counters are not reset.
        _logger.Info($"SDL 音频统计：{GetDiagnostics()}。");
        _queue?.Clear();
        _queue = null;
        _clockPacer = null;
        _tempoController = null;
        _opened = false;
        PcmChannels = 0;
        Channels = 0;
        _callbackPcmBuffer = [];
        // Also quits the audio subsystem and frees the self handle, so the next Open reinitializes
        // both.
        CleanupNative();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Stop so Open and Reconfigure reject any calls made during or after disposal.
        _disposed = true;
        Stop();
        CleanupNative();
    }

    /// <summary>
    /// SDL calls this on its audio thread with the Cdecl convention; the handle in userdata leads
    /// back to the owning instance.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void AudioCallback(IntPtr userdata, IntPtr stream, int length)
    {
        // When there is no usable pointer or length, or the target is not this type, the method
        // returns without writing to stream.
        if (userdata == IntPtr.Zero || stream == IntPtr.Zero || length <= 0)
        {
            return;
        }

        var handle = GCHandle.FromIntPtr(userdata);
        if (handle.Target is not NativeAudioOutput output)
        {
            return;
        }

        output.FillBuffer((byte*)stream, length);
    }

    private unsafe void FillBuffer(byte* stream, int length)
    {
        var destination = new Span<byte>(stream, length);
        // Drops any partial device frame at the end. For example, 4099 bytes with 8-byte frames
        // gives 4096, and the 3 leftover bytes are cleared as silence below.
        var alignedDestinationBytes = length - length % DeviceSampleFrameBytes;
        // Converts device frames into input bytes. With a mono 4-byte device and stereo 8-byte
        // PCM, 4096 device bytes means 1024 frames, or 8192 source bytes.
        var requiredSourceBytes = checked(
            alignedDestinationBytes / DeviceSampleFrameBytes * SampleFrameBytes);
        EnsureCallbackPcmBuffer(requiredSourceBytes);
        var rawPcm = _callbackPcmBuffer.AsSpan(0, requiredSourceBytes);
        var playbackSpeed = Volatile.Read(ref _playbackSpeedPercent) / 100d;
        // The tempo controller takes priority, then any speed above 1.0; otherwise the queue is
        // read as is.
        var tempoResult = _tempoController is not null && _queue is not null
            ? _tempoController.Fill(_queue, rawPcm)
            : playbackSpeed > 1d
                ? ReadAtPlaybackSpeed(rawPcm, playbackSpeed)
                : ReadAtNormalSpeed(rawPcm);
        var bytesRead = tempoResult.OutputBytesWritten;
        // Converts whole input frames back into device bytes; with the example above, 8192 source
        // bytes become 4096 rendered bytes.
        var renderedBytes = bytesRead == 0
            ? 0
            : checked(bytesRead / SampleFrameBytes * DeviceSampleFrameBytes);
        if (renderedBytes > 0)
        {
            if (PcmChannels == Channels)
            {
                rawPcm[..bytesRead].CopyTo(destination[..renderedBytes]);
            }
            else
            {
                // When the layouts differ, only the left input channel is copied to each device
                // frame.
                AudioMonoChannelSelector.CopyLeftChannel(
                    rawPcm[..bytesRead],
                    destination[..renderedBytes],
                    bytesRead / SampleFrameBytes,
                    PcmChannels,
                    BytesPerSample,
                    sourceIsPlanar: false);
            }
        }

        // Everything the source could not fill is zeroed, which is silence for both float and
        // 16-bit samples.
        destination[renderedBytes..].Clear();
        // Gain runs after the copy and only over rendered bytes. Because levels are measured
        // afterwards, mute reads as zero level.
        ApplyOutputGain(destination[..renderedBytes]);
        Interlocked.CompareExchange(
            ref _firstCallbackTimestamp,
            Stopwatch.GetTimestamp(),
            0);
        Interlocked.Increment(ref _callbackCalls);
        Interlocked.Add(ref _callbackBytes, length);
        Interlocked.Add(ref _callbackReadBytes, tempoResult.SourceBytesRead);
        Interlocked.Add(ref _callbackRenderedBytes, renderedBytes);
        // Any callback that could not fill the whole SDL buffer counts as one underrun, including
        // one that only lost a partial trailing frame.
        if (renderedBytes < length)
        {
            Interlocked.Increment(ref _callbackUnderrunCount);
        }
        // Non-silence is checked byte by byte after gain, so muted output never sets the
        // first-audible timestamp.
        if (ContainsNonZero(destination[..renderedBytes]))
        {
            Interlocked.CompareExchange(
                ref _firstNonSilentCallbackTimestamp,
                Stopwatch.GetTimestamp(),
                0);
            Interlocked.Add(ref _callbackNonSilentBytes, renderedBytes);
        }

        CalculateChannelLevels(destination[..renderedBytes]);
    }

    private void EnsureCallbackPcmBuffer(int requiredBytes)
    {
        // Allocates only when a callback needs more than any earlier one did, so steady-state
        // callbacks reuse the same array.
        if (_callbackPcmBuffer.Length < requiredBytes)
        {
            _callbackPcmBuffer = new byte[requiredBytes];
        }
    }

    private AudioTempoFillResult ReadAtNormalSpeed(Span<byte> destination)
    {
        var alignedBytes = destination.Length - (destination.Length % SampleFrameBytes);
        if (alignedBytes == 0)
        {
            // A destination smaller than one frame reads nothing and returns an empty result.
            return default;
        }

        var bytesRead = _queue?.Read(destination[..alignedBytes]) ?? 0;
        // At normal speed, source bytes and output bytes are the same count, and the ratio is 1.
        return new AudioTempoFillResult(bytesRead, bytesRead, 1d);
    }

    private AudioTempoFillResult ReadAtPlaybackSpeed(Span<byte> destination, double speed)
    {
        var alignedBytes = destination.Length - (destination.Length % SampleFrameBytes);
        if (alignedBytes == 0)
        {
            return default;
        }

        var outputFrames = alignedBytes / SampleFrameBytes;
        // Reads enough source for every output frame at this speed. At 1.2, 1024 output frames
        // need ceil(1228.8) = 1229 source frames.
        var requiredSourceBytes = checked(
            (int)Math.Ceiling(outputFrames * speed) * SampleFrameBytes);
        if (_speedPcmBuffer.Length < requiredSourceBytes)
        {
            _speedPcmBuffer = new byte[requiredSourceBytes];
        }

        // Everything read is consumed from the queue, even frames the resampling below skips over.
        var sourceBytes = _queue?.Read(_speedPcmBuffer.AsSpan(0, requiredSourceBytes)) ?? 0;
        var sourceFrames = sourceBytes / SampleFrameBytes;
        if (sourceFrames == 0)
        {
            // Bytes short of a whole frame are still reported as consumed, but nothing is output.
            return new AudioTempoFillResult(sourceBytes, 0, speed);
        }

        // 变速输出按真实采集时间前移源帧：每个输出帧命中 source[outputFrame * speed]。
        var producedFrames = Math.Min(
            outputFrames,
            (int)Math.Floor((sourceFrames - 1) / speed) + 1);
        for (var outputFrame = 0; outputFrame < producedFrames; outputFrame++)
        {
            // Nearest-lower frame pick with no interpolation. At 1.2, output frames 0 to 5 read
            // source frames 0, 1, 2, 3, 4 and 6.
            var sourceFrame = (int)Math.Floor(outputFrame * speed);
            _speedPcmBuffer.AsSpan(sourceFrame * SampleFrameBytes, SampleFrameBytes)
                .CopyTo(destination.Slice(outputFrame * SampleFrameBytes, SampleFrameBytes));
        }

        return new AudioTempoFillResult(
            sourceBytes,
            producedFrames * SampleFrameBytes,
            speed);
    }

    private void ApplyOutputGain(Span<byte> destination)
    {
        // Mute zeroes the rendered samples in place instead of scaling them.
        if (Volatile.Read(ref _muted) != 0)
        {
            destination.Clear();
            return;
        }

        var percent = Volatile.Read(ref _volumePercent);
        // At 100 percent, samples pass through unchanged and are not clamped.
        if (percent >= 100)
        {
            return;
        }

        // Reinterprets the bytes in the device format that SDL granted, not the input format.
        var gain = percent / 100f;
        if (UsesFloat32)
        {
            var samples = MemoryMarshal.Cast<byte, float>(destination);
            for (var index = 0; index < samples.Length; index++)
            {
                samples[index] = Math.Clamp(samples[index] * gain, -1f, 1f);
            }

            return;
        }

        var shortSamples = MemoryMarshal.Cast<byte, short>(destination);
        for (var index = 0; index < shortSamples.Length; index++)
        {
            // Rounds to the nearest even value and then saturates. At 50 percent, 1001 × 0.5 =
            // 500.5 rounds to 500.
            shortSamples[index] = (short)Math.Clamp(
                (int)Math.Round(shortSamples[index] * gain),
                short.MinValue,
                short.MaxValue);
        }
    }

    internal AudioDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        // Each field is read separately, so the values may come from slightly different moments
        // and do not form an atomic snapshot.
        var queue = _queue;
        return new AudioDiagnosticsSnapshot(
            _experimentOptions.Name,
            PcmChannels,
            Channels,
            Interlocked.Read(ref _writeCalls),
            Interlocked.Read(ref _writtenBytes),
            Interlocked.Read(ref _callbackCalls),
            Interlocked.Read(ref _callbackBytes),
            Interlocked.Read(ref _callbackReadBytes),
            Interlocked.Read(ref _callbackRenderedBytes),
            Interlocked.Read(ref _callbackNonSilentBytes),
            Interlocked.Read(ref _callbackUnderrunCount),
            queue?.Count ?? 0,
            queue?.MinimumCount ?? 0,
            queue?.PeakCount ?? 0,
            queue?.Capacity ?? 0,
            queue?.DroppedBytes ?? 0,
            Interlocked.Read(ref _lastDroppedBytes),
            _clockPacer?.WaitCount ?? 0,
            _clockPacer?.WaitTicks ?? 0,
            _tempoController?.CurrentRatio ?? 1d,
            _tempoController?.CorrectionCount ?? 0,
            _tempoController?.SourceFramesConsumed ?? 0,
            _tempoController?.OutputFramesRendered ?? 0);
    }

    private string GetDiagnostics()
    {
        // Shared by the periodic timer log and the final log written in Stop.
        var snapshot = GetDiagnosticsSnapshot();
        return FormatDiagnostics(snapshot);
    }

    private void LogPeriodicDiagnostics()
    {
        _logger.Info($"SDL 音频实时统计：{GetDiagnostics()}。");
    }

    private string FormatDiagnostics(AudioDiagnosticsSnapshot snapshot)
    {
        return $"audioExperiment={snapshot.Mode}, " +
               $"pcmChannels={snapshot.PcmChannels}, " +
               $"deviceChannels={snapshot.DeviceChannels}, " +
               $"monoPcm={snapshot.PcmChannels == 1}, " +
               $"writes={snapshot.WriteCalls}, " +
               $"writtenBytes={snapshot.WrittenBytes}, " +
               $"callbacks={snapshot.CallbackCalls}, " +
               $"callbackBytes={snapshot.CallbackBytes}, " +
               $"callbackReadBytes={snapshot.CallbackReadBytes}, " +
               $"callbackRenderedBytes={snapshot.CallbackRenderedBytes}, " +
               $"callbackNonSilentBytes={snapshot.CallbackNonSilentBytes}, " +
               $"callbackUnderruns={snapshot.CallbackUnderrunCount}, " +
               $"callbackConcealmentBytes={snapshot.CallbackBytes - snapshot.CallbackRenderedBytes}, " +
               $"queue={snapshot.QueueBytes}, " +
               $"queueMs={BytesToMilliseconds(snapshot.QueueBytes)}, " +
               $"queueMin={snapshot.QueueMinimumBytes}, " +
               $"queueMinMs={BytesToMilliseconds(snapshot.QueueMinimumBytes)}, " +
               $"queuePeak={snapshot.QueuePeakBytes}, " +
               $"queuePeakMs={BytesToMilliseconds(snapshot.QueuePeakBytes)}, " +
               $"queueCapacity={snapshot.QueueCapacityBytes}, " +
               $"queueCapacityMs={BytesToMilliseconds(snapshot.QueueCapacityBytes)}, " +
               $"queueDroppedBytes={snapshot.QueueDroppedBytes}, " +
               $"queueLastDroppedBytes={snapshot.QueueLastDroppedBytes}, " +
               $"queueDroppedMs={BytesToMilliseconds(snapshot.QueueDroppedBytes)}, " +
               $"queueLastDroppedMs={BytesToMilliseconds(snapshot.QueueLastDroppedBytes)}, " +
               $"queueDroppedFrames={snapshot.QueueDroppedBytes / Math.Max(1, SampleFrameBytes)}, " +
               $"pacerWaitCount={snapshot.PacerWaitCount}, " +
               $"pacerWaitMs={TicksToMilliseconds(snapshot.PacerWaitTicks)}, " +
               $"tempoRatio={snapshot.TempoRatio:F3}, " +
               $"tempoCorrections={snapshot.TempoCorrectionCount}, " +
               $"tempoSourceFrames={snapshot.TempoSourceFrames}, " +
               $"tempoOutputFrames={snapshot.TempoOutputFrames}, " +
               $"obtainedSamples={ObtainedSamples}, " +
               $"obtainedBytes={ObtainedBufferBytes}";
    }

    /// <summary>
    /// Converts input-format bytes to milliseconds, returning 0 when no format is open. At 48 kHz
    /// stereo float, 384000 bytes is 1000 ms.
    /// </summary>
    private long BytesToMilliseconds(long bytes)
    {
        if (SampleRate <= 0 || SampleFrameBytes <= 0)
        {
            return 0;
        }

        return (long)Math.Round(bytes * 1000d / (SampleRate * (double)SampleFrameBytes));
    }

    private void CalculateChannelLevels(ReadOnlySpan<byte> data)
    {
        // With no rendered audio, both meters drop to zero instead of keeping the previous
        // callback's peak.
        if (data.IsEmpty || Channels <= 0 || BytesPerSample <= 0)
        {
            Interlocked.Exchange(ref _leftLevel, 0);
            Interlocked.Exchange(ref _rightLevel, 0);
            return;
        }

        double leftPeak = 0;
        double rightPeak = 0;
        if (UsesFloat32)
        {
            var samples = MemoryMarshal.Cast<byte, float>(data);
            // Walks device frames, reading index 0 as left and index 1 as right; a mono device
            // reports the same peak on both sides.
            var frames = samples.Length / Channels;
            for (var frame = 0; frame < frames; frame++)
            {
                var index = frame * Channels;
                leftPeak = Math.Max(leftPeak, NormalizeLevel(samples[index]));
                rightPeak = Channels == 1
                    ? leftPeak
                    : Math.Max(rightPeak, NormalizeLevel(samples[index + 1]));
            }
        }
        else
        {
            var samples = MemoryMarshal.Cast<byte, short>(data);
            var frames = samples.Length / Channels;
            for (var frame = 0; frame < frames; frame++)
            {
                var index = frame * Channels;
                // Dividing by 32768 maps short.MinValue to exactly 1.0, and -16384 gives 0.5,
                // shown as 50.
                leftPeak = Math.Max(leftPeak, Math.Abs((double)samples[index]) / 32768d);
                rightPeak = Channels == 1
                    ? leftPeak
                    : Math.Max(rightPeak, Math.Abs((double)samples[index + 1]) / 32768d);
            }
        }

        Interlocked.Exchange(ref _leftLevel, ToLevelPercentage(leftPeak));
        Interlocked.Exchange(ref _rightLevel, ToLevelPercentage(Channels == 1 ? leftPeak : rightPeak));
    }

    private static double NormalizeLevel(float sample)
    {
        // NaN and infinities count as silence so they cannot distort the meter.
        if (!float.IsFinite(sample))
        {
            return 0;
        }

        return Math.Clamp(Math.Abs(sample), 0.0, 1.0);
    }

    private static int ToLevelPercentage(double peak)
    {
        // Rounds the peak to a whole percent in the range 0 to 100; for example, 0.456 becomes 46.
        return Math.Clamp((int)Math.Round(Math.Clamp(peak, 0.0, 1.0) * 100), 0, 100);
    }

    private static long TicksToMilliseconds(long ticks)
    {
        // Converts Stopwatch ticks, such as pacer wait time, to milliseconds using the timer's
        // frequency.
        return (long)Math.Round(ticks * 1000d / Stopwatch.Frequency);
    }

    private static bool ContainsNonZero(ReadOnlySpan<byte> data)
    {
        // Checks raw bytes, so any sample with a non-zero byte pattern counts as output.
        foreach (var value in data)
        {
            if (value != 0)
            {
                return true;
            }
        }
        return false;
    }

    private static string GetCurrentAudioDriver()
    {
        var value = SdlNative.SDL_GetCurrentAudioDriver();
        // SDL returns a pointer to a UTF-8 string; a null pointer is logged as unknown.
        return value == IntPtr.Zero ? "<unknown>" : Marshal.PtrToStringUTF8(value) ?? "<unknown>";
    }

    private void CheckSdlResult(int result, string message)
    {
        // SDL reports failure from these calls as a negative result, which becomes a
        // PlaybackException carrying SDL's error text.
        if (result < 0)
        {
            throw new PlaybackException(
                $"{message}：{GetSdlError()}",
                PlaybackErrorCode.AudioOutputFailed);
        }
    }

    private string GetSdlError()
    {
        var value = SdlNative.SDL_GetError();
        return value == IntPtr.Zero ? "未知 SDL 错误" : Marshal.PtrToStringUTF8(value) ?? "未知 SDL 错误";
    }

    private void CleanupNative()
    {
        // Cleared here too, because the Open failure path calls this without going through Stop.
        _queue = null;

        if (_audioSubsystemInitialized)
        {
            SdlNative.SDL_QuitSubSystem(SdlInitAudio);
            _audioSubsystemInitialized = false;
        }

        // Checked before freeing, so calling this twice, as Dispose does after Stop, is harmless.
        if (_selfHandle.IsAllocated)
        {
            _selfHandle.Free();
        }
    }

    private int GetQueueTargetMilliseconds()
    {
        if (SampleRate <= 0 || SampleFrameBytes <= 0)
        {
            return 0;
        }
        // Shows the tempo target in milliseconds. For example, 4 target frames at 48 kHz gives 4 ×
        // 1024 × 1000 / 48000, about 85 ms.
        return (int)Math.Round(
            _experimentOptions.QueueTargetFrameCount * SamplesPerQueueFrame * 1000.0 / SampleRate);
    }

    private int GetQueueCapacityMilliseconds()
    {
        var queue = _queue;
        if (queue is null || SampleRate <= 0 || SampleFrameBytes <= 0)
        {
            return 0;
        }

        return AudioQueueWatermark.BytesToMilliseconds(
            SampleRate,
            PcmChannels,
            BytesPerSample,
            queue.Capacity);
    }

    /// <summary>
    /// Sequential layout so it can be passed by reference to SDL_OpenAudio; SDL fills Silence and
    /// Size in the obtained copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SdlAudioSpec
    {
        public int Frequency;
        public ushort Format;
        public byte Channels;
        public byte Silence;
        public ushort Samples;
        public ushort Padding;
        public uint Size;
        /// <summary>
        /// The callback is a raw unmanaged function pointer and UserData carries the GCHandle, so
        /// both are pointer-sized fields.
        /// </summary>
        public IntPtr Callback;
        public IntPtr UserData;
    }

    private static partial class SdlNative
    {
        /// <summary>
        /// Source-generated P/Invoke bindings; every entry point is exported by the SDL2 library
        /// under the same name.
        /// </summary>
        [LibraryImport("SDL2.dll", EntryPoint = "SDL_InitSubSystem", StringMarshalling = StringMarshalling.Utf8)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial int SDL_InitSubSystem(uint flags);

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_QuitSubSystem")]
        public static partial void SDL_QuitSubSystem(uint flags);

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_CloseAudio")]
        public static partial void SDL_CloseAudio();

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_PauseAudio")]
        public static partial void SDL_PauseAudio(int pauseOn);

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_LockAudio")]
        public static partial void SDL_LockAudio();

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_UnlockAudio")]
        public static partial void SDL_UnlockAudio();

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_GetError", StringMarshalling = StringMarshalling.Utf8)]
        public static partial IntPtr SDL_GetError();

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_GetCurrentAudioDriver", StringMarshalling = StringMarshalling.Utf8)]
        public static partial IntPtr SDL_GetCurrentAudioDriver();

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_GetNumAudioDevices")]
        public static partial int SDL_GetNumAudioDevices(int isCapture);

        [LibraryImport("SDL2.dll", EntryPoint = "SDL_GetAudioStatus")]
        public static partial int SDL_GetAudioStatus();

        /// <summary>
        /// SDL writes the spec it actually opened into obtained, and Open reads every device-side
        /// property from it.
        /// </summary>
        [LibraryImport("SDL2.dll", EntryPoint = "SDL_OpenAudio")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial int SDL_OpenAudio(ref SdlAudioSpec desired, out SdlAudioSpec obtained);
    }
}
