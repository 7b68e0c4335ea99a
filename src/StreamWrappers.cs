using DallaNo.Interop;
using System;
using System.IO;

namespace DallaNo {
    class WriteStreamWrapper: IStreamForWrite, IDisposable {
        public readonly Stream BaseStream;
        private readonly bool ownStream;

        public WriteStreamWrapper(Stream stream, bool ownStream) {
            this.BaseStream = stream;
            this.ownStream = ownStream;
        }

        /// <summary>
        /// Leaves the stream open: the caller may write more to it.
        /// </summary>
        public WriteStreamWrapper(Stream stream) : this(stream, false) { }

        void IStreamForWrite.Write(byte[] buff, uint length) {
            // A zero length writes nothing.
            if(length <= 0) { return; }
            BaseStream.Write(buff, 0, (int)(length));
        }

        /// <summary>
        /// The stream is always flushed, but it is closed only when this wrapper owns it.
        /// </summary>
        void IDisposable.Dispose() {
            if(BaseStream == null) { return; }
            BaseStream.Flush();
            if(!this.ownStream) { return; }
            BaseStream.Close();
            BaseStream.Dispose();
        }
    }

    class StreamForWrite: WriteStreamWrapper {
        /// <summary>
        /// Owns its MemoryStream, so disposing this also closes that stream.
        /// </summary>
        public StreamForWrite() : base(new MemoryStream(), true) { }
    }

    /// <summary>
    /// Hands a stream to the engine to read; it may be a non-seekable one, as a GZipStream.
    /// </summary>
    class StreamForRead: IStreamForRead, IDisposable {
        public readonly Stream BaseStream;
        private readonly bool ownStream;

        public StreamForRead(Stream stream, bool ownStream = false) {
            this.BaseStream = stream;
            this.ownStream = ownStream;
        }

        /// <summary>
        /// Needs a stream that reports Length; a non-seekable stream throws NotSupportedException
        /// here.
        /// </summary>
        void IStreamForRead.GetSize(out ulong size) { size = (ulong)BaseStream.Length; }

        /// <summary>
        /// Reads less than asked only at the end of the stream.
        /// </summary>
        void IStreamForRead.Read(byte[] buff, uint length, out uint cbRead) {
            int total = 0, n;
            // Stream.Read may return fewer bytes than asked before the end, so reading repeats
            // until the buffer is full or Read returns 0.
            while(total < length && (n = BaseStream.Read(buff, total, (int)length - total)) > 0)
                total += n;
            cbRead = (uint)total;
        }

        /// <summary>
        /// Needs a seekable stream.
        /// </summary>
        void IStreamForRead.Rewind() { BaseStream.rewind(); }

        void IDisposable.Dispose() {
            if(ownStream) BaseStream.Dispose();
        }
    }

    static class StreamExt {
        public static void rewind(this Stream stm) { stm.Seek(0, SeekOrigin.Begin); }

        public static void write(this Stream stm, byte[] buff) { stm.Write(buff, 0, buff.Length); }

        /// <summary>
        /// Fills the whole buffer, or throws EndOfStreamException.
        /// </summary>
        public static void read(this Stream stm, byte[] buff) { stm.ReadExactly(buff, 0, buff.Length); }
    }
}
