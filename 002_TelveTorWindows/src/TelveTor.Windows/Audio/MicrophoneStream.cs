namespace TelveTor.Windows.Audio;

/// <summary>
/// The hub's samples as an endless 16 kHz 16-bit mono PCM stream for Windows Speech. Read blocks until
/// audio arrives: Windows Speech takes a short or empty read as the end of the stream and stops
/// listening, so only Dispose ends it.
/// </summary>
public sealed class MicrophoneStream : Stream
{
    // At most ten seconds wait unread (while recognition is stopped, nobody reads); older audio goes.
    private const int MaxQueuedBytes = 16000 * 2 * 10;
    private readonly MicrophoneHub _hub;
    private readonly Queue<byte[]> _queue = new();
    private int _queued;
    private int _headOffset;
    private bool _disposed;

    public MicrophoneStream(MicrophoneHub hub)
    {
        _hub = hub;
        hub.Samples += OnSamples;
    }

    private void OnSamples(short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        lock (_queue)
        {
            _queue.Enqueue(bytes);
            _queued += bytes.Length;
            while (_queued > MaxQueuedBytes)
            {
                _queued -= _queue.Dequeue().Length - _headOffset;
                _headOffset = 0;
            }
            Monitor.PulseAll(_queue);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var done = 0;
        lock (_queue)
        {
            while (done < count)
            {
                while (_queue.Count == 0 && !_disposed) Monitor.Wait(_queue);
                if (_queue.Count == 0) break;            // disposed: what was read, then 0
                var head = _queue.Peek();
                var n = Math.Min(count - done, head.Length - _headOffset);
                Buffer.BlockCopy(head, _headOffset, buffer, offset + done, n);
                done += n;
                _queued -= n;
                _headOffset += n;
                if (_headOffset == head.Length)
                {
                    _queue.Dequeue();
                    _headOffset = 0;
                }
            }
        }
        return done;
    }

    // Windows Speech asks for these on a live stream; the answers that keep it reading are these.
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => -1;
    public override long Position { get => 0; set { } }
    public override long Seek(long offset, SeekOrigin origin) => 0;
    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        _hub.Samples -= OnSamples;
        lock (_queue)
        {
            _disposed = true;
            Monitor.PulseAll(_queue);
        }
        base.Dispose(disposing);
    }
}
