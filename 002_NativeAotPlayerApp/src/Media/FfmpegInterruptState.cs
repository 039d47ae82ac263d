using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NativeAotPlayer.App.Media;

/// <summary>
/// 为 FFmpeg 中断回调提供一个非托管可见整数状态。
/// </summary>
internal sealed partial class FfmpegInterruptState : IDisposable
{
    private nint _state;

    /// <summary>分配 4 字节非托管状态并清空中断标志。</summary>
    internal unsafe FfmpegInterruptState()
    {
        // The memory is native so the FFmpeg callback can read the flag through a stable pointer
        // that the GC never moves.
        _state = (nint)NativeMemory.Alloc(sizeof(uint));
        ResetInterrupt();
    }

    /// <summary>获取 FFmpeg 中断回调使用的 opaque 指针；释放后为零。</summary>
    internal nint Opaque => Volatile.Read(ref _state);

    /// <summary>FFmpeg AVIOInterruptCB.callback 的函数指针，与 Opaque 一起交给 FFmpeg。</summary>
    internal static unsafe nint Callback => (nint)(delegate* unmanaged[Cdecl]<nint, int>)&Interrupt;

    /// <summary>请求中断：FFmpeg 下一次检查时放弃阻塞的打开或读取。</summary>
    internal void RequestInterrupt() => Write(1);

    /// <summary>清除中断标志。</summary>
    internal void ResetInterrupt() => Write(0);

    private unsafe void Write(uint value)
    {
        var state = Opaque;
        if (state != nint.Zero)
            Volatile.Write(ref *(uint*)state, value);
    }

    /// <summary>
    /// Called by FFmpeg on its own thread; a non-zero return aborts the blocking call with
    /// AVERROR_EXIT.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int Interrupt(nint opaque) =>
        opaque != nint.Zero && Volatile.Read(ref *(uint*)opaque) != 0 ? 1 : 0;

    /// <summary>释放非托管中断状态；重复调用不会重复释放。</summary>
    public unsafe void Dispose()
    {
        // Exchange makes Dispose idempotent and race-free; after this, Opaque returns zero, so
        // callers must not hand out a stale pointer.
        var state = Interlocked.Exchange(ref _state, nint.Zero);
        if (state != nint.Zero)
            NativeMemory.Free((void*)state);
    }
}
