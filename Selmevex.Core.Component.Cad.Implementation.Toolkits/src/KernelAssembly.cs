namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using Selmevex.Core.Component.Cad.Parasolid;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.Utility.Math;

    /// <summary>
    /// Wraps a kernel assembly tag plus the version number that is used when the assembly is
    /// written to file.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class KernelAssembly : IKernelAssembly
    {
        private readonly CPkModel pkModel;
        private readonly KernelId assembly;
        private readonly int pkVersionNumber;

        public int AssemblyId
        {
            get
            {
                return this.assembly.Id;
            }
        }

        public int Id
        {
            get
            {
                return this.AssemblyId;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KernelAssembly"/> class.
        /// </summary>
        /// <param name="inModel">owner model</param>
        /// <param name="inExportOptions">export options</param>
        public KernelAssembly(CPkModel inModel, ExportOptions inExportOptions)
        {
            // The file version comes from the caller's options here; the other constructors take
            // the default from a new ExportOptions.
            this.pkVersionNumber = inExportOptions.PSKernelVersionNumber;
            this.pkModel = inModel;

            // Always creates a new assembly in the kernel.
            int assemblyId = CPkAssemblyLib.CreateAssembly();
            this.assembly = new KernelId(assemblyId);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KernelAssembly"/> class.
        /// </summary>
        /// <param name="inModel">owner model</param>
        /// <param name="inAssemblyId">assembly id</param>
        public KernelAssembly(CPkModel inModel, IKernelId inAssemblyId)
        {
            ExportOptions exportOptions = new ExportOptions();
            this.pkVersionNumber = exportOptions.PSKernelVersionNumber;
            this.pkModel = inModel;
            // Throws InvalidCastException if the id is not a KernelId.
            this.assembly = (KernelId)inAssemblyId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KernelAssembly"/> class.
        /// </summary>
        /// <param name="inModel">owner model</param>
        public KernelAssembly(CPkModel inModel)
        {
            ExportOptions exportOptions = new ExportOptions();
            this.pkVersionNumber = exportOptions.PSKernelVersionNumber;
            this.pkModel = inModel;
            int assemblyId = CPkAssemblyLib.CreateAssembly();
            this.assembly = new KernelId(assemblyId);
        }

        /// <summary>
        /// Gets assembly full name
        /// </summary>
        /// <returns>assembly full tree</returns>
        public string GetName()
        {
            return CPkAssemblyLib.GetName(this.assembly.Id);
        }

        /// <summary>
        /// Sets assembly full name
        /// </summary>
        /// <param name="inName">name string</param>
        public void SetName(string inName)
        {
            CPkAssemblyLib.SetName(this.assembly.Id, inName);
        }

        /// <summary>
        /// Gets string representation 
        /// </summary>
        /// <returns>some string</returns>
        public override string ToString()
        {
            // Calls GetInstances, so this builds a wrapper for every child instance each time it
            // is called.
            return "Assembly: name = '" + this.GetName() + "'" + ", " + this.GetInstances().Count + " instances";
        }

        /// <summary>
        /// Get instances list
        /// </summary>
        /// <returns>list of instances</returns>
        public List<IKernelInstance> GetInstances()
        {
            List<IKernelInstance> list = new List<IKernelInstance>();
            // Each call makes fresh wrappers; wrappers are not cached, so two calls give distinct
            // objects for the same tags.
            foreach (int pkInstanceId in CPkAssemblyLib.GetInstanceIds(this.AssemblyId))
            {
                IKernelInstance instance = new KernelInstance(this.pkModel, new KernelId(pkInstanceId));
                list.Add(instance);
            }

            return list;
        }

        /// <summary>
        /// Recursively gets all assembly ids within
        /// </summary>
        /// <returns>list of assembly ids</returns>
        public ArrayList GetAllAssemblyIds()
        {
            // Depth first: each sub-assembly id is added before the ids nested inside it. An
            // assembly reached through several instances appears only once after deduplication.
            ArrayList list = new ArrayList();
            foreach (IKernelInstance inst in this.GetInstances())
            {
                // GetInstancedAssembly asks the kernel again on each call; there are three calls
                // per child here.
                if (inst.GetInstancedAssembly() != null)
                {
                    list.Add(inst.GetInstancedAssembly().AssemblyId);
                    list.AddRange(inst.GetInstancedAssembly().GetAllAssemblyIds());
                }
            }

            return RemoveDuplicates(list);
        }

        /// <summary>
        /// Recursively gets all instances within
        /// </summary>
        /// <returns>list of assembly instance ids</returns>
        public ArrayList GetAllAssemblyInstanceIds()
        {
            ArrayList list = new ArrayList();
            foreach (IKernelInstance inst in this.GetInstances())
            {
                // Every instance id is listed, including instances of parts, followed by the
                // instances nested inside it.
                list.Add(inst.InstanceId);
                if (inst.GetInstancedAssembly() != null)
                {
                    list.AddRange(inst.GetInstancedAssembly().GetAllAssemblyInstanceIds());
                }
            }

            return RemoveDuplicates(list);
        }

        /// <summary>
        /// Gets BRep
        /// </summary>
        /// <returns>BRep</returns>
        public IKernelPart ConvertAssemblyToPart()
        {
            int kernelPartId = CPkAssemblyLib.ConvertAssemblyToPart(this.AssemblyId);
            // A result of -1 means the kernel could not convert the assembly, and the caller gets
            // null instead of a part.
            if (kernelPartId == -1)
            {
                return null;
            }

            return new KernelPart(this.pkModel, new KernelId(kernelPartId));
        }

        /// <summary>
        /// Gathers the part ids of all leaf instances in the tree, with each shared part listed
        /// once.
        /// </summary>
        public ArrayList GetAllPartIds()
        {
            ArrayList list = new ArrayList();
            foreach (IKernelInstance inst in this.GetInstances())
            {
                if (inst.GetInstancedAssembly() != null)
                {
                    list.AddRange(inst.GetInstancedAssembly().GetAllPartIds());
                }
                else
                {
                    // Reached only when the instance does not reference an assembly, so
                    // GetInstancedPart returns a part here.
                    IKernelPart part = inst.GetInstancedPart();
                    list.Add(part.BrepId);
                }
            }

            return RemoveDuplicates(list);
        }

        /// <summary>
        /// Keeps first-seen order. Contains makes this quadratic, e.g. 1000 ids take about 500000
        /// comparisons.
        /// </summary>
        private static ArrayList RemoveDuplicates(ArrayList inList)
        {
            ArrayList list = new ArrayList();
            foreach (object o in inList)
            {
                if (!list.Contains(o))
                {
                    list.Add(o);
                }
            }

            return list;
        }

        /// <summary>
        /// Writes body to a file
        /// </summary>
        /// <param name="inFilename">filename</param>
        /// <returns>output argument</returns>
        public IOutputArgs WriteToFile(string inFilename)
        {
            // Written with the kernel version number fixed when this wrapper was built.
            return CPkAssemblyLib.WriteToFile(this.assembly.Id, inFilename, this.pkVersionNumber);
        }

        /// <summary>
        /// Clears all instances of the assembly
        /// </summary>
        public void ClearAllInstances()
        {
            CPkAssemblyLib.ClearAllInstances(this.AssemblyId);
        }
    }
}
