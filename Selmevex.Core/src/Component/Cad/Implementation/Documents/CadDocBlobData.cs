/*
 * Keeps its own copy of a byte buffer tagged with a blob type: the constructor fixes the type and
 * copies the bytes, and GetBlobData hands back the stored array and length only when the caller
 * names the same type, otherwise throwing.
 */
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  [Serializable]
  public class CadDocBlobData
  {
    private readonly EBlobDataType dataType = EBlobDataType.EUndefined;
    private byte[] blobData;
    private int blobLength;

    public CadDocBlobData(EBlobDataType inDataType, byte[] inBlobData, int inBlobSize)
    {
      // The readonly type is set before SetBlobData runs, so its type check passes when called
      // from here.
      dataType = inDataType;
      SetBlobData(inDataType, inBlobData, inBlobSize);
    }

    public void GetBlobData(EBlobDataType inDataType, out byte[] outBlobData, out int outBlobSize)
    {
      if (dataType != inDataType)
        throw new Exception("Blob datatype mismatch");
      else
      {
        outBlobData = blobData;
        outBlobSize = blobLength;
      }
    }

    private void SetBlobData(EBlobDataType inDataType, byte[] inBlobData, int inBlobSize)
    {
      if (dataType != inDataType)
        throw new Exception("Blob datatype mismatch");
      else
      {
        // Only the first inBlobSize bytes are copied, so a size of 3 with a 10-byte source keeps
        // bytes 0 to 2; a source shorter than the size throws.
        blobData = new byte[inBlobSize];
        for (int i = 0; i < inBlobSize; i++)
        {
          blobData[i] = inBlobData[i];
        }
        blobLength = inBlobSize;
      }
    }

  }
}
