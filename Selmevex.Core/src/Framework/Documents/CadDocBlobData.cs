/*
 * Holds a byte buffer tagged with a blob data type, copying the bytes in at construction and
 * handing them back only when the caller asks for the same type.
 */
using System;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class CadDocBlobData
    {
        public CadDocBlobData(EBlobDataType inDataType, byte[] inBlobData, int inBlobSize)
        {
            dataType = inDataType;
            this.SetBlobData(inDataType, inBlobData, inBlobSize);
        }

        /// <summary>
        /// Throws on a type mismatch. On success it returns the stored array itself along with its
        /// recorded length.
        /// </summary>
        public void GetBlobData(EBlobDataType inDataType, out byte[] outBlobData, out int outBlobSize)
        {
            if (dataType != inDataType)
            {
                throw new Exception("Blob datatype mismatch");
            }

            outBlobData = this.blobData;
            outBlobSize = this.blobLength;
        }

        /// <summary>
        /// Copies the first inBlobSize bytes into a new array. A size of zero gives an empty array,
        /// and a size larger than the source array throws.
        /// </summary>
        private void SetBlobData(EBlobDataType inDataType, byte[] inBlobData, int inBlobSize)
        {
            if (dataType != inDataType)
            {
                throw new Exception("Blob datatype mismatch");
            }

            this.blobData = new byte[inBlobSize];

            for (int i = 0; i < inBlobSize; i++)
            {
                this.blobData[i] = inBlobData[i];
            }

            this.blobLength = inBlobSize;
        }

        private byte[] blobData;

        private int blobLength;

        private readonly EBlobDataType dataType = EBlobDataType.EUndefined;
    }

}
