/*
 * Turns a file loaded by the geometry kernel into the owner document's assemblies, instances and
 * parts. ImportInteropFile hands off to ImportBrepFromFile. That method loads the file into a
 * kernel root assembly and lets PopulateDag build a document object for each kernel assembly,
 * instance and part. It then moves wire-only parts into supplemental curve geometry and releases
 * the kernel root. Three parallel lists, cleared at the start of each import, record which kernel
 * id and kernel object each document object came from; PopulateDag fills them, and the wiring and
 * promotion steps look objects up in them.
 */
namespace Selmevex.Core.Component.Cad.Implementation.FormatUtility
{
#region Usings

using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections;
using System.Collections.Generic;

#endregion Usings

/// <summary>
/// Imports a file through the geometry kernel.
/// This is used to import/translate a file into our CadDocument based classes, that can be rendered.
/// </summary>
public class PsImport
{
    #region Private Members

    /// <summary>
    /// Handle for the KernelFactory.
    /// </summary>
    private readonly IKernelFactory kernelFactory;

    /// <summary>
    /// The ParaSolid Kernel object.
    /// </summary>
    private readonly ICadKernel kernel;

    /// <summary>
    /// The document objects of the map, by index.
    /// </summary>
    private readonly ArrayList mapAgObj = new ArrayList();

    /// <summary>
    /// The kernel ids of the map, by index.
    /// </summary>
    private readonly ArrayList mapPkId = new ArrayList();

    /// <summary>
    /// The kernel objects of the map, by index.
    /// </summary>
    private readonly ArrayList mapPkObj = new ArrayList();

    /// <summary>
    /// The owner Cad Document this import is populating.
    /// </summary>
    private readonly ICadDocument ownerCadDoc;

    #endregion Private Members

    /// <summary>
    /// Initializes a new instance of the <see cref="PsImport"/> class.
    /// Import constructor.
    /// </summary>
    /// <param name="inOwnerDoc">The in owner document.</param>
    /// <param name="inKernel">The specified K.</param>
    public PsImport(ICadDocument inOwnerDoc, ICadKernel inKernel)
    {
        this.ownerCadDoc = inOwnerDoc;
        this.kernel = inKernel;
        // The factory comes from the kernel and is null when no kernel is given; PopulateDag uses
        // it to wrap every kernel id it reads.
        this.kernelFactory = inKernel?.GetFactory();
    }

    #region Public Functions

    /// <summary>
    /// Gets the product.
    /// </summary>
    /// <returns><see cref="ICadProduct"/>.</returns>
    private ICadProduct GetProduct()
    {
        return this.ownerCadDoc.GetProduct();
    }

    /// <summary>
    /// Import a known format file through our ParaSolid kernel.
    /// </summary>
    /// <param name="inCadFilePath">The in cad file path.</param>
    /// <param name="inTranslator">The in translator.</param>
    /// <param name="inImportOptions">The in import options.</param>
    /// <returns><see cref="IOutputArgs" />.</returns>
    public IOutputArgs ImportInteropFile(string inCadFilePath, EInteropFormats inTranslator, ImportOptions inImportOptions)
    {
        IOutputArgs args = this.ImportBrepFromFile(inCadFilePath, inTranslator, inImportOptions);
        return args;
    }

    #endregion Public Functions

    #region Private Functions

