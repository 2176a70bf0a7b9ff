using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The heavy data of one variant slot, one item per owning part.
    /// </summary>
    /// <typeparam name="T">Sharable data type</typeparam>
    public interface ICadSharableHeavyList<T>
        where T : class, ICadSharableHeavyData
    {
        IEnumerable<T> DataList { get; }
    }
}
