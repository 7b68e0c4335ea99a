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

        void IStreamForWrite.Write(byte[] buff, uint length) {
            if(length <= 0) { return; }
            BaseStream.Write(buff, 0, (int)(length));
        }

        void IDisposable.Dispose() {
            if(BaseStream == null) { return; }
            BaseStream.Flush();
            if(!this.ownStream) { return; }
            BaseStream.Close();
            BaseStream.Dispose();
        }
    }

    class StreamForWrite: WriteStreamWrapper {
        public StreamForWrite() : base(new MemoryStream(), true) { }
    }
}