    /// <summary>
    /// Imports the brep. Cad Files stored maintaining precise geometry.
    /// </summary>
    /// <param name="cadFile">The cad file.</param>
    /// <param name="inTranslator">The in translator.</param>
    /// <param name="inImportOptions">The in import options.</param>
    /// <returns><see cref="IOutputArgs" />.</returns>
    private IOutputArgs ImportBrepFromFile(string cadFile, EInteropFormats inTranslator, ImportOptions inImportOptions)
    {
        // This couples between the MapPk2Ag buld and the ImportInteropFile entry point.
        this.MapPk2AgClear();

        Console.WriteLine("  ... reading file: {0}", cadFile);

        // This writes into the caller's options, so wireframes are skipped at load exactly when no
        // supplemental geometry is wanted; the same scope test gates promotion later.
        inImportOptions.IgnoreWireframes = inImportOptions.ImportSupplementalGeometryScope == EScope.kScopeNone;
        IKernelAssembly inRootKernelAssembly = null;
        // This is created before the load so the catch block has an object to mark as failed; when
        // LoadFile returns normally, its result replaces this one.
        IOutputArgs inOutputArgs = new CoreOutputArgs();

        try
        {
            inOutputArgs = this.kernel.LoadFile(cadFile, inTranslator, inImportOptions, out inRootKernelAssembly);
        }
        catch (Exception ex)
        {
            // Write and quit...
            LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", "Exception during Kernel.LoadFile(): " + ex?.ToString());

            // A load failure is reported through the returned args rather than rethrown, so
            // callers must check Success.
            inOutputArgs.Success = false;
            inOutputArgs.ErrorMessage = ex.ToString();
        }

        if (!inOutputArgs.Success)
        {
            return inOutputArgs;
        }

        ICadAssembly cadAssembly = null;

        // An existing root assembly is handed to PopulateDag, which then appends the file's
        // top-level instances to it instead of creating a new root.
        if (this.ownerCadDoc != null && this.ownerCadDoc.GetProduct().RootAssembly != null)
        {
            cadAssembly = this.ownerCadDoc.GetProduct().RootAssembly;
        }

        ICadAssembly returnedAssembly = this.PopulateDag(inRootKernelAssembly, ref cadAssembly, inImportOptions);

        if (cadAssembly == null && returnedAssembly != null)
        {
            this.GetProduct().RootAssembly = returnedAssembly;
        }

        // This runs after PopulateDag because it walks the finished tree and looks parts up in the
        // maps PopulateDag filled.
        this.PromoteWireCurvePartsToSupplementalGeometry(this.GetProduct().RootAssembly, inImportOptions);

        if (inRootKernelAssembly != null)
        {
            // The kernel root is released last, after every step that reads kernel objects has
            // finished.
            this.kernel.DeleteRootAssembly(inRootKernelAssembly);
        }

        return inOutputArgs;
    }

    /// <summary>
    /// Promotion is skipped entirely when the scope asks for no supplemental geometry.
    /// </summary>
    private void PromoteWireCurvePartsToSupplementalGeometry(ICadAssembly assembly, ImportOptions importOptions)
    {
        if (importOptions.ImportSupplementalGeometryScope == EScope.kScopeNone)
        {
            return;
        }

        PromoteWireCurvePartsToSupplementalGeometryRecurse(assembly, importOptions, 0);
    }

    private void PromoteWireCurvePartsToSupplementalGeometryRecurse(ICadAssembly assembly, ImportOptions importOptions, int level)
    {
        // The loop iterates a copy because RemoveInstance below changes the assembly's own
        // instance collection during the loop.
        List<ICadInstance> instances = new List<ICadInstance>(assembly.Instances);
        foreach (ICadInstance cadInstance in instances)
        {
            // Only parts with no faces are candidates; every other instance falls through to the
            // assembly check, so recursion happens only through sub-assemblies.
            if (cadInstance.ReferencedPart != null && cadInstance.ReferencedPart.CurrentFaceCount == 0)
            {
                ICadPart cadPart = cadInstance.ReferencedPart;
                // This throws if the part was not recorded in the maps during PopulateDag; wire
                // parts were left alive in the kernel there so this object is still usable.
                IKernelPart kernelPart = this.MapLookupKernelPart(cadPart);

                if (!kernelPart.IsWire())
                {
                    continue;
                }

                // The wire instance and its part leave the document in every scope that reaches
                // here; the next condition only decides whether its curve comes back as geometry.
                assembly.RemoveInstance(cadInstance);
                this.GetProduct().RemoveInstance(cadInstance);
                this.GetProduct().RemovePart(cadInstance.ReferencedPart);

                // Level counts nesting from the root at 0. With kScopeSelf, only wires at levels 0
                // and 1 come back; a wire two assemblies down is dropped. With
                // kScopeOwningComponent, wires come back at any depth.
                if (importOptions.ImportSupplementalGeometryScope == EScope.kScopeOwningComponent ||
                    (importOptions.ImportSupplementalGeometryScope == EScope.kScopeSelf && level < 2))
                {
                    // The instance that carried the placement is gone, so its transform is baked
                    // into the kernel geometry before the brep and polyline are taken from it.
                    kernelPart.ApplyTransform(cadInstance.Transform);

                    ICadSupplementalGeometry cadSupplementalGeometry = assembly.CreateCadGeometry(null, SupplementalGeometryType.kBrepCurve);
                    cadSupplementalGeometry.PublishedName = cadSupplementalGeometry.Name = cadPart.Name;

                    byte[] brepData = kernelPart.GetBrepData(out var brepLength);
                    IPrimitives tessellation = kernelPart.TessellateAsPolyline();
                    cadSupplementalGeometry.CreateBrepCurveData(brepData, (Primitives)tessellation);
                    assembly.AddGeometry(cadSupplementalGeometry);
                }
            }
            else if (cadInstance.ReferencedAssembly != null)
            {
                this.PromoteWireCurvePartsToSupplementalGeometryRecurse(cadInstance.ReferencedAssembly, importOptions, level + 1);
            }
        }
    }

