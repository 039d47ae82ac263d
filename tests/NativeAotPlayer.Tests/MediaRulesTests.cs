/*
 * Unit tests for the audio and video building blocks: the ring buffer, PCM chunk sizing, mono
 * channel selection, the tempo controller, the clock pacer and the video frame queue. Buffers are
 * filled with runs of consecutive byte values, so the surviving contents show exactly which bytes
 * were dropped. No device is involved; each class is driven directly with small buffers.
 */
using System.Runtime.InteropServices;
using NativeAotPlayer.App.Media;

namespace NativeAotPlayer.Tests;

public class MediaRulesTests
{
    /// <summary>
    /// For example, Bytes(5, 8) is 5 through 12, each value truncated to a byte.
    /// </summary>
    private static byte[] Bytes(int from, int count) => Enumerable.Range(from, count).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Drains everything the buffer currently holds.
    /// </summary>
    private static byte[] ReadAll(AudioRingBuffer buffer)
    {
        var bytes = new byte[buffer.Count];
        buffer.Read(bytes);
        return bytes;
    }

    [Fact]
    public void Ring_buffer_wraps_around_and_drops_the_oldest_bytes_when_full()
    {
        AudioRingBuffer buffer = new(capacity: 8, sampleFrameBytes: 2);
        // 1..6 are written, then 1..4 are read, leaving 5 and 6.
        buffer.Write(Bytes(1, 6));
        var head = new byte[4];
        Assert.Equal(4, buffer.Read(head));
        buffer.Write(Bytes(7, 6)); // fills the buffer exactly, wrapping past the end
        Assert.Equal(Bytes(5, 8), ReadAll(buffer));

        buffer.Write(Bytes(1, 6));
        // After the drain, 1..6 and then 7..10 make ten bytes into eight, so 1 and 2 go, leaving
        // 3..10.
        buffer.Write(Bytes(7, 4)); // 2 bytes over: the oldest frame goes
        Assert.Equal(Bytes(3, 8), ReadAll(buffer));
        buffer.Write(Bytes(1, 2));
        // 1,2 plus 10..19 is twelve bytes, so 1, 2, 10 and 11 are dropped, leaving 12..19.
        buffer.Write(Bytes(10, 10)); // larger than the buffer: only its newest 8 bytes stay
        Assert.Equal(Bytes(12, 8), ReadAll(buffer));
        Assert.Equal(2 + 4, buffer.DroppedBytes);
        // Three bytes is not a whole number of 2-byte frames.
        Assert.Throws<ArgumentException>(() => buffer.Write(Bytes(1, 3)));
    }

