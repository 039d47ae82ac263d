using System.Runtime.InteropServices;
using NativeAotPlayer.Core;

namespace NativeAotPlayer.App.Media;

/// <summary>
/// 播放器调用的少量 FFmpeg 函数。导入名是 Windows 上随程序发布的 FFmpeg 7.x DLL，Linux 上由
/// NativeLibraryResolver 映射到 Debian 12 的 FFmpeg 5.1。
/// </summary>
internal static unsafe partial class FfmpegNative
{
    private const string AvFormat = "avformat-61.dll";
    private const string AvCodec = "avcodec-61.dll";
    private const string AvUtil = "avutil-59.dll";
    private const string SwResample = "swresample-5.dll";
    private const string SwScale = "swscale-8.dll";

    internal const int AvMediaTypeVideo = 0;
    internal const int AvMediaTypeAudio = 1;
    internal const int AvSampleFormatS16 = 1;
    internal const int AvSampleFormatFloat = 3;
    internal const int AvPixelFormatBgra = 28;
    internal const int SwsBilinear = 2;
    internal const long NoPtsValue = long.MinValue;
    internal const int ErrorAgain = -11;
    internal const int ErrorEof = -541478725;
    internal const int ErrorExit = -1414092869;
    internal const int ErrorInvalidData = -1094995529;
    internal const int ErrorStreamNotFound = -1381258232;
    private const int LogQuiet = -8;

    private static readonly Lazy<FfmpegLayout> LoadedLayout = new(Load);

    /// <summary>
    /// The struct offsets of the loaded FFmpeg; the first use checks the version before any other
    /// FFmpeg call (the player's constructor has registered the library resolver).
    /// </summary>
    internal static FfmpegLayout Layout => LoadedLayout.Value;

    internal static string VersionInfo => Marshal.PtrToStringUTF8(av_version_info()) ?? string.Empty;

    private static FfmpegLayout Load()
    {
        var major = (int)(avcodec_version() >> 16);
        var layout = FfmpegLayout.ForAvCodecMajor(major) ?? throw new PlaybackException(
            $"不支持的 FFmpeg 版本：libavcodec {major}（支持 59 即 FFmpeg 5.1，或 61 即 FFmpeg 7.x）。",
            PlaybackErrorCode.MediaDecodeFailed);
        av_log_set_level(LogQuiet);
        avformat_network_init();
        return layout;
    }

    internal static string DescribeError(int error)
    {
        var buffer = stackalloc byte[256];
        return av_strerror(error, buffer, 256) == 0
            ? Marshal.PtrToStringUTF8((nint)buffer) ?? error.ToString()
            : error.ToString();
    }

    internal static int Check(int result, string message, PlaybackErrorCode code) =>
        result >= 0 ? result : throw new PlaybackException($"{message}：{DescribeError(result)}", code);

    internal static T Read<T>(nint structure, int offset) where T : unmanaged => *(T*)(structure + offset);

    [LibraryImport(AvCodec)]
    internal static partial uint avcodec_version();

    [LibraryImport(AvCodec)]
    internal static partial nint avcodec_alloc_context3(nint codec);

    [LibraryImport(AvCodec)]
    internal static partial int avcodec_parameters_to_context(nint codecContext, nint parameters);

    [LibraryImport(AvCodec)]
    internal static partial int avcodec_open2(nint codecContext, nint codec, nint options);

    [LibraryImport(AvCodec)]
    internal static partial int avcodec_send_packet(nint codecContext, nint packet);

    [LibraryImport(AvCodec)]
    internal static partial int avcodec_receive_frame(nint codecContext, nint frame);

    [LibraryImport(AvCodec)]
    internal static partial void avcodec_free_context(ref nint codecContext);

    [LibraryImport(AvCodec)]
    internal static partial nint av_packet_alloc();

    [LibraryImport(AvCodec)]
    internal static partial void av_packet_unref(nint packet);

    [LibraryImport(AvCodec)]
    internal static partial void av_packet_free(ref nint packet);

    [LibraryImport(AvFormat)]
    internal static partial int avformat_network_init();

    [LibraryImport(AvFormat)]
    internal static partial nint avformat_alloc_context();

