/*
 * Wraps a kernel instance tag, which places either a part or an assembly inside an owning assembly
 * with a 4x4 placement matrix. One constructor wraps an existing tag; the other creates a new
 * instance in the kernel. To decide what the instance refers to, GetInstancedAssembly and
 * GetInstancedPart ask the model whether the referenced entity is a part, and each returns null
 * for the other kind. Every accessor queries CPkInstanceLib afresh and builds new wrapper objects,
 * so changes made with SetInstancedEntityId or SetPlacement show up in later calls.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    using System.Reflection;
    using Selmevex.Core.Component.Cad.Parasolid;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Utility.Math;

    [Obfuscation(Exclude = true)]
    internal class KernelInstance : IKernelInstance
    {
        private readonly CPkModel pkModel;
        private readonly KernelId instance;

        public int InstanceId
        {
            get
            {
                return this.instance.Id;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KernelInstance"/> class.
        /// </summary>
        /// <param name="inModel">owner model</param>
        /// <param name="inAssemblyInstance">instance id</param>
        public KernelInstance(CPkModel inModel, IKernelId inAssemblyInstance)
        {
            this.pkModel = inModel;
            // The cast requires the concrete KernelId type; any other IKernelId implementation
            // throws InvalidCastException here.
            this.instance = (KernelId)inAssemblyInstance;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KernelInstance"/> class.
        /// </summary>
        /// <param name="inModel">owner model</param>
        /// <param name="inOwnerAssy">owner assembly</param>
        /// <param name="inReferencedEntity">reference to part or assembly</param>
        /// <param name="inPlacement">placement matrix</param>
        public KernelInstance(CPkModel inModel, IKernelAssembly inOwnerAssy, IKernelId inReferencedEntity, Matrix4x4 inPlacement)
        {
            this.pkModel = inModel;
            // This creates a new instance in the kernel under the owner assembly's tag,
            // referencing the part or assembly tag at the given placement; only the new tag is
            // kept.
            int kernelEntityPlaceItemId = CPkInstanceLib.CreateInstance(inOwnerAssy.AssemblyId, inReferencedEntity.Id, inPlacement);
            this.instance = new KernelId(kernelEntityPlaceItemId);
        }

        public string GetName()
        {
            return CPkInstanceLib.GetName(this.instance.Id);
        }

        public void SetName(string inName)
        {
            CPkInstanceLib.SetName(this.instance.Id, inName);
        }

        /// <summary>
        /// Gets string representation 
        /// </summary>
        /// <returns>some string</returns>
        public override string ToString()
        {
            string res = "Instance: name = '" + this.GetName() + "'";
            // GetInstancedAssembly queries the kernel and builds a wrapper, and this line and the
            // next each do that again. Because the two getters split on IsPart, the else branch
            // always gets a non-null part.
            if (this.GetInstancedAssembly() != null)
            {
                res += " of assembly " + this.GetInstancedAssembly().GetName();
            }
            else
            {
                res += " of part " + this.GetInstancedPart().GetName();
            }

            return res;
        }

        /// <summary>
        /// Gets instanced assembly
        /// </summary>
        /// <returns>instanced assembly</returns>
        public IKernelAssembly GetInstancedAssembly()
        {
            // Any referenced entity that the model does not report as a part is treated as an
            // assembly, so there is no third kind.
            if (this.pkModel.IsPart(CPkInstanceLib.GetInstancedEntityId(this.instance.Id)))
            {
                return null;
            }

            // This uses the KernelAssembly constructor that wraps an existing tag without creating
            // a new assembly, and takes its version number from default ExportOptions.
            return new KernelAssembly(this.pkModel, new KernelId(CPkInstanceLib.GetInstancedEntityId(this.instance.Id)));
        }

        /// <summary>
        /// Gets instanced part
        /// </summary>
        /// <returns>instanced part</returns>
        public IKernelPart GetInstancedPart()
        {
            if (!this.pkModel.IsPart(CPkInstanceLib.GetInstancedEntityId(this.instance.Id)))
            {
                return null;
            }

            return new KernelPart(this.pkModel, new KernelId(CPkInstanceLib.GetInstancedEntityId(this.instance.Id)));
        }

        public int GetInstancedEntityId()
        {
            return CPkInstanceLib.GetInstancedEntityId(this.instance.Id);
        }

        public void SetInstancedEntityId(int inReferencedEntity)
        {
            // Only the kernel reference changes; later calls to GetInstancedAssembly,
            // GetInstancedPart and ToString pick up the new entity because none of them cache it.
            CPkInstanceLib.SetInstancedEntityId(this.instance.Id, inReferencedEntity);
        }

        public IKernelAssembly GetParentAssembly()
        {
            // Each call returns a new wrapper around the owner's tag, so two results for the same
            // instance are separate objects.
            return new KernelAssembly(this.pkModel, new KernelId(CPkInstanceLib.GetOwnerAssemblyId(this.instance.Id)));
        }

        public Matrix4x4 GetPlacement()
        {
            return CPkInstanceLib.GetPlacement(this.instance.Id);
        }

        public void SetPlacement(Matrix4x4 inMatrix)
        {
            // The matrix goes straight to the kernel; GetPlacement reads it back from there rather
            // than from any field here.
            CPkInstanceLib.SetPlacement(this.instance.Id, inMatrix);
        }
    }
}
