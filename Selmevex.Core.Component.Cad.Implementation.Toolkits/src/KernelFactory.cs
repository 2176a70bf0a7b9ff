namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    using System;
    using System.Reflection;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Utility.Math;

    /// <summary>
    /// Every method casts the kernel argument to Kernel, so passing any other ICadKernel
    /// implementation throws InvalidCastException.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class KernelFactory : IKernelFactory
    {
        /// <summary>
        /// Creates assembly
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <returns>created instance</returns>
        public IKernelAssembly CreateKernelAssembly(ICadKernel inKernel)
        {
            // Builds a new empty assembly in the kernel rather than wrapping an existing one.
            return new KernelAssembly(((Kernel)inKernel).Lib);
        }

        /// <summary>
        /// Creates assembly
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <param name="inAssemblyId">assembly id</param>
        /// <returns>created assembly instance</returns>
        public IKernelAssembly CreateKernelAssembly(ICadKernel inKernel, IKernelId inAssemblyId)
        {
            // Wraps an existing assembly tag; nothing is created in the kernel.
            return new KernelAssembly(((Kernel)inKernel).Lib, inAssemblyId);
        }

        /// <summary>
        /// Creates instance
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <param name="inOwnerAssy">owner assembly</param>
        /// <param name="inReferencedEntity">reference to part or assembly</param>
        /// <param name="inPlacement">placement matrix</param>
        /// <returns>created instance</returns>
        public IKernelInstance CreateKernelInstance(ICadKernel inKernel, IKernelAssembly inOwnerAssy, IKernelId inReferencedEntity, Matrix4x4 inPlacement)
        {
            // Creates a new instance in the owner assembly at the given placement.
            return new KernelInstance(((Kernel)inKernel).Lib, inOwnerAssy, inReferencedEntity, inPlacement);
        }

        /// <summary>
        /// Creates instance wrapper based on PK instance tag
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <param name="inInstanceId">part id</param>
        /// <returns>instance wrapper</returns>
        public IKernelInstance CreateKernelInstance(ICadKernel inKernel, IKernelId inInstanceId)
        {
            // Wraps an existing instance tag without checking it.
            return new KernelInstance(((Kernel)inKernel).Lib, inInstanceId);
        }

        /// <summary>
        /// Creates part wrapper based on PK part tag
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <param name="inPartId">part id</param>
        /// <returns>part wrapper</returns>
        public IKernelPart CreateKernelPart(ICadKernel inKernel, IKernelId inPartId)
        {
            KernelPart k = new KernelPart(((Kernel)inKernel).Lib, inPartId);
            // Fails here, so callers never receive a part wrapper that reports itself as invalid.
            if (!k.IsValid())
            {
                throw new Exception("Can't create part");
            }

            return k;
        }

        /// <summary>
        /// Creates part data content from binary array 
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <param name="inBrepData">array of bytes</param>
        /// <param name="inDataSize">data size</param>
        /// <param name="inParasolidFormatType">paraodlid stream type</param>
        /// <returns>part data content</returns>
        public IKernelPart CreateKernelPart(ICadKernel inKernel, byte[] inBrepData, int inDataSize, EParasolidFormatType inParasolidFormatType)
        {
            // A null Lib means the kernel has been shut down; checked before parsing so the
            // failure is reported as a stopped kernel and not as bad data.
            if (((Kernel)inKernel).Lib == null)
            {
                throw new ApplicationException("Kernel is stopped");
            }

            KernelPart k = new KernelPart(((Kernel)inKernel).Lib, inBrepData, inDataSize, inParasolidFormatType);
            if (!k.IsValid())
            {
                // A stream that does not yield a valid part surfaces as a FormatException, which
                // callers can tell apart from kernel failures.
                throw new FormatException("Can't create part from byte stream");
            }

            return k;
        }

        /// <summary>
        /// Creates empty part data content
        /// </summary>
        /// <param name="inKernel">owner model</param>
        /// <returns>empty part data content</returns>
        public IKernelPart CreateEmptyKernelPart(ICadKernel inKernel)
        {
            // The -1 tag is only a vehicle for calling CreateEmptyBody; the returned part is the
            // one checked and handed out.
            IKernelPart k = new KernelPart(((Kernel)inKernel).Lib, new KernelId(-1)).CreateEmptyBody();
            if (!k.IsValid())
            {
                throw new Exception("Can't create empty part");
            }

            return k;
        }
    }
}