    [LibraryImport(AvFormat, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int avformat_open_input(ref nint formatContext, string url, nint inputFormat, ref nint options);

    [LibraryImport(AvFormat)]
    internal static partial int avformat_find_stream_info(nint formatContext, nint options);

    [LibraryImport(AvFormat)]
    internal static partial int av_find_best_stream(
        nint formatContext, int mediaType, int wantedStream, int relatedStream, out nint decoder, int flags);

    [LibraryImport(AvFormat)]
    internal static partial int av_read_frame(nint formatContext, nint packet);

    [LibraryImport(AvFormat)]
    internal static partial void avformat_close_input(ref nint formatContext);

    [LibraryImport(AvUtil)]
    private static partial nint av_version_info();

    [LibraryImport(AvUtil)]
    private static partial void av_log_set_level(int level);

    [LibraryImport(AvUtil)]
    private static partial int av_strerror(int error, byte* buffer, nuint size);

    [LibraryImport(AvUtil, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int av_dict_set(ref nint dictionary, string key, string value, int flags);

    [LibraryImport(AvUtil)]
    internal static partial void av_dict_free(ref nint dictionary);

    [LibraryImport(AvUtil)]
    internal static partial nint av_frame_alloc();

    [LibraryImport(AvUtil)]
    internal static partial void av_frame_free(ref nint frame);

    [LibraryImport(AvUtil, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int av_opt_get_int(nint target, string name, int searchFlags, out long value);

    [LibraryImport(AvUtil, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int av_opt_get_chlayout(nint target, string name, int searchFlags, AvChannelLayout* layout);

    [LibraryImport(AvUtil, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int av_opt_set_q(nint target, string name, AvRational value, int searchFlags);

    [LibraryImport(AvUtil)]
    internal static partial void av_channel_layout_default(AvChannelLayout* layout, int channels);

    [LibraryImport(AvUtil)]
    internal static partial void av_channel_layout_uninit(AvChannelLayout* layout);

    [LibraryImport(SwResample)]
    internal static partial int swr_alloc_set_opts2(
        ref nint context,
        AvChannelLayout* outputLayout,
        int outputFormat,
        int outputRate,
        nint inputLayout,
        int inputFormat,
        int inputRate,
        int logOffset,
        nint logContext);

    [LibraryImport(SwResample)]
    internal static partial int swr_init(nint context);

    [LibraryImport(SwResample)]
    internal static partial int swr_get_out_samples(nint context, int inputSamples);

    [LibraryImport(SwResample)]
    internal static partial int swr_convert(nint context, byte** output, int outputCount, byte** input, int inputCount);

    [LibraryImport(SwResample)]
    internal static partial void swr_free(ref nint context);

    [LibraryImport(SwScale)]
    internal static partial nint sws_getCachedContext(
        nint context,
        int sourceWidth,
        int sourceHeight,
        int sourceFormat,
        int destinationWidth,
        int destinationHeight,
        int destinationFormat,
        int flags,
        nint sourceFilter,
        nint destinationFilter,
        double* parameters);

    [LibraryImport(SwScale)]
    internal static partial int sws_scale(
        nint context,
        byte** sourceSlices,
        int* sourceStrides,
        int sliceY,
        int sliceHeight,
        byte** destination,
        int* destinationStrides);

    [LibraryImport(SwScale)]
    internal static partial void sws_freeContext(nint context);
}

[StructLayout(LayoutKind.Sequential)]
internal struct AvRational
{
    public int Numerator;
    public int Denominator;

    public readonly double ToDouble() => Denominator == 0 ? 0 : (double)Numerator / Denominator;
}

/// <summary>AVChannelLayout：order、nb_channels、mask/map 联合体、opaque，两个版本同为 24 字节。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AvChannelLayout
{
    public int Order;
    public int ChannelCount;
    public ulong MaskOrMap;
    public nint Opaque;
}

/// <summary>
/// 播放器读取的 FFmpeg 结构字段偏移（64 位）。不同主版本之间移动过的字段按 avcodec_version() 的主版本
/// 选择；其余字段在 FFmpeg 5.1 与 7.x 中位置相同。
/// </summary>
internal sealed record FfmpegLayout(
    int FormatInterruptCallback,
    int StreamCodecParameters,
    int StreamTimeBase,
    int FrameSampleRate,
    int FrameBestEffortTimestamp,
    int FrameChannelLayout)
{
    internal const int FormatStreams = 48;
    internal const int FrameData = 0;
    internal const int FrameLineSizes = 64;
    internal const int FrameExtendedData = 96;
    internal const int FrameWidth = 104;
    internal const int FrameHeight = 108;
    internal const int FrameSampleCount = 112;
    internal const int FrameFormat = 116;
    internal const int PacketStreamIndex = 36;

    /// <summary>
    /// libavcodec 59 is FFmpeg 5.1 (Debian 12); 61 is FFmpeg 7.0/7.1, the Windows DLLs. Between
    /// them AVFormatContext gained stream groups, AVStream gained an AVClass and moved codecpar to
    /// its front, and AVFrame lost its old channel-layout and picture-number fields. Any other
    /// major returns null.
    /// </summary>
    internal static FfmpegLayout? ForAvCodecMajor(int major) => major switch
    {
        59 => new(200, 208, 16, 208, 344, 448),
        61 => new(216, 16, 32, 192, 320, 408),
        _ => null,
    };
}