    [Fact]
    public void Ring_buffer_trim_and_shrink_keep_the_newest_frames()
    {
        AudioRingBuffer buffer = new(capacity: 12, sampleFrameBytes: 2);
        buffer.Write(Bytes(1, 10));

        // Trimming ten bytes to six drops 1..4 and returns 4. Resize(4) then drops 5 and 6,
        // leaving 7..10, six dropped in all.
        Assert.Equal(4, buffer.TrimOldestTo(6));
        buffer.Resize(4);

        Assert.Equal(Bytes(7, 4), ReadAll(buffer));
        Assert.Equal(6, buffer.DroppedBytes);
        // Three bytes is not a whole number of 2-byte frames.
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.TrimOldestTo(3));
    }

    [Theory]
    [InlineData(44100, 4, 441 * 4)]
    [InlineData(22050, 2, 221 * 2)] // 220.5 frames round up
    [InlineData(50, 4, 4)] // never less than one frame
    public void Pcm_chunks_hold_ten_milliseconds_rounded_up_to_whole_frames(int sampleRate, int frameBytes, int expected)
    {
        Assert.Equal(expected, AudioPcmChunking.GetChunkBytes(sampleRate, frameBytes));
    }

    [Theory]
    [InlineData(false, 1, new byte[] { 1, 1, 4, 4 })]
    [InlineData(false, 2, new byte[] { 1, 1, 1, 1, 4, 4, 4, 4 })]
    [InlineData(true, 1, new byte[] { 1, 1, 2, 2 })]
    [InlineData(true, 2, new byte[] { 1, 1, 1, 1, 2, 2, 2, 2 })]
    public void Mono_selector_copies_the_left_channel_to_every_output_channel(bool planar, int outputChannels, byte[] expected)
    {
        // Two 16-bit samples of three channels, read as interleaved L R C L R C or as planar LL RR CC.
        byte[] source = [1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6];
        var destination = new byte[2 * 2 * outputChannels];

        AudioMonoChannelSelector.CopyLeftChannel(source, destination, 2, 3, 2, planar);

        // Interleaved input takes samples 1,1 and 4,4; planar input takes the first plane, 1,1 and
        // 2,2.
        Assert.Equal(expected, destination);
        Assert.Throws<ArgumentException>(() =>
            AudioMonoChannelSelector.CopyLeftChannel(source, new byte[12], 2, 3, 2, planar));
    }

    [Theory]
    [InlineData(100, 50, 50, 1.0)] // at the target level: plain copy
    [InlineData(200, 56, 50, 1.1)] // above it: 1.1x, more source than output (50 * 1.1 rounds up to 56 in doubles)
    [InlineData(20, 20, 20, 1.0)] // short queue: only what is there
    public void Tempo_controller_speeds_up_only_above_the_target_queue_level(
        int queuedFrames, int expectedSourceFrames, int expectedOutputFrames, double expectedRatio)
    {
        // Stereo 16-bit; target 10 queue frames of 10 samples = 100 sample frames.
        AudioTempoController tempo = new(4, 2, 2, 10, 10, 40, 64);
        AudioRingBuffer queue = new(capacity: 400 * 4, sampleFrameBytes: 4);
        // Frame i holds the stereo pair (10i, −10i), so a sample's value shows which source frame
        // it came from.
        var pcm = Enumerable.Range(0, queuedFrames).SelectMany(i => new short[] { (short)(i * 10), (short)(-i * 10) }).ToArray();
        queue.Write(MemoryMarshal.AsBytes(pcm.AsSpan()));
        var output = new byte[50 * 4];

        var result = tempo.Fill(queue, output);

        Assert.Equal(new AudioTempoFillResult(expectedSourceFrames * 4, expectedOutputFrames * 4, expectedRatio), result);
        // CorrectionCount rises only for a fill that sped up.
        Assert.Equal(expectedRatio > 1 ? 1 : 0, tempo.CorrectionCount);
        // The ends map exactly: first output frame is the first source frame, last is the last read.
        var samples = MemoryMarshal.Cast<byte, short>(output);
        Assert.Equal(0, samples[0]);
        // In the 1.1 case, output frame 49 must be source frame 55, whose values are 550 and −550.
        Assert.Equal((expectedSourceFrames - 1) * 10, samples[(expectedOutputFrames - 1) * 2]);
        Assert.Equal(-(expectedSourceFrames - 1) * 10, samples[(expectedOutputFrames - 1) * 2 + 1]);
    }

    [Fact]
    public void Clock_pacer_lets_a_write_above_the_pacing_limit_but_within_the_cap_into_an_empty_queue()
    {
        // Pacing limit 2 × 256 × 4 = 2048 bytes, capacity cap 8192 bytes; the write is 4096 bytes.
        AudioClockPacer pacer = new(sampleFrameBytes: 4, samplesPerQueueFrame: 256, pacingTargetFrameCount: 2, maximumQueueFrameCount: 8);
        AudioRingBuffer queue = new(capacity: 2048, sampleFrameBytes: 4);
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));

        // 4096 bytes exceeds the queue's 2048-byte capacity but fits under the 8192-byte cap. The
        // capacity assertion shows the queue grows to take the write, and the 5 s token makes a
        // blocked wait fail the test instead of hanging it.
        pacer.WaitForSpace(queue, 4096, timeout.Token);

        Assert.True(queue.Capacity >= 4096);
    }

    /// <summary>
    /// A 2×1 BGRA frame is 8 bytes.
    /// </summary>
    private static FfmpegVideoFrame Frame() => new(2, 1, new byte[8]);

    [Fact]
    public void Video_queue_keeps_order_and_drops_the_oldest_frame_once_3_5_seconds_behind()
    {
        long dropped = 0;
        // The callback adds up the counts of dropped frames.
        VideoFrameQueue queue = new(count => dropped += count);
        var first = Frame();
        var second = Frame();
        queue.Enqueue(first, 0.0, CancellationToken.None);
        queue.Enqueue(second, 1.0, CancellationToken.None);
        // 3.6 − 0.0 is over 3.5 s, so the oldest frame is dropped. The second frame, 2.6 s behind,
        // stays.
        queue.Enqueue(Frame(), 3.6, CancellationToken.None); // 3.6 s past the oldest: it is dropped

        Assert.True(queue.TryDequeue(out var next, CancellationToken.None));
        Assert.Same(second, next.Frame);
        Assert.Equal(1, dropped);
        Assert.Equal(1, queue.Count);

        // After Stop, TryDequeue returns false even though one frame was still queued, and a later
        // Enqueue does not change that.
        queue.Stop();
        queue.Enqueue(first, 4.0, CancellationToken.None);
        Assert.False(queue.TryDequeue(out _, CancellationToken.None));
    }

    [Fact]
    public async Task Video_queue_producer_more_than_3_seconds_ahead_waits_for_the_consumer()
    {
        VideoFrameQueue queue = new();
        queue.Enqueue(Frame(), 0.0, CancellationToken.None);

        // 3.2 s ahead of the only queued frame is over 3 s, so Enqueue blocks. It runs on the
        // thread pool so the test can carry on.
        var producer = Task.Run(() => queue.Enqueue(Frame(), 3.2, CancellationToken.None));
        await Task.Delay(300);
        Assert.False(producer.IsCompleted);
        // Taking the oldest frame frees room, and the blocked producer completes.
        Assert.True(queue.TryDequeue(out var oldest, CancellationToken.None));
        await producer.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(0.0, oldest.PresentationTimeSeconds);
        Assert.True(queue.TryDequeue(out var newest, CancellationToken.None));
        Assert.Equal(3.2, newest.PresentationTimeSeconds);
    }
}
