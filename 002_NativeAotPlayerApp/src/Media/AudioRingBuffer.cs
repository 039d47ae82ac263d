/*
 * Holds decoded PCM in a fixed-size byte ring guarded by one lock, so producers can call Write
 * while a consumer calls Read or TrimOldestTo at the same time. When a write does not fit, the
 * oldest bytes are overwritten and counted in DroppedBytes, so memory use never grows beyond the
 * capacity. Read offset, write offset and count describe the live region. Peak and minimum counts
 * record the fill level for diagnostics until Clear resets them. Resize swaps in a new array and
 * keeps the newest data.
 */
namespace NativeAotPlayer.App.Media;

/// <summary>固定容量字节环形队列；满时丢弃最旧数据，避免网络播放无限占用内存。</summary>
internal sealed class AudioRingBuffer
{
    /// <summary>
    /// Not readonly because Resize replaces the array; its length is the capacity that every offset
    /// wraps against.
    /// </summary>
    private byte[] _buffer;
    private readonly int _sampleFrameBytes;
    /// <summary>
    /// Start of the oldest byte. Together with _count it fixes _writeOffset, which stays equal to
    /// (_readOffset + _count) % capacity after every operation.
    /// </summary>
    private int _readOffset;
    private int _writeOffset;
    /// <summary>
    /// Needed because equal read and write offsets can mean either empty or full; only _count tells
    /// the two apart.
    /// </summary>
    private int _count;
    private int _peakCount;
    private int _minimumCount;
    private long _droppedBytes;
    /// <summary>
    /// Every read and write of the fields above happens under this lock, so readers, writers and
    /// diagnostic getters never see half-updated offsets.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>创建音频环形队列。</summary>
    /// <param name="capacity">容量必须是完整 PCM sample frame 的正整数倍。</param>
    /// <param name="sampleFrameBytes">一个声道集合的字节数。</param>
    public AudioRingBuffer(int capacity, int sampleFrameBytes)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        if (sampleFrameBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleFrameBytes));
        // Frame-aligned capacity and frame-aligned writes keep overflow drops in whole frames, so
        // a wrap never splits a sample frame.
        if (capacity % sampleFrameBytes != 0)
            throw new ArgumentException("音频环形队列容量必须按完整 PCM sample frame 对齐。", nameof(capacity));

        _buffer = new byte[capacity];
        _sampleFrameBytes = sampleFrameBytes;
        // int.MaxValue is a sentinel meaning no level has been recorded yet; Math.Min replaces it
        // on the first write, read, trim or resize.
        _minimumCount = int.MaxValue;
    }

    /// <summary>音频队列容量（字节），供诊断使用。</summary>
    public int Capacity => _buffer.Length;

    /// <summary>一个声道集合的字节数；诊断层用它把字节容量转换为样本帧数量。</summary>
    public int SampleFrameBytes => _sampleFrameBytes;

    /// <summary>当前剩余可写入字节数。</summary>
    public int AvailableBytes
    {
        get
        {
            lock (_sync)
            {
                return _buffer.Length - _count;
            }
        }
    }

    /// <summary>当前已缓冲的 PCM sample frame 数量。</summary>
    public int CountFrames
    {
        get
        {
            lock (_sync)
            {
                // Integer division ignores any trailing partial frame, for example 10 bytes with
                // 4-byte frames reports 2.
                return _count / _sampleFrameBytes;
            }
        }
    }

    /// <summary>判断当前空间能否完整接收指定字节数。</summary>
    public bool HasCapacityFor(int bytes)
    {
        if (bytes < 0)
            throw new ArgumentOutOfRangeException(nameof(bytes));

        lock (_sync)
        {
            return bytes <= _buffer.Length - _count;
        }
    }

    /// <summary>因容量不足主动丢弃的字节数。</summary>
    public long DroppedBytes
    {
        get
        {
            lock (_sync)
            {
                return _droppedBytes;
            }
        }
    }

    /// <summary>当前已缓冲的 PCM 字节数。</summary>
    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _count;
            }
        }
    }

    /// <summary>自创建或上次 Clear 以来的最大队列字节数。</summary>
    public int PeakCount
    {
        get
        {
            lock (_sync)
            {
                return _peakCount;
            }
        }
    }

    /// <summary>自创建或上次 Clear 以来的最小队列字节数；尚无记录时返回当前字节数。</summary>
    public int MinimumCount
    {
        get
        {
            lock (_sync)
            {
                // Reports the live count instead of the sentinel when nothing has been recorded
                // yet.
                return _minimumCount == int.MaxValue ? _count : _minimumCount;
            }
        }
    }

    /// <summary>写入 PCM 数据；容量不足时保留最新一段数据。</summary>
    public void Write(ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
            return;
        if (source.Length % _sampleFrameBytes != 0)
            throw new ArgumentException("写入音频数据必须按完整 PCM sample frame 对齐。", nameof(source));

        lock (_sync)
        {
            // The source alone fills the whole buffer, so all old data goes and only the last
            // capacity bytes of the source are kept. With capacity 8, count 3 and a 10-byte
            // source, 3 + 10 - 8 = 5 bytes are dropped and the ring restarts at offset 0.
            if (source.Length >= _buffer.Length)
            {
                _droppedBytes += _count + source.Length - _buffer.Length;
                var discard = _buffer.Length;
                source = source[(source.Length - discard)..];
                _readOffset = 0;
                _writeOffset = 0;
                _count = 0;
            }
            else
            {
                // Overflow drops the oldest bytes by advancing the read offset. With capacity 8,
                // count 6 and a 4-byte write, 2 bytes are dropped, count falls to 4, and it
                // becomes 8 after the copy.
                var overflow = _count + source.Length - _buffer.Length;
                if (overflow > 0)
                {
                    _readOffset = (_readOffset + overflow) % _buffer.Length;
                    _count -= overflow;
                    _droppedBytes += overflow;
                }
            }

            CopyIntoBuffer(source);
            _count += source.Length;
            _peakCount = Math.Max(_peakCount, _count);
            // Also updated here so a buffer that only ever receives writes still records a
            // minimum.
            _minimumCount = Math.Min(_minimumCount, _count);
        }
    }

    /// <summary>读取队列中的最早数据，读出数据会从队列移除。</summary>
    public int Read(Span<byte> destination)
    {
        if (destination.IsEmpty)
            return 0;

        lock (_sync)
        {
            var readCount = Math.Min(destination.Length, _count);
            if (readCount == 0)
                return 0;

            // The copy splits at the array end. With capacity 8, read offset 6 and 5 bytes to
            // read, bytes 6..7 are copied first, then 0..2, and the read offset becomes 3.
            var firstPart = Math.Min(readCount, _buffer.Length - _readOffset);
            _buffer.AsSpan(_readOffset, firstPart).CopyTo(destination);
            var secondPart = readCount - firstPart;
            if (secondPart > 0)
                _buffer.AsSpan(0, secondPart).CopyTo(destination[firstPart..]);

            _readOffset = (_readOffset + readCount) % _buffer.Length;
            _count -= readCount;
            _minimumCount = Math.Min(_minimumCount, _count);
            return readCount;
        }
    }

    /// <summary>只删除最旧数据，保留最新 PCM 队列，供调用方实现低延迟追帧。</summary>
    /// <param name="maximumBytes">保留的最新队列字节数，必须按 PCM 帧对齐。</param>
    /// <returns>本次实际删除的最旧字节数。</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maximumBytes"/> 为负或 PCM 帧未对齐。</exception>
    public int TrimOldestTo(int maximumBytes)
    {
        if (maximumBytes < 0 || maximumBytes % _sampleFrameBytes != 0)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));

        lock (_sync)
        {
            if (_count <= maximumBytes)
                return 0;

            // Only the read offset and count move; the write offset already matches the kept tail,
            // so the newest bytes stay in place.
            var discard = _count - maximumBytes;
            _readOffset = (_readOffset + discard) % _buffer.Length;
            _count = maximumBytes;
            _droppedBytes += discard;
            _minimumCount = Math.Min(_minimumCount, _count);
            return discard;
        }
    }

    /// <summary>阻塞等待直到队列中有足够数据，用于累积预缓冲。</summary>
    public void WaitForMinimumBytes(int minimumBytes, CancellationToken cancellationToken)
    {
        // The upper bound keeps the wait reachable, since the count can never exceed the capacity.
        if (minimumBytes < 0 || minimumBytes > _buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(minimumBytes));

        while (Count < minimumBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Waiting on the token's handle ends the 2 ms pause as soon as cancellation is
            // signalled, and the next loop pass then throws.
            if (cancellationToken.CanBeCanceled)
                cancellationToken.WaitHandle.WaitOne(2);
            else
                Thread.Sleep(2);
        }
    }

    /// <summary>清空队列，供停止播放和重启音频设备时使用。</summary>
    public void Clear()
    {
        lock (_sync)
        {
            // DroppedBytes is left unchanged, so it keeps counting across clears.
            _readOffset = 0;
            _writeOffset = 0;
            _count = 0;
            _peakCount = 0;
            _minimumCount = int.MaxValue;
        }
    }

    /// <summary>调整容量并保留最新数据，用于不影响既有输出格式的运行时策略调整。</summary>
    public void Resize(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        if (capacity % _sampleFrameBytes != 0)
            throw new ArgumentException("音频环形队列容量必须按完整 PCM sample frame 对齐。", nameof(capacity));

        lock (_sync)
        {
            if (capacity == _buffer.Length)
                return;

            // Keeps the newest bytes. With count 10 and new capacity 6, 6 bytes are retained and
            // the copy starts 4 bytes past the old read offset, so those 4 bytes are counted as
            // dropped.
            var retained = Math.Min(_count, capacity);
            var next = new byte[capacity];
            var dropped = _count - retained;
            CopyFromBuffer((_readOffset + dropped) % _buffer.Length, retained, next);
            _droppedBytes += dropped;
            _buffer = next;
            _readOffset = 0;
            // A full new buffer gives 6 % 6 = 0, so the write offset wraps back to the start.
            _writeOffset = retained % capacity;
            _count = retained;
            _minimumCount = Math.Min(_minimumCount, _count);
        }
    }

    private void CopyIntoBuffer(ReadOnlySpan<byte> source)
    {
        // Callers must first make room for source.Length bytes; the two-part copy wraps at the
        // array end just as Read does.
        var firstPart = Math.Min(source.Length, _buffer.Length - _writeOffset);
        source[..firstPart].CopyTo(_buffer.AsSpan(_writeOffset, firstPart));
        var secondPart = source.Length - firstPart;
        if (secondPart > 0)
            source[firstPart..].CopyTo(_buffer.AsSpan(0, secondPart));

        _writeOffset = (_writeOffset + source.Length) % _buffer.Length;
    }

    private void CopyFromBuffer(int offset, int length, byte[] destination)
    {
        if (length == 0)
            return;

        var firstPart = Math.Min(length, _buffer.Length - offset);
        _buffer.AsSpan(offset, firstPart).CopyTo(destination);
        var secondPart = length - firstPart;
        if (secondPart > 0)
            _buffer.AsSpan(0, secondPart).CopyTo(destination.AsSpan(firstPart));
    }
}