    /// <summary>
    /// Creates document objects in passes: assemblies, then instances, then parts, each mapped by
    /// kernel id. Only afterwards does it wire instances into assemblies and point instances at
    /// what they reference, since those links need both ends mapped.
    /// </summary>
    private ICadAssembly PopulateDag(IKernelAssembly inRootPkAssembly, ref ICadAssembly inoutCadDocRootAssembly, ImportOptions inImportOptions)
    {
        // Keyed by assembly id, this holds each assembly's kernel instances, captured before the
        // kernel entities are deleted; the ContainsKey checks keep the first list if an id
        // repeats.
        Hashtable ht = new Hashtable(); // new array for instances

        if (inoutCadDocRootAssembly == null)
        {
            this.GetProduct().CreateRootAssembly();
            // The root kernel id is mapped only when a new root is created here; with an existing
            // root it stays unmapped, which is why the later root branch adds instances directly.
            this.MapPk2AgAdd(inRootPkAssembly.AssemblyId, this.GetProduct().RootAssembly, inRootPkAssembly);
        }

        if (!ht.ContainsKey(inRootPkAssembly.AssemblyId))
        {
            ht.Add(inRootPkAssembly.AssemblyId, inRootPkAssembly.GetInstances());
        }

        ArrayList asmIds = inRootPkAssembly.GetAllAssemblyIds();
        foreach (int i in asmIds)
        {
            IKernelAssembly subAssembly = this.kernelFactory.CreateKernelAssembly(this.kernel, new KernelId(i));

            ICadAssembly tempCadAssembly = this.GetProduct().CreateCadAssembly();
            PsUtility.TransferAssemblyAttributes(subAssembly, tempCadAssembly);

            this.MapPk2AgAdd(subAssembly.AssemblyId, tempCadAssembly, subAssembly);

            if (!ht.ContainsKey(i))
            {
                ht.Add(i, subAssembly.GetInstances());
            }
        }

        ArrayList partIds = inRootPkAssembly.GetAllPartIds();

        ////
        // FYI - it appears we have to iterate through the assembly instances first.
        System.Collections.ArrayList instanceIds = inRootPkAssembly.GetAllAssemblyInstanceIds();
        Hashtable entityIdHash = new Hashtable();

        foreach (int i in instanceIds)
        {
            IKernelInstance inKernelInstance = this.kernelFactory.CreateKernelInstance(this.kernel, new KernelId(i));

            ICadInstance outDocInstance = this.GetProduct().CreateCadInstance();
            PsUtility.TransferInstanceAttributes(inKernelInstance, outDocInstance);
            this.MapPk2AgAdd(inKernelInstance.InstanceId, outDocInstance, inKernelInstance);

            if (!entityIdHash.ContainsKey(i))
            {
                // The referenced entity id is saved now because the kernel instance is deleted on
                // the next line, before the entity it points at has been mapped.
                entityIdHash.Add(i, inKernelInstance.GetInstancedEntityId());
            }

            this.kernel.DeleteEntity(i);
        }

        ////
        // Delete after everything possible is read.
        foreach (int i in asmIds)
        {
            this.kernel.DeleteEntity(i);
        }

        foreach (int i in partIds)
        {
            IKernelPart inKernelPart = this.kernelFactory.CreateKernelPart(this.kernel, new KernelId(i));
            ICadPart outCadPart = this.GetProduct().CreateCadPart();

            try
            {
                // Build our part geometry.
                PsUtility.TransferPartGeometry(inKernelPart, outCadPart, inImportOptions);
            }
            catch (Exception ex)
            {
                // The failed part is still mapped below, so instances referencing it can resolve;
                // the helper tidies the kernel session and quarantines the part if it has no mesh.
                PsUtility.TidySessionAndQuarantinePart(outCadPart, ex, this.kernel);
            }

            // IkernelPart->CadPart
            this.MapPk2AgAdd(inKernelPart.BrepId, outCadPart, inKernelPart);

            if (!inKernelPart.IsWire())
            {
                // If it is a wire, keep it around for instance resolution later..
                // Otherwise remove it from memory.
                this.kernel.DeleteEntity(i);
            }
        }

        ////
        // Build the assemblies
        List<IKernelInstance> assemblyInstances = (List<IKernelInstance>)ht[inRootPkAssembly.AssemblyId];
        // With a new root, its instances are wired through the map like any sub-assembly; with an
        // existing root, they are appended to it directly.
        if (inoutCadDocRootAssembly == null)
        {
            if (assemblyInstances != null)
            {
                this.WireUpAssembly(inRootPkAssembly.AssemblyId, assemblyInstances);
            }
        }
        else
        {
            if (assemblyInstances != null)
            {
                foreach (IKernelInstance instance in assemblyInstances)
                {
                    inoutCadDocRootAssembly.AddInstance(this.MapAgLookup(instance.InstanceId) as ICadInstance);
                }
            }
        }

        foreach (int i in asmIds)
        {
            List<IKernelInstance> docAssemblyInstances = (List<IKernelInstance>)ht[i];
            if (docAssemblyInstances != null)
            {
                this.WireUpAssembly(i, docAssemblyInstances);
            }
        }

        foreach (int i in instanceIds)
        {
            // The guard when saving guarantees an entry for every instance id, so this unboxing
            // finds a value.
            int entityId = (int)entityIdHash[i];

            this.WireUpInstance(i, entityId);
        }

        entityIdHash.Clear();
        ht.Clear();

        return null;
    }

