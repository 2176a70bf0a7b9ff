/*
 * Converts between a JT hierarchy held by the JT toolkit and the product of a CAD document, in
 * both directions. Import sets the shared logger, starts the toolkit, clears the static PMI
 * lookups of JtPmi and has the toolkit read the file into a root node. A Reader then turns that
 * node into components, instances, attributes, PMI and views, and afterwards finishes the
 * attributes, node associations and views. Export has a Writer turn the root component into
 * toolkit nodes, depth first, and the toolkit then writes them to one file. Each direction calls
 * JtkEnvironment.Init before any toolkit use and Shutdown in a finally block afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selmevex.Core.CadUtilities.NX;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Reads and writes JT files through the JT toolkit: the assembly structure with instance
    /// transforms, part meshes with face colours, attributes, units, GD&amp;T (through
    /// <see cref="JtPmi"/>) and model views.
    /// </summary>
    public static unsafe class JtOpen
    {
        /// <summary>
        /// The logger of the read or write under way.
        /// </summary>
        public static ILogger logger = NullLogger.Instance;

        /// <summary>
        /// A node's id within its file, prefixed by the file's root id: "rootId/nodeId".
        /// </summary>
        public static string GetJtkId(JtkHierarchy* node)
        {
            // Invariant formatting keeps the id the same in every locale; a root id of 7 and a
            // node id of 12 give "7/12".
            return node->GetRootId().ToString(CultureInfo.InvariantCulture) + "/" + node->GetId().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The root id part of an id made by <see cref="GetJtkId"/>; empty when there is none.
        /// </summary>
        public static string GetRootIdFromEntityIdString(string entityId)
        {
            // A null id, an id with no slash and an id that starts with a slash all give "",
            // because slash is then -1 or 0; "7/12" gives "7".
            int slash = entityId == null ? -1 : entityId.IndexOf('/');
            return slash <= 0 ? "" : entityId.Substring(0, slash);
        }

        /// <summary>
        /// Reads the JT file into the document: under a new root assembly when the product has
        /// none, otherwise as a new instance under the existing root.
        /// </summary>
        public static IOutputArgs ImportJtFile(string fileName, JtImportOptions importOptions, ICadDocument cadDocument, int importActionId)
        {
            // The variable is only set when it is unset, so a value already given by the
            // environment is kept.
            if (Environment.GetEnvironmentVariable("JTDebugFileName") == null)
            {
                Environment.SetEnvironmentVariable("JTDebugFileName", "noDebugFile");
            }
            // The translation logger is the static logger for the whole read and is disposed when
            // the import ends; the finally block sets the null logger back first.
            using (var translationLogger = JtUtil.CreateTranslationLogger())
            {
                logger = translationLogger;
                // Init must come before the toolkit's import. The PMI lookups are static and are
                // filled during the read, so Reset clears what an earlier import left in them.
                JtkEnvironment.Init();
                JtPmi.Reset();
                try
                {
                    // A null root means the toolkit could not read the file; its message is logged
                    // and returned as the failure.
                    JtkHierarchy* root = JtkCADImporter.Import(fileName, out string errorMessage);
                    if (root == null)
                    {
                        logger.Log(LogLevel.Error, errorMessage);
                        return CoreOutputArgs.Fail(errorMessage);
                    }
                    var reader = new Reader(cadDocument, importOptions, importActionId);
                    return reader.Read(root);
                }
                finally
                {
                    // Runs on every path out of the try, including a failed read and an exception,
                    // so the toolkit is always shut down.
                    JtkEnvironment.Shutdown();
                    logger = NullLogger.Instance;
                }
            }
        }

        /// <summary>
        /// Writes the product (from its root component for export) to a monolithic JT file, in
        /// metres.
        /// </summary>
        public static IOutputArgs ExportJtFile(ICadDocument inCadDocument, ICadDocument proxyDocument, JtExportOptions exportOptions, string fileName, ProgressTracker progressTracker)
        {
            // Any type other than monolithic fails here, before the toolkit is started.
            if (exportOptions.ExportType != EJtExportType.Monolithic)
            {
                return CoreOutputArgs.Fail("JT export type " + exportOptions.ExportType + " is not supported; only monolithic JT files are written.");
            }
            ICadProduct product = inCadDocument.GetProduct();
            // The component chosen for export takes precedence; the root assembly is used only
            // when none is set.
            ICadDagComponent rootComponent = product.RootComponentForExport ?? product.RootAssembly;
            if (rootComponent == null)
            {
                return CoreOutputArgs.Fail("There is nothing to export: the document has no root assembly.");
            }
            JtkEnvironment.Init();
            try
            {
                // A Writer writes each component once, however many instances refer to it, so
                // NodeCount is the number of distinct components written.
                var writer = new Writer(exportOptions);
                JtkHierarchy* root = writer.Write(rootComponent);
                if (!JtkCADExporter.Export(root, fileName, out string errorMessage))
                {
                    return CoreOutputArgs.Fail("Could not write JT file '" + fileName + "': " + errorMessage);
                }
                logger.Log(LogLevel.Information, "Wrote " + writer.NodeCount + " components to " + fileName);
                return CoreOutputArgs.Succeed();
            }
            finally
            {
                JtkEnvironment.Shutdown();
            }
        }

        /// <summary>
        /// Metres per unit.
        /// </summary>
        private static double MetresPer(JtkUnits units)
        {
            // Gives the factor from a unit to metres; in millimetres a translation of 250 becomes
            // 0.25 m. Metres, unknown units and any unlisted unit all give 1.0.
            switch (units)
            {
                case JtkUnits.JtkMICROMETERS: return 1e-6;
                case JtkUnits.JtkMILLIMETERS: return 1e-3;
                case JtkUnits.JtkCENTIMETERS: return 1e-2;
                case JtkUnits.JtkDECIMETERS: return 1e-1;
                case JtkUnits.JtkKILOMETERS: return 1e3;
                case JtkUnits.JtkINCHES: return 0.0254;
                case JtkUnits.JtkFEET: return 0.3048;
                case JtkUnits.JtkYARDS: return 0.9144;
                case JtkUnits.JtkMILES: return 1609.344;
                case JtkUnits.JtkMILS: return 0.0000254;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Copies the 16 values row by row and scales only M41 to M43, the translation, by the
        /// factor; rotation and M44 stay as read. With values[12] = 100 and a scale of 1e-3, M41 is
        /// 0.1. A null array or one of the wrong length gives a new Matrix4x4 with nothing set.
        /// </summary>
        private static Matrix4x4 ToMatrix(double[] values, double scale)
        {
            var matrix = new Matrix4x4();
            if (values == null || values.Length != 16)
            {
                return matrix;
            }
            matrix.M11 = values[0]; matrix.M12 = values[1]; matrix.M13 = values[2]; matrix.M14 = values[3];
            matrix.M21 = values[4]; matrix.M22 = values[5]; matrix.M23 = values[6]; matrix.M24 = values[7];
            matrix.M31 = values[8]; matrix.M32 = values[9]; matrix.M33 = values[10]; matrix.M34 = values[11];
            matrix.M41 = values[12] * scale; matrix.M42 = values[13] * scale; matrix.M43 = values[14] * scale; matrix.M44 = values[15];
            return matrix;
        }

        /// <summary>
        /// Flattens in the same row order as ToMatrix, with no scaling: imported translations were
        /// scaled to metres, and the writer marks every node as metres.
        /// </summary>
        private static double[] FromMatrix(Matrix4x4 m)
        {
            return new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
        }

        /// <summary>
        /// A null vector gives the fallback array, so a view always has three values for each
        /// camera vector.
        /// </summary>
        private static double[] ToArray(Vector3d v, double[] fallback)
        {
            return v == null ? fallback : new[] { v.X, v.Y, v.Z };
        }

        /// <summary>
        /// Null or anything other than three values gives null, and callers then keep the view's
        /// existing value through ??.
        /// </summary>
        private static Vector3d ToVector(double[] values)
        {
            return values == null || values.Length != 3 ? null : new Vector3d(values[0], values[1], values[2]);
        }

        /// <summary>
        /// One read of a JT hierarchy into a document.
        /// </summary>
        private sealed class Reader
        {
            /// <summary>
            /// The document that parts are imported into; the product below receives the
            /// components, instances and views.
            /// </summary>
            private readonly ICadDocument cadDocument;
            private readonly ICadProduct product;
            private readonly JtImportOptions importOptions;
            private readonly int actionId;
            private readonly ViewInfo viewInfo = new ViewInfo();
            private readonly GdtInfo gdtInfo = new GdtInfo();
            /// <summary>
            /// Maps a JT node id to the component made from it, so an instanced node is read only
            /// once. Its count is the component count in the log.
            /// </summary>
            private readonly Dictionary<int, ICadDagComponent> componentsByNodeId = new Dictionary<int, ICadDagComponent>();
            /// <summary>
            /// Entities whose imported attributes must be finished once the whole tree has been
            /// read.
            /// </summary>
            private readonly List<ICadEntity> entitiesWithAttributes = new List<ICadEntity>();
            /// <summary>
            /// The first error met during the walk. Later errors do not replace it, because each
            /// assignment uses ??.
            /// </summary>
            private IOutputArgs failure;

            internal Reader(ICadDocument cadDocument, JtImportOptions importOptions, int actionId)
            {
                this.cadDocument = cadDocument;
                this.product = cadDocument.GetProduct();
                this.importOptions = importOptions;
                this.actionId = actionId;
            }

            internal IOutputArgs Read(JtkHierarchy* root)
            {
                // The root's units set the starting scale. ReadComponent changes JtUtil.unitScale
                // for a node with its own units and restores it afterwards.
                JtUtil.rootUnitScale = MetresPer(((JtkUnitHierarchy*)root)->GetUnits());
                JtUtil.unitScale = JtUtil.rootUnitScale;
                ICadAssembly rootAssembly = product.RootAssembly;
                // An empty product gets a new root assembly.
                bool newRoot = rootAssembly == null;
                if (newRoot)
                {
                    rootAssembly = product.CreateRootAssembly();
                }
                // Only when that root is new and the file's root is an assembly does the file's
                // root fill it directly. In every other case, including a file whose root is a
                // part, the file's root becomes a component placed under the root assembly by one
                // new instance.
                if (newRoot && root->GetTypeID() == JtkEntity.TypeID.JtkASSEMBLY)
                {
                    ReadAssembly(root, rootAssembly, true);
                }
                else
                {
                    ICadDagComponent component = ReadComponent(root, true);
                    if (component == null)
                    {
                        // ReadComponent has recorded why the root could not be read.
                        return failure;
                    }
                    ICadInstance instance = product.CreateCadInstance();
                    instance.Name = component.Name;
                    instance.ReferencedEntity = component;
                    // unitScale is back at the root scale here, because ReadComponent restored it
                    // in its finally block.
                    instance.SetTransform(ToMatrix(root->GetTransform(), JtUtil.unitScale));
                    rootAssembly.AddInstance(instance);
                }
                // A child that failed was skipped during the walk but recorded, so the read fails
                // here before any attributes are finished.
                if (failure != null)
                {
                    return failure;
                }
                // Attributes are finished only after every entity has been read, in the order the
                // entities were collected.
                foreach (ICadEntity entity in entitiesWithAttributes)
                {
                    entity.FinishAttributeImport(actionId, importOptions.SuppressedAttributeNamesList, false);
                }
                // Node associations, views and the optional merge run only after a complete read,
                // views after all PMI exist.
                JtUtil.SetupNodeAssociations(root);
                ApplyViews();
                if (importOptions.NXAdvancedMergeBodies)
                {
                    JtUtil.MergeWrappedAssemblies(actionId, product, importOptions);
                }
                logger.Log(LogLevel.Information, "Read " + componentsByNodeId.Count + " components, " + JtPmi.pmiIdToCadDocGdtMap.Count + " PMI and " + viewInfo.viewDictionary.Count + " views");
                return CoreOutputArgs.Succeed();
            }

            /// <summary>
            /// The component of an assembly or part node, read once however often it is instanced.
            /// </summary>
            private ICadDagComponent ReadComponent(JtkHierarchy* node, bool topLevel)
            {
                // A node that was read before returns the same component, so every instance of it
                // shares one definition.
                if (componentsByNodeId.TryGetValue(node->GetId(), out ICadDagComponent known))
                {
                    return known;
                }
                // Saves the enclosing scale. A node with known units uses its own, and a node with
                // unknown units keeps its parent's. For an inch part inside a millimetre assembly,
                // the part reads at 0.0254 and the scale is 1e-3 again afterwards.
                double outerScale = JtUtil.unitScale;
                JtkUnits units = ((JtkUnitHierarchy*)node)->GetUnits();
                if (units != JtkUnits.JtkUNKNOWN)
                {
                    JtUtil.unitScale = MetresPer(units);
                }
                try
                {
                    if (node->GetTypeID() == JtkEntity.TypeID.JtkASSEMBLY)
                    {
                        ICadAssembly assembly = product.CreateCadAssembly();
                        ReadAssembly(node, assembly, topLevel);
                        return assembly;
                    }
                    if (node->GetTypeID() == JtkEntity.TypeID.JtkPART)
                    {
                        ICadPart part = null;
                        // The part's geometry is imported at the current scale. On failure the
                        // first error is kept, and null makes the parent skip this instance.
                        IOutputArgs result = JtUtil.ImportJtPart((JtkPart*)node, JtUtil.unitScale, importOptions, null, cadDocument, &part, actionId);
                        if (!result.Success)
                        {
                            failure = failure ?? result;
                            return null;
                        }
                        // ReadComponentData runs ImportPmi, which fills the association list that
                        // AssociatePartFaces looks up; with no list, AssociatePartFaces does
                        // nothing.
                        ReadComponentData(node, part, topLevel);
                        JtPmi.AssociatePartFaces((JtkPart*)node, part);
                        return part;
                    }
                    // Any node type other than an assembly or a part fails the read.
                    failure = failure ?? CoreOutputArgs.Fail("JT node '" + node->GetName() + "' of type " + node->GetTypeID() + " is not an assembly or part.");
                    return null;
                }
                finally
                {
                    // Restored on every exit, including the early returns and exceptions above.
                    JtUtil.unitScale = outerScale;
                }
            }

            private void ReadAssembly(JtkHierarchy* node, ICadAssembly assembly, bool topLevel)
            {
                assembly.Name = node->GetName();
                assembly.PublishedName = node->GetName();
                assembly.ActionId = actionId;
                // The assembly is registered and its own data read before its children.
                ReadComponentData(node, assembly, topLevel);
                JtkAssembly* jtAssembly = (JtkAssembly*)node;
                for (int i = 0; i < jtAssembly->NumChildren(); i++)
                {
                    JtkHierarchy* child = jtAssembly->GetChild(i);
                    // An instance node is read through the node it refers to; any other child is
                    // read directly.
                    JtkHierarchy* original = child->GetTypeID() == JtkEntity.TypeID.JtkINSTANCE ? ((JtkInstance*)child)->GetOriginal() : child;
                    ICadDagComponent component = ReadComponent(original, false);
                    if (component == null)
                    {
                        continue;
                    }
                    ICadInstance instance = product.CreateCadInstance();
                    // The instance takes the name of the child node, which is the original's own
                    // name when the child is not an instance node.
                    instance.Name = child->GetName();
                    instance.PublishedName = child->GetName();
                    instance.ReferencedEntity = component;
                    // The child's transform is scaled by this assembly's scale, which
                    // ReadComponent restored after reading the child.
                    instance.SetTransform(ToMatrix(child->GetTransform(), JtUtil.unitScale));
                    assembly.AddInstance(instance);
                    // Properties are read only for real instance nodes. topLevel is the assembly's
                    // flag, so with TopLevel scope only the root assembly's direct instances get
                    // them.
                    if (child != original && InScope(importOptions.ImportAttributesScope, topLevel))
                    {
                        ReadInstanceProperties(child, instance);
                    }
                }
            }

            /// <summary>
            /// The properties of an instance node as the instance's imported attributes. From an
            /// NX client, the component id ("CADID") is a number, as the NX import reads it.
            /// </summary>
            private void ReadInstanceProperties(JtkHierarchy* node, ICadInstance instance)
            {
                foreach (var property in node->GetProperties())
                {
                    object value = property.Value;
                    // NumberStyles.None accepts digits only: "42" becomes the uint 42, while "-1",
                    // " 42" and values above uint.MaxValue stay strings.
                    if (importOptions.ClientFormatType == EClientFormatType.NX && property.Key == "CADID"
                        && uint.TryParse(property.Value, NumberStyles.None, CultureInfo.InvariantCulture, out uint cadId))
                    {
                        value = cadId;
                    }

                    instance.AddImportedAttributeValue(property.Key, value);
                }

                // Queued so that Read finishes its attributes after the walk.
                entitiesWithAttributes.Add(instance);
            }

            /// <summary>
            /// Units, attributes, PMI and views of an assembly or part node, each within the scope
            /// the options give (top level: the file's root node only).
            /// </summary>
            private void ReadComponentData(JtkHierarchy* node, ICadDagComponent component, bool topLevel)
            {
                // Uses the indexer, so registering a node id again overwrites the earlier entry
                // instead of throwing.
                componentsByNodeId[node->GetId()] = component;
                gdtInfo.AddJtNode(component.Id, node);
                // TopLevel scope covers only the file's root node, All covers every node, and any
                // other value covers none.
                if (InScope(importOptions.ImportAttributesScope, topLevel))
                {
                    // The node's original units are kept as an attribute along with its
                    // properties.
                    JtUtil.AddOriginalUnitsAttribute(component, ((JtkUnitHierarchy*)node)->GetUnits());
                    foreach (var property in node->GetProperties())
                    {
                        component.AddImportedAttributeValue(property.Key, property.Value);
                    }
                    entitiesWithAttributes.Add(component);
                }
                if (InScope(importOptions.ImportPmiScope, topLevel))
                {
                    JtPmi.ImportPmi(node, component, actionId, viewInfo, gdtInfo);
                }
                // Views are read for every node, whatever the scopes.
                ReadViews((JtkUnitHierarchy*)node, component);
            }

            /// <summary>
            /// All always gives true, TopLevel gives true only for the top level, and any other
            /// scope gives false.
            /// </summary>
            private static bool InScope(EScope scope, bool topLevel)
            {
                return scope == EScope.All || (scope == EScope.TopLevel && topLevel);
            }

            private void ReadViews(JtkUnitHierarchy* node, ICadDagComponent component)
            {
                // Maps the node's PMI ids to their type codes; ToDictionary rejects duplicate
                // keys, so PMI ids must be unique within a node.
                var pmiTypes = node->GetPMIEntities().ToDictionary(p => p.Id, p => p.PmiType);
                foreach (JtkPMIModelView modelView in node->GetModelViews())
                {
                    // Every imported view is created shaded and belongs to the component.
                    INamedView view = product.CreateNamedView(modelView.Name, RenderMode.Shaded, actionId, component);
                    view.PublishedName = modelView.Name;
                    // A camera vector without exactly three values leaves the view's default in
                    // place.
                    view.Position = ToVector(modelView.Eye) ?? view.Position;
                    view.ViewDirection = ToVector(modelView.Direction) ?? view.ViewDirection;
                    view.UpVector = ToVector(modelView.Up) ?? view.UpVector;
                    component.AddView(view);
                    viewInfo.AddView(component.Id, node, modelView.Id, view);
                    foreach (int pmiId in modelView.VisiblePmiIds)
                    {
                        // A PMI id the node does not define is recorded with type -1.
                        int pmiType = pmiTypes.TryGetValue(pmiId, out int type) ? type : -1;
                        // The id is stored as an invariant string; ApplyViews parses it back.
                        viewInfo.AddViewGdtId(node, modelView.Id, pmiType, pmiId.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }

            /// <summary>
            /// Shows each view's GD&amp;T in it, turned to face the view's camera.
            /// </summary>
            private void ApplyViews()
            {
                foreach (var entry in viewInfo.viewDictionary)
                {
                    ViewInstance viewInstance = entry.Value;
                    // gdtIds and gdtTypes are parallel lists, read at the same index k.
                    for (int k = 0; k < viewInstance.gdtIds.Count; k++)
                    {
                        // Ids that do not parse as integers are skipped.
                        if (!int.TryParse(viewInstance.gdtIds[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pmiId))
                        {
                            continue;
                        }
                        // Looks up the annotation by the key JtUtil.PmiKey builds from the type,
                        // the entry's componentId and the PMI id.
                        ICadGdtAnnotation gdt = viewInfo.FindPmiAnnotationById(JtUtil.PmiKey(viewInstance.gdtTypes[k], entry.Key.componentId, pmiId));
                        if (gdt == null)
                        {
                            // A view that refers to an unread PMI entity keeps its other
                            // annotations; this one is only logged.
                            logger.Log(LogLevel.Warning, "View " + viewInstance.view.Name + " shows PMI " + pmiId + ", which was not read");
                            continue;
                        }
                        // The annotation is shown in the view first, and then turned to face its
                        // camera.
                        viewInfo.ViewAddEntityToShow(viewInstance.view, gdt.TemporaryFingerprint);
                        JtViewUtil.OrientGdtForView(gdt, viewInstance.view);
                    }
                }
            }
        }

        /// <summary>
        /// One write of a product into a JT hierarchy.
        /// </summary>
        private sealed class Writer
        {
            private readonly JtExportOptions exportOptions;
            /// <summary>
            /// Pointer types cannot be generic type arguments, so nodes are kept as IntPtr and cast
            /// back when reused.
            /// </summary>
            private readonly Dictionary<int, IntPtr> nodesByComponentId = new Dictionary<int, IntPtr>();
            /// <summary>
            /// Shared by every node written, so MakeUniqueNodeName can count names across the whole
            /// export.
            /// </summary>
            private readonly Dictionary<string, int> nameCounts = new Dictionary<string, int>();

            internal Writer(JtExportOptions exportOptions)
            {
                this.exportOptions = exportOptions;
            }

            internal int NodeCount => nodesByComponentId.Count;

            /// <summary>
            /// The node of a component, written once however often it is instanced.
            /// </summary>
            internal JtkHierarchy* Write(ICadDagComponent component)
            {
                // A component that is already written returns its node, so all its instances share
                // one original.
                if (nodesByComponentId.TryGetValue(component.Id, out IntPtr known))
                {
                    return (JtkHierarchy*)known;
                }
                string name = JtUtil.MakeUniqueNodeName(nameCounts, component, exportOptions);
                JtkHierarchy* node;
                if (component is ICadAssembly assembly)
                {
                    JtkAssembly* jtAssembly = JtkEntityFactory.CreateAssembly(name);
                    node = (JtkHierarchy*)jtAssembly;
                    // The node is registered before its children are written, so a later reference
                    // to this component while the children are written returns this node.
                    nodesByComponentId.Add(component.Id, (IntPtr)node);
                    // Deleted instances and instances with no referenced entity are left out.
                    foreach (ICadInstance instance in assembly.Instances.Where(i => !i.IsDeleted && i.ReferencedEntity != null))
                    {
                        JtkHierarchy* original = Write(instance.ReferencedEntity);
                        // ConcealNames gives empty names. Otherwise PublishedName is used, and
                        // Name only when PublishedName is null, not when it is empty.
                        string instanceName = exportOptions.ConcealNames ? "" : instance.PublishedName ?? instance.Name;
                        JtkInstance* jtInstance = JtkEntityFactory.CreateInstance(original, instanceName);
                        ((JtkHierarchy*)jtInstance)->SetTransform(FromMatrix(instance.Transform ?? new Matrix4x4()));
                        jtAssembly->AddChild((JtkHierarchy*)jtInstance);
                    }
                }
                else
                {
                    // Every component that is not an assembly must be a part; the cast throws for
                    // anything else.
                    ICadPart part = (ICadPart)component;
                    JtkPart* jtPart = JtkEntityFactory.CreatePart(name);
                    node = (JtkHierarchy*)jtPart;
                    nodesByComponentId.Add(component.Id, (IntPtr)node);
                    WriteMesh(part, jtPart);
                }
                ((JtkUnitHierarchy*)node)->SetUnits(JtkUnits.JtkMETERS);
                // Attributes, PMI and views follow the node's own content. WriteViews needs the
                // PMI ids that ExportPmi returns.
                WriteAttributes(component, node);
                Dictionary<string, int> pmiIds = JtPmi.ExportPmi(component, (JtkUnitHierarchy*)node);
                WriteViews(component, (JtkUnitHierarchy*)node, pmiIds);
                return node;
            }

            private void WriteMesh(ICadPart part, JtkPart* jtPart)
            {
                var mesh = part.GetMesh();
                // A part without a mesh is written as a part node with no tri-strip set.
                if (mesh == null)
                {
                    return;
                }
                var strips = new JtkTriStripSet();
                // Writes one vertex per entry in Vertex2PositionMap, with its position and normal
                // flattened at the same index; 3 vertices give 9 position floats and 9 normal
                // floats.
                for (int v = 0; v < mesh.Vertex2PositionMap.Count; v++)
                {
                    var position = mesh.PositionList[mesh.Vertex2PositionMap[v]];
                    strips.Positions.AddRange(new[] { position.x, position.y, position.z });
                    // A vertex with no normal mapping, or with an index outside NormalList, gets a
                    // default-constructed Coords3f.
                    int normalIndex = v < mesh.Vertex2NormalMap.Count ? mesh.Vertex2NormalMap[v] : -1;
                    var normal = normalIndex >= 0 && normalIndex < mesh.NormalList.Count ? mesh.NormalList[normalIndex] : new Selmevex.Core.Framework.Primitives.Mesh.Coords3f();
                    strips.Normals.AddRange(new[] { normal.x, normal.y, normal.z });
                }
                foreach (var face in mesh.TriStripFaceList)
                {
                    // The face keeps FacePid as its id; on import, AssociatePartFaces matches PMI
                    // references against the mesh faces' FacePid.
                    var jtFace = new JtkTriStripFace { FaceId = face.FacePid };
                    // ConcealColors leaves out every face colour, and a face with no colour gets
                    // none.
                    if (!exportOptions.ConcealColors)
                    {
                        Color4f color = JtUtil.GetFaceColor(part, face);
                        if (color != null)
                        {
                            jtFace.Color = new[] { color.R, color.G, color.B, color.A };
                        }
                    }
                    foreach (var strip in face.StripData)
                    {
                        // Each strip's vertex list is copied into its own array.
                        jtFace.Strips.Add(strip.vertexList.ToArray());
                    }
                    strips.Faces.Add(jtFace);
                }
                jtPart->SetTriStripSet(strips);
            }

            /// <summary>
            /// The component's imported attributes as string properties (also those of a document
            /// read from a .cgx, which keep no action id of the component's); suppressed ones have
            /// no value and are left out.
            /// </summary>
            private static void WriteAttributes(ICadDagComponent component, JtkHierarchy* node)
            {
                foreach (var attributeId in component.GetImportedAttributeIds())
                {
                    object value = component.GetImportedAttributeValue(attributeId);
                    // Attributes with a null value are skipped. The rest are written as invariant
                    // strings, so the uint 42 becomes "42" and 0.5 becomes "0.5" in any locale.
                    if (value != null)
                    {
                        node->AddProperty(attributeId.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                }
            }

            private static void WriteViews(ICadDagComponent component, JtkUnitHierarchy* node, Dictionary<string, int> pmiIds)
            {
                // Views are numbered 1, 2, 3 in order, and numbering starts again for each
                // component.
                int viewNumber = 0;
                foreach (INamedView view in component.Views.Where(v => !v.IsDeleted))
                {
                    // An empty PublishedName falls back to Name. Missing camera vectors get an eye
                    // of (0,0,1), a direction of (0,0,-1) and an up vector of (0,1,0).
                    var modelView = new JtkPMIModelView
                    {
                        Id = (++viewNumber).ToString(CultureInfo.InvariantCulture),
                        Name = string.IsNullOrEmpty(view.PublishedName) ? view.Name : view.PublishedName,
                        Eye = ToArray(view.Position, new double[] { 0, 0, 1 }),
                        Direction = ToArray(view.ViewDirection, new double[] { 0, 0, -1 }),
                        Up = ToArray(view.UpVector, new double[] { 0, 1, 0 }),
                    };
                    // Only GD&T fingerprints whose id this component's ExportPmi wrote are added,
                    // each PMI id once.
                    foreach (ICoreFingerprint shown in view.EntitiesToShow)
                    {
                        if (shown is TemporaryGdtFingerprint gdtFingerprint && pmiIds.TryGetValue(gdtFingerprint.GdtId, out int pmiId) && !modelView.VisiblePmiIds.Contains(pmiId))
                        {
                            modelView.VisiblePmiIds.Add(pmiId);
                        }
                    }
                    node->AddModelView(modelView);
                }
            }
        }
    }
}
