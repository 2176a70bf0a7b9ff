// Stand-in for a third-party storage stream of a document (the COM IStream the CAD system hands
// out from IGet3rdPartyStorage): bytes kept in memory and written back to the document on commit.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A stream over a document's named third-party data.</summary>
    public class SwStorageStream : IStream
    {
        private readonly MemoryStream data;
        private readonly Action<byte[]> store;

        internal SwStorageStream(byte[] bytes, Action<byte[]> store)
        {
            data = new MemoryStream();
            data.Write(bytes, 0, bytes.Length);
            data.Position = 0;
            this.store = store;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = data.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            data.Write(pv, 0, cb);
            store(data.ToArray());
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = data.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize)
        {
            data.SetLength(libNewSize);
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            var buffer = new byte[cb];
            int read = data.Read(buffer, 0, (int)cb);
            pstm.Write(buffer, read, pcbWritten);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbRead, read);
            }
        }

        public void Commit(int grfCommitFlags)
        {
            store(data.ToArray());
        }

        public void Revert()
        {
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            // Only the size and the stream type are filled here, whatever grfStatFlag asks; a real
            // COM stream also returns its name unless STATFLAG_NONAME is passed.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = data.Length, type = 2 };
        }

        public void Clone(out IStream ppstm)
        {
            // Unlike COM's Clone, which shares the bytes and the seek position, this copy has its
            // own bytes and starts at position 0, so reads through one do not see writes through
            // the other.
            ppstm = new SwStorageStream(data.ToArray(), store);
        }
    }
}
