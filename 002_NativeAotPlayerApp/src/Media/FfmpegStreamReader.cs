using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.LiveDiscovery;
using static NativeAotPlayer.App.Media.FfmpegNative;

namespace NativeAotPlayer.App.Media;

/// <summary>
/// 用 libavformat 打开一个直播流地址，选出其中一路音频或视频并用 libavcodec 解码；阻塞的打开和读取
/// 经 FfmpegInterruptState 在取消时中断。
/// </summary>
internal sealed unsafe class FfmpegStreamReader : IDisposable
{
    private readonly FfmpegInterruptState _interrupt = new();
    private nint _format;
    private nint _codec;
    private nint _packet;
    private nint _frame;
    private int _streamIndex;
    private double _timeBaseSeconds;

    private FfmpegStreamReader(FfmpegLayout layout) => Layout = layout;

    internal FfmpegLayout Layout { get; }

    /// <summary>解码器的采样率（仅音频）。</summary>
    internal int SampleRate { get; private set; }

    /// <summary>解码器的声道数（仅音频）。</summary>
    internal int Channels { get; private set; }

    /// <summary>
    /// Opens the URL with the Referer MediaUrlPolicy gives and a desktop User-Agent as HTTP
    /// headers, and the decoder of the best stream of the media type.
    /// </summary>
    internal static FfmpegStreamReader Open(Uri uri, int mediaType, CancellationToken cancellationToken)
    {
        var reader = new FfmpegStreamReader(FfmpegNative.Layout);
        try
        {
            reader.OpenCore(uri, mediaType, cancellationToken);
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    private void OpenCore(Uri uri, int mediaType, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(_interrupt.RequestInterrupt);
        _format = avformat_alloc_context();
        // AVIOInterruptCB is { callback, opaque }.
        *(nint*)(_format + Layout.FormatInterruptCallback) = FfmpegInterruptState.Callback;
        *(nint*)(_format + Layout.FormatInterruptCallback + sizeof(nint)) = _interrupt.Opaque;
        nint options = 0;
        av_dict_set(ref options, "headers", $"Referer: {MediaUrlPolicy.RefererForMedia(uri)}\r\n", 0);
        av_dict_set(ref options, "user_agent", RoomPageDiscoverer.DesktopUserAgent, 0);
        // On failure avformat_open_input frees the context and sets it to zero.
        var result = avformat_open_input(ref _format, uri.AbsoluteUri, 0, ref options);
        av_dict_free(ref options);
        Check(result, "打开直播流失败", PlaybackErrorCode.MediaOpenFailed, cancellationToken);
        Check(avformat_find_stream_info(_format, 0), "读取直播流信息失败", PlaybackErrorCode.MediaOpenFailed, cancellationToken);

        _streamIndex = av_find_best_stream(_format, mediaType, -1, -1, out var decoder, 0);
        if (_streamIndex == ErrorStreamNotFound && mediaType == AvMediaTypeAudio)
        {
            throw new PlaybackException("直播流中没有音频。", PlaybackErrorCode.MediaNoAudio);
        }

        Check(_streamIndex, "直播流中没有可解码的" + (mediaType == AvMediaTypeAudio ? "音频" : "视频"),
            PlaybackErrorCode.MediaDecodeFailed, cancellationToken);
        var stream = ((nint*)Read<nint>(_format, FfmpegLayout.FormatStreams))[_streamIndex];
        var timeBase = Read<AvRational>(stream, Layout.StreamTimeBase);
        _timeBaseSeconds = timeBase.ToDouble();
        _codec = avcodec_alloc_context3(decoder);
        Check(avcodec_parameters_to_context(_codec, Read<nint>(stream, Layout.StreamCodecParameters)),
            "读取解码参数失败", PlaybackErrorCode.MediaDecodeFailed, cancellationToken);
        av_opt_set_q(_codec, "pkt_timebase", timeBase, 0);
        Check(avcodec_open2(_codec, decoder, 0), "打开解码器失败", PlaybackErrorCode.MediaDecodeFailed, cancellationToken);
        if (mediaType == AvMediaTypeAudio)
        {
            av_opt_get_int(_codec, "ar", 0, out var sampleRate);
            AvChannelLayout channelLayout;
            av_opt_get_chlayout(_codec, "ch_layout", 0, &channelLayout);
            SampleRate = (int)sampleRate;
            Channels = channelLayout.ChannelCount;
            av_channel_layout_uninit(&channelLayout);
        }

        _packet = av_packet_alloc();
        _frame = av_frame_alloc();
    }

    /// <summary>
    /// Reads and decodes until the end of the stream; each decoded frame goes to onFrame with its
    /// presentation time in seconds (NaN when unknown). Cancellation interrupts a blocking read.
    /// </summary>
    internal void Run(Action<nint, double> onFrame, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(_interrupt.RequestInterrupt);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = av_read_frame(_format, _packet);
            if (result == ErrorEof)
            {
                break;
            }

            Check(result, "读取直播流失败", PlaybackErrorCode.MediaDecodeFailed, cancellationToken);
            try
            {
                if (Read<int>(_packet, FfmpegLayout.PacketStreamIndex) == _streamIndex)
                {
                    Decode(_packet, onFrame, cancellationToken);
                }
            }
            finally
            {
                av_packet_unref(_packet);
            }
        }

        // A null packet drains the frames the decoder still holds.
        Decode(0, onFrame, cancellationToken);
    }

    private void Decode(nint packet, Action<nint, double> onFrame, CancellationToken cancellationToken)
    {
        var result = avcodec_send_packet(_codec, packet);
        while (result >= 0)
        {
            result = avcodec_receive_frame(_codec, _frame);
            if (result >= 0)
            {
                var timestamp = Read<long>(_frame, Layout.FrameBestEffortTimestamp);
                onFrame(_frame, timestamp == NoPtsValue ? double.NaN : timestamp * _timeBaseSeconds);
            }
        }

        // A damaged packet in a live stream is skipped rather than ending playback.
        if (result is not (ErrorAgain or ErrorEof or ErrorInvalidData))
        {
            Check(result, "解码直播流失败", PlaybackErrorCode.MediaDecodeFailed, cancellationToken);
        }
    }

    private static void Check(int result, string message, PlaybackErrorCode code, CancellationToken cancellationToken)
    {
        if (result == ErrorExit)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        FfmpegNative.Check(result, message, code);
    }

    /// <summary>Call only after Run has returned: FFmpeg must be done with the interrupt state.</summary>
    public void Dispose()
    {
        av_frame_free(ref _frame);
        av_packet_free(ref _packet);
        avcodec_free_context(ref _codec);
        avformat_close_input(ref _format);
        _interrupt.Dispose();
    }
}
