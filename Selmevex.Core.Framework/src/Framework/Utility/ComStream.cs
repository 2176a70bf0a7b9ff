/*
 * Adapts a COM IStream to the Stream API by calling its methods directly and marshalling their
 * out-values through small unmanaged cells. The single stream reference is checked by CheckOpen
 * before each operation. Disposing clears it, after which CanRead, CanSeek and CanWrite report
 * false and the other members throw ObjectDisposedException. Flush and Dispose both commit pending
 * changes to the COM stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A .NET stream over a COM stream (e.g. a CAD document's third-party storage), so readers
    /// and writers of the framework can use it. Closing commits what was written; the COM stream
    /// itself is released by its owner.
    /// </summary>
    public class ComStream : Stream
    {
        private IStream comStream;

        public ComStream(IStream stream)
        {
            comStream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public override bool CanRead => comStream != null;

        public override bool CanSeek => comStream != null;

        public override bool CanWrite => comStream != null;

        public override long Length
        {
            get
            {
                CheckOpen();
                // Flag 1 is STATFLAG_NONAME, so only the size comes back and no name string has to
                // be freed.
                comStream.Stat(out STATSTG stat, 1);
                return stat.cbSize;
            }
        }

        public override long Position
        {
            // Seeking by 0 from the current position moves nothing and returns where the stream
            // stands.
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            // IStream.Read fills from the start of the array it gets, so with a nonzero offset the
            // data goes into a temporary array of count bytes and is copied; e.g. offset 4, count
            // 10, 6 bytes left: buffer[4..9] receives them and 6 is returned.
            byte[] chunk = offset == 0 ? buffer : new byte[count];
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                // Zeroed first, so if the stream reports no count, Read returns 0.
                Marshal.WriteInt32(read, 0);
                comStream.Read(chunk, count, read);
                int n = Marshal.ReadInt32(read);
                if (chunk != buffer)
                {
                    Array.Copy(chunk, 0, buffer, offset, n);
                }
                return n;
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            byte[] chunk = buffer;
            if (offset != 0)
            {
                chunk = new byte[count];
                Array.Copy(buffer, offset, chunk, 0, count);
            }
            // IntPtr.Zero tells the COM stream not to report how many bytes it wrote.
            comStream.Write(chunk, count, IntPtr.Zero);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckOpen();
            IntPtr position = Marshal.AllocHGlobal(sizeof(long));
            try
            {
                Marshal.WriteInt64(position, 0);
                // SeekOrigin's Begin, Current and End (0, 1, 2) equal STREAM_SEEK_SET, CUR and
                // END, so the cast passes them straight through; the new position comes back in
                // the cell.
                comStream.Seek(offset, (int)origin, position);
                return Marshal.ReadInt64(position);
            }
            finally
            {
                Marshal.FreeHGlobal(position);
            }
        }

        public override void SetLength(long value)
        {
            CheckOpen();
            comStream.SetSize(value);
        }

        public override void Flush()
        {
            CheckOpen();
            comStream.Commit(0);
        }

        protected override void Dispose(bool disposing)
        {
            // The null check makes a second Dispose do nothing, so changes are committed once.
            if (comStream != null)
            {
                comStream.Commit(0);
                comStream = null;
            }
            base.Dispose(disposing);
        }

        private void CheckOpen()
        {
            if (comStream == null)
            {
                throw new ObjectDisposedException(nameof(ComStream));
            }
        }
    }
}
