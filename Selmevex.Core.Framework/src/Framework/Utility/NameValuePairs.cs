using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A list of document properties, as one option of an export.</summary>
    [Serializable]
    public class NameValuePairs : List<NameValuePair>
    {
    }
}
