namespace NativeAotPlayer.App.Media;

/// <summary>从 FFmpeg/SDL 后台线程传递到 WinUI UI 线程的只读视频帧。</summary>
internal sealed record FfmpegVideoFrame(int Width, int Height, byte[] BgraPixels);