    private void MapPk2AgAdd(int inPkId, ICadDagBase inAgObject, object inKernelObject)
    {
        // Ids, document objects and kernel objects are appended together so one index links all
        // three; nothing is removed until MapPk2AgClear.
        this.mapPkId.Add(inPkId);
        this.mapAgObj.Add(inAgObject);
        this.mapPkObj.Add(inKernelObject);
    }

    private ICadDagBase MapAgLookup(int inPkId)
    {
        // ArrayList.IndexOf compares boxed ints with Equals, so equal values match, and a repeated
        // id returns its first entry.
        int index = this.mapPkId.IndexOf(inPkId);
        if (index == -1)
        {
            throw new Exception("MapPk2Ag lookup failure");
        }

        return this.mapAgObj[index] as ICadDagBase;
    }

    private IKernelPart MapLookupKernelPart(ICadPart cadPart)
    {
        // This searches the document-object list, so the part passed in must be the object added
        // during PopulateDag.
        int index = this.mapAgObj.IndexOf(cadPart);
        if (index == -1)
        {
            throw new Exception("MapLookupKernelPart lookup failure");
        }

        return this.mapPkObj[index] as IKernelPart;
    }

    private void MapPk2AgClear()
    {
        // Clearing all three together keeps their indexes aligned, and doing it at each import
        // start means lookups see only the current file.
        this.mapAgObj.Clear();
        this.mapPkId.Clear();
        this.mapPkObj.Clear();
    }

    /// <summary>
    /// Both instance & component level assemblies.
    /// </summary>
    private void WireUpAssembly(int inAssemblyId, IEnumerable<IKernelInstance> inComponents)
    {
        // Both the assembly and each of its instances must already be mapped, or MapAgLookup
        // throws.
        ICadAssembly docAssembly = this.MapAgLookup(inAssemblyId) as ICadAssembly;

        foreach (IKernelInstance component in inComponents)
        {
            docAssembly.AddInstance(this.MapAgLookup(component.InstanceId) as ICadInstance);
        }

        // This is called once, after every instance of this assembly has been added.
        docAssembly.SaveOriginalInstances();
    }

    private void WireUpInstance(int inInstanceId, int inInstancedEntityId)
    {
        ICadInstance docInstance = this.MapAgLookup(inInstanceId) as ICadInstance;
        // The entity id may name an assembly or a part; if the mapped object is not a component,
        // the cast yields null and the instance keeps no reference.
        ICadDagComponent docComponent = this.MapAgLookup(inInstancedEntityId) as ICadDagComponent;

        if (docComponent != null)
        {
            docInstance.ReferencedEntity = docComponent;
        }
    }

    #endregion Private Functions
}
}
