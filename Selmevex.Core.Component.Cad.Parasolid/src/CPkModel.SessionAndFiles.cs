using System.Collections;
using System.Collections.Generic;
using System.IO;
using PkKernel;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class CPkModel
    {
        /// <summary>
        /// Starts the kernel session this model owns.
        /// </summary>
        public unsafe void StartUp()
        {
            m_PkSession = NativeMethods.CreateSession();
        }

        /// <summary>
        /// Asks the kernel to abandon its current work; its next call then fails as aborted.
        /// </summary>
        public bool SessionInterrupt()
        {
            return !PkUtil.CheckForError(PK.SESSION_abort());
        }

        /// <summary>
        /// Reads a transmit file. A file holding one assembly gives that assembly as the root; any
        /// other content is placed under a new root assembly. Unwanted parts are left out.
        /// </summary>
        public IOutputArgs ReadCadFile(string inFileName, EInteropFormats inFormat, ImportOptions inImportOptions, ref int outRootAssembly)
        {
            if (inFormat == EInteropFormats.JT)
            {
                return CoreOutputArgs.Fail("The kernel does not read " + inFormat + " files.");
            }

            if (PkUtil.CheckForError(PK.PART_receive(inFileName, out int[] parts)))
            {
                return CoreOutputArgs.Fail("Could not read " + inFileName + ": " + PkUtil.GetLastError());
            }

            if (parts.Length == 1 && !IsPart(parts[0]))
            {
                outRootAssembly = parts[0];
                RemoveUnwantedParts(outRootAssembly, inImportOptions);
                return CoreOutputArgs.Succeed();
            }

            outRootAssembly = CreateRootAssembly();
            var wanted = FilterUnwantedParts(new ArrayList(parts), inImportOptions);
            foreach (int part in parts)
            {
                if (wanted.Contains(part) || !IsPart(part))
                {
                    int instance = CPkInstanceLib.CreateInstance(outRootAssembly, part, new Selmevex.Core.Framework.Utility.Math.Matrix4x4());
                    CPkInstanceLib.SetName(instance, CPkPartLib.GetName(part));
                }
                else
                {
                    DeleteParasolidEntity(part);
                }
            }

            return CoreOutputArgs.Succeed();
        }

        /// <summary>
        /// Writes the root part or assembly, with all it instances, to a transmit file.
        /// </summary>
        public IOutputArgs SaveCadFile(int inRootId, EInteropFormats inFormat, string inFileName, ExportOptions inExportOptions)
        {
            if (inFormat == EInteropFormats.JT)
            {
                return CoreOutputArgs.Fail("The kernel does not write " + inFormat + " files.");
            }

            return PkUtil.SaveToFile(inRootId, inFileName, inExportOptions?.PSKernelVersionNumber ?? 0);
        }

        /// <summary>
        /// The parts instanced anywhere below the assembly, each once, in the order first met.
        /// </summary>
        public List<int> GetAllBodyIds(int inAssembly)
        {
            var bodies = new List<int>();
            CollectBodies(inAssembly, bodies, new HashSet<int>());
            return bodies;
        }

        /// <summary>
        /// Keeps the parts worth importing: empty bodies are dropped, and wire bodies when the
        /// options ignore wireframes.
        /// </summary>
        public ArrayList FilterUnwantedParts(ArrayList inPartIds, ImportOptions inImportOptions)
        {
            var wanted = new ArrayList();
            foreach (int part in inPartIds)
            {
                if (PkUtil.CheckForError(PK.BODY_ask_type(part, out PkBodyType type)) || type == PkBodyType.Empty)
                {
                    continue;
                }

                if (type == PkBodyType.Wire && inImportOptions != null && inImportOptions.IgnoreWireframes)
                {
                    continue;
                }

                wanted.Add(part);
            }

            return wanted;
        }

        /// <summary>
        /// Deletes the root assembly and whatever below it still exists.
        /// </summary>
        public void DeleteRootAssembly(int inRootAssembly)
        {
            if (PK.ENTITY_ask_class(inRootAssembly, out PkClass cls) != PK.NoErrors)
            {
                return;
            }

            foreach (int instance in CPkAssemblyLib.GetInstanceIds(inRootAssembly))
            {
                int entity = CPkInstanceLib.GetInstancedEntityId(instance);
                if (IsPart(entity))
                {
                    DeleteParasolidEntity(entity);
                }
                else
                {
                    DeleteRootAssembly(entity);
                }
            }

            DeleteParasolidEntity(inRootAssembly);
        }

        public void DeleteParasolidEntity(int inEntityId)
        {
            if (PK.ENTITY_ask_class(inEntityId, out PkClass cls) == PK.NoErrors)
            {
                PkUtil.CheckForError(PK.ENTITY_delete(inEntityId));
            }
        }

        public int GetParasolidMemoryUsage()
        {
            PkUtil.CheckForError(PK.SESSION_ask_memory_usage(out int bytes));
            return bytes;
        }

        public int GetNumberOfParasolidPartsInSession()
        {
            PkUtil.CheckForError(PK.SESSION_ask_parts(out int[] parts));
            return parts.Length;
        }

        /// <summary>
        /// True for a body; false for assemblies and anything else.
        /// </summary>
        public bool IsPart(int inEntityId)
        {
            return PK.ENTITY_ask_class(inEntityId, out PkClass cls) == PK.NoErrors && cls == PkClass.Body;
        }

        private void CollectBodies(int inAssembly, List<int> bodies, HashSet<int> seen)
        {
            foreach (int instance in CPkAssemblyLib.GetInstanceIds(inAssembly))
            {
                int entity = CPkInstanceLib.GetInstancedEntityId(instance);
                if (!seen.Add(entity))
                {
                    continue;
                }

                if (IsPart(entity))
                {
                    bodies.Add(entity);
                }
                else
                {
                    CollectBodies(entity, bodies, seen);
                }
            }
        }

        /// <summary>
        /// Removes the instances of unwanted parts from the assembly tree and deletes those parts.
        /// </summary>
        private void RemoveUnwantedParts(int inAssembly, ImportOptions inImportOptions)
        {
            foreach (int instance in CPkAssemblyLib.GetInstanceIds(inAssembly))
            {
                int entity = CPkInstanceLib.GetInstancedEntityId(instance);
                if (!IsPart(entity))
                {
                    RemoveUnwantedParts(entity, inImportOptions);
                }
                else if (FilterUnwantedParts(new ArrayList { entity }, inImportOptions).Count == 0)
                {
                    DeleteParasolidEntity(instance);
                    if (!PartStillInstanced(entity))
                    {
                        DeleteParasolidEntity(entity);
                    }
                }
            }
        }

        private static bool PartStillInstanced(int inPart)
        {
            PK.SESSION_ask_parts(out int[] entities);
            foreach (int entity in entities)
            {
                if (PK.ENTITY_ask_class(entity, out PkClass cls) == PK.NoErrors && cls == PkClass.Assembly)
                {
                    foreach (int instance in CPkAssemblyLib.GetInstanceIds(entity))
                    {
                        if (CPkInstanceLib.GetInstancedEntityId(instance) == inPart)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
