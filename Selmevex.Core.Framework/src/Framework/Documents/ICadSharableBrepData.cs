using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The B-rep bytes of a part and the faces read from them.
    /// </summary>
    public interface ICadSharableBrepData : ICadSharableHeavyData
    {
        void GetBrepData(out byte[] brepData, out int dataSize);

        void SetFaceData(BrepFaceData faceData, ICadPart ownerPart);

        IEnumerable<ICadFace> GetFaces();

        ICadFace FindFaceByPid(int facePid);

        void ClearFaces();
    

        int FaceCount { get; }
    }
}
