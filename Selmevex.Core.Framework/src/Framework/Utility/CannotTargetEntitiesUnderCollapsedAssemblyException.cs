using System;
using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Raised when an operation targets an entity that lies inside a collapsed assembly, where it
    /// can no longer be addressed on its own.
    /// </summary>
    [Serializable]
    public class CannotTargetEntitiesUnderCollapsedAssemblyException : CoreException
    {
        public CannotTargetEntitiesUnderCollapsedAssemblyException()
            : base("Entities under a collapsed assembly cannot be targeted; only the collapsed assembly itself can.")
        {
        }

        protected CannotTargetEntitiesUnderCollapsedAssemblyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
