using System;
using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Error raised by the document and recipe core.
    /// </summary>
    [Serializable]
    public class CoreException : Exception
    {
        public CoreException(string message)
            : base(message)
        {
        }

        protected CoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
