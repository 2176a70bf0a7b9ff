/*
 * Wraps one static Parasolid model object, s_PkModel, behind the ICadKernel interface, so every
 * Kernel instance in the application domain drives the same session.
 * GetSingletonCadKernelCreateIfNeeded either creates the kernel held by the toolkit factory or
 * restarts it. The startup, shutdown and restart methods create, replace or null that shared
 * model, and IsKernelStopped reports whether it is null. Loading, saving, part listing, deletion
 * and memory queries forward to the shared model and wrap the integer ids it returns in
 * KernelAssembly or KernelPart objects. Most of these dereference s_PkModel directly, so the
 * kernel must be started before they are called.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Selmevex.Core.Component.Cad.Parasolid;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    /// <summary>
    /// Implementation of the interface 'ICadKernel' for use with the Parasolid CAD kernel.
    /// </summary>
    public class Kernel : ICadKernel
    {
        // Singleton held per application domain, ie for web site, for desktop client for each service
        static CPkModel s_PkModel; // shared by all toolkit instances for the lifetime of the client
        
        /// <summary>
        /// Creates the factory-held kernel on first use, starting a session. If an earlier shutdown
        /// left the shared model null, it restarts that model instead. A running kernel is returned
        /// unchanged.
        /// </summary>
        public static ICadKernel GetSingletonCadKernelCreateIfNeeded()
        {
            if (CoreToolkitFactory.Instance.CadKernel == null)
            {
                CoreToolkitFactory.Instance.CadKernel = new Kernel( true /*first instance per client starts the session up*/);
            }

            else if (CoreToolkitFactory.Instance.CadKernel.IsKernelStopped())
            {
                CoreToolkitFactory.Instance.CadKernel.KernelStartup(true);
            }

            return CoreToolkitFactory.Instance.CadKernel;
        }

        public Kernel(bool inStartSession)
        {
            // If startup throws FileLoadException, the shared model is reset to null before
            // rethrowing. No half-built model stays shared, and the factory assignment in the
            // caller never happens, so the next request tries again.
            try
            {
                KernelStartup(inStartSession);
            }

            catch (FileLoadException)
            {
                s_PkModel = null;

                throw;
            }
        }

        public void KernelShutdown(bool inStartSession)
        {
            // Part data is cleared first because ClearAllPartData does nothing once s_PkModel is
            // null.
            Clear();

            // ShutDown is called only when inStartSession is true. With false the model reference
            // is simply dropped, and either way s_PkModel ends null.
            if (inStartSession && s_PkModel != null)
                s_PkModel.ShutDown();

            s_PkModel = null;
        }

        public bool IsKernelStopped()
        {
            return s_PkModel == null;
        }

        public void KernelStartup(bool inStartSession)
        {
            // With true, an existing model is kept and only a missing one is created.
            if (inStartSession)
            {
                if (s_PkModel == null)
                    s_PkModel = new CPkModel( );
            }

            else
            {
                // With false, any existing model is discarded through KernelShutdown(false), which
                // clears part data without calling ShutDown. A fresh model then replaces it.
                if (s_PkModel != null) KernelShutdown(false);
                s_PkModel = new CPkModel();
            }
        }

        // could use in case of critical error within parasolid session which might corrupt the session for further operations
        public void KernelReStartup()
        {
            // Creates a model if none exists; otherwise the existing model restarts in place.
            if (s_PkModel == null) s_PkModel = new CPkModel();
            else s_PkModel.ReStartUp();
        }

        public bool SessionInterrupt()
        {
            // Short-circuits to false when no model exists.
            return s_PkModel != null && s_PkModel.SessionInterrupt();
        }

        // output params
        public IOutputArgs LoadFile(string          inFileName,
                                    EInteropFormats inFormat,
                                    ImportOptions inImportOptions,
                                    out IKernelAssembly   outRootAssembly)
        {
            // A missing path becomes a FileNotFoundException before the kernel is asked to read
            // anything.
            if (!File.Exists(inFileName))
            {
                throw new FileNotFoundException("File not found: " + inFileName);
            }

            // Zero means no root assembly; ReadCadFile fills this by reference.
            var rootAssembly = 0;
            var result       = s_PkModel.ReadCadFile( inFileName, inFormat, inImportOptions, ref rootAssembly);
            // A wrapper is built only when the read succeeded and gave a nonzero root id.
            // Otherwise outRootAssembly is null, but the result is still returned so the caller
            // can inspect it.
            if (result.Success && rootAssembly != 0)
            {
                outRootAssembly = new KernelAssembly( s_PkModel, new KernelId( rootAssembly));
                return result;
            }

            outRootAssembly = null;
            return result;
        }

        public int CombineDisjointBodiesInSamePart(ArrayList inPartIds)
        {
            return s_PkModel.CombineDisjointBodiesInSamePart( inPartIds);
        }

        // compared to Polymodel API we have a target kernel and atomic part and its transform
        public void CombineDisjointBodiesInComboPart(IKernelPart comboPart, Matrix4x4 atomicTransform, IKernelPart atomicPart)
        {
            CPkPartLib.CombineDisjointBodiesInComboPart(comboPart.BrepId, atomicTransform, atomicPart.BrepId);
        }

        public ArrayList FilterUnwantedParts(ArrayList inPartIds, ImportOptions importOptions)
        {
            return s_PkModel.FilterUnwantedParts( inPartIds, importOptions);
        }

        public void ApplyTransform(Matrix4x4 transform, IKernelPart kernelPart)
        {
            kernelPart.ApplyTransform(transform);
        }

        public IOutputArgs SaveFile(string              inFileName,
                                    EInteropFormats     inFormat,
                                    IKernelComponent    inRootComponent,
                                    ExportOptions  inExportOptions)
        {
            var result = s_PkModel.SaveCadFile(inRootComponent.Id, inFormat, inFileName, inExportOptions);

            // A successful kernel result is turned into a failure if no file exists at the path
            // afterwards.
            if (result.Success)
            {
                result.Success = File.Exists(inFileName);
            }
            return result;
        }

        public List<IKernelPart> GetAllParts(IKernelAssembly inRootAssembly)
        {
            var list = new List<IKernelPart>();
            // Every body id under the assembly gets a new KernelPart that shares the same model,
            // so each call returns fresh wrapper objects.
            var ids = s_PkModel.GetAllBodyIds(inRootAssembly.AssemblyId);
            
            foreach (var id in ids)
            {
                IKernelPart part       = new KernelPart(s_PkModel, new KernelId(id));
                list.Add( part);
            }

            return list;
        }

        public IKernelPart GetPartByName(string inName, IKernelAssembly inRootAssembly)
        {
            // Linear scan using exact, case-sensitive equality, which asks the kernel for each
            // part's name. The first match wins when names repeat, and null means none matched.
            var partList = GetAllParts(inRootAssembly);

            foreach (var part in partList)
            {
                if (part.GetName() == inName)
                {
                    return part;
                }
            }
            return null;
        }

        public void DeleteRootAssembly(IKernelAssembly inRootAssembly)
        {
            s_PkModel.DeleteRootAssembly(inRootAssembly.AssemblyId);
        }

        public void DeleteEntity(int inEntityId)
        {
            s_PkModel.DeleteParasolidEntity(inEntityId);
        }

        public void Clear()
        {
            ClearAllPartData();
        }

        /// <summary>
        /// Exposes the shared model directly; this is null after a shutdown.
        /// </summary>
        public CPkModel Lib => s_PkModel;

        private static void ClearAllPartData()
        {
            // The guard makes clearing a no-op when no model exists.
            if (s_PkModel != null)
                CPkPartLib.ClearAllPartData();

        }

        public IKernelFactory GetFactory()
        {
            // Returns a new factory on each call.
            return new KernelFactory();
        }

        // can call tidy now to release some memory if we need to repeatedly use the session each time regenerating a part
        public void SessionTidy()
        {
            s_PkModel.SessionTidy();
        }

        public int GetParasolidMemoryUsage()
        {
            return s_PkModel.GetParasolidMemoryUsage();
        }

        public int GetNumberOfParasolidPartsInSession()
        {
            return s_PkModel.GetNumberOfParasolidPartsInSession();
        }

    }
}
