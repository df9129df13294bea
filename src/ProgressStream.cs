/*
 * Counts bytes as they pass into another stream and hands the running count to both callbacks, on
 * the writing thread, right after each write. Only writing is supported: reading, seeking and
 * setting the length throw, and Flush goes to the inner stream.
 */
namespace RalraVel
{
    /// <summary>
    /// Writes through to the stream it wraps; after each write it reports the bytes written so far,
    /// and that count as a percent of the expected total.
    /// </summary>
    public class ProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _totalBytes;
        private readonly Action<long> _onBytes;
        private readonly Action<double> _onPercent;
        private long _written;

        public ProgressStream(Stream inner, long totalBytes, Action<long> onBytes, Action<double> onPercent)
        {
            _inner = inner;
            _totalBytes = totalBytes;
            _onBytes = onBytes;
            _onPercent = onPercent;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            _written += count;
            _onBytes(_written);
            // Percent comes from the running total: with 2048 bytes expected and 512 written so
            // far it gives 25. A total of zero or less reports 100 at once rather than dividing by
            // zero, and writing past the total gives over 100.
            _onPercent(_totalBytes > 0 ? (double)_written * 100 / _totalBytes : 100);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override void Flush() => _inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
