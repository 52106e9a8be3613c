using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Passes everything on to the inner stream, but closing it only flushes: the inner stream
    /// stays open for whoever owns it.
    /// </summary>
    public class NonClosingStream : Stream
    {
        private readonly Stream _Inner;

        public NonClosingStream(Stream inner)
        {
            _Inner = inner;
        }

        public override bool CanRead => _Inner.CanRead;
        public override bool CanSeek => _Inner.CanSeek;
        public override bool CanWrite => _Inner.CanWrite;
        public override long Length => _Inner.Length;

        public override long Position
        {
            get { return _Inner.Position; }
            set { _Inner.Position = value; }
        }

        public override void Flush() => _Inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _Inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => _Inner.Seek(offset, origin);
        public override void SetLength(long value) => _Inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => _Inner.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _Inner.Flush();
            base.Dispose(disposing);
        }
    }
}
