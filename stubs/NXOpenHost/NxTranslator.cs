// Stand-in for the NX translator (CoreNXOpenTranslator.exe) run inside the NX host program: it
// writes the part file's model to a JT file through the JT toolkit and sends the model data that
// JT does not carry (component attributes, PMI associations, view hide/show states) back to the
// format's INXAdvancedFormatService.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace NXOpenHost
{
    /// <summary>
    /// Translates one stand-in part file. The root assembly has NX component id 0; each component
    /// becomes a part node (with a "CADID" property) under an instance of the root.
    /// </summary>
    public class NxTranslator
    {
        public const string HostVersion = "1980";

        private readonly PrtModel model;

        public NxTranslator(PrtModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// Writes the JT file as the host's JT export lays it out: the file's root node holds one
        /// instance (NX component id 0) of the part's top assembly, which carries the PMI (with
        /// face and edge references) and the model views (names in single quotes) and holds one
        /// instance per component (its NX id in a "CADID" property, named Name_id) of a box part.
        /// Component attributes are not written: the translator sends them back instead.
        /// </summary>
        public unsafe bool WriteJt(string jtFileName, out string errorMessage)
        {
            JtkEnvironment.Init();
            try
            {
                JtkAssembly* file = JtkEntityFactory.CreateAssembly(model.Name + ".prt");
                ((JtkUnitHierarchy*)file)->SetUnits(JtkUnits.JtkMILLIMETERS);
                JtkAssembly* root = JtkEntityFactory.CreateAssembly(model.Name);
                ((JtkUnitHierarchy*)root)->SetUnits(JtkUnits.JtkMILLIMETERS);
                JtkInstance* rootInstance = JtkEntityFactory.CreateInstance((JtkHierarchy*)root, model.Name + "_0");
                ((JtkHierarchy*)rootInstance)->AddProperty("CADID", "0");
                file->AddChild((JtkHierarchy*)rootInstance);
                foreach (PrtComponent component in model.Components)
                {
                    JtkPart* part = JtkEntityFactory.CreatePart(component.Name);
                    ((JtkUnitHierarchy*)part)->SetUnits(JtkUnits.JtkMILLIMETERS);
                    part->SetTriStripSet(BoxMesh(component));
                    string id = component.Id.ToString(CultureInfo.InvariantCulture);
                    JtkInstance* instance = JtkEntityFactory.CreateInstance((JtkHierarchy*)part, component.Name + "_" + id);
                    ((JtkHierarchy*)instance)->AddProperty("CADID", id);
                    double[] p = component.Position;
                    ((JtkHierarchy*)instance)->SetTransform(new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, p[0], p[1], p[2], 1 });
                    root->AddChild((JtkHierarchy*)instance);
                }

                var unitRoot = (JtkUnitHierarchy*)root;
                foreach (PrtPmi pmi in model.Pmis)
                {
                    var entity = new JtkPMIEntity { Id = (int)pmi.Id, Name = pmi.Name, PmiType = PmiTypeCode(pmi.Kind) };
                    entity.Associations.AddRange(pmi.FacePids.Select(f => new JtkPMIAssociation { TargetType = JtkEntity.TypeID.JtkFACE, TargetId = (int)f }));
                    entity.Associations.AddRange(pmi.EdgePids.Select(e => new JtkPMIAssociation { TargetType = JtkEntity.TypeID.JtkEDGE, TargetId = (int)e }));
                    unitRoot->AddPMIEntity(entity);
                }

                foreach (PrtView view in model.Views)
                {
                    var modelView = new JtkPMIModelView
                    {
                        Id = view.Id.ToString(CultureInfo.InvariantCulture),
                        Name = "'" + view.Name + "'",
                        Direction = view.Direction,
                        Up = view.Up,
                        Eye = view.Direction.Select(d => -10 * d).ToArray(),
                    };
                    modelView.VisiblePmiIds.AddRange(view.ShownPmiIds.Select(id => (int)id));
                    unitRoot->AddModelView(modelView);
                }

                return JtkCADExporter.Export((JtkHierarchy*)file, jtFileName, out errorMessage);
            }
            finally
            {
                JtkEnvironment.Shutdown();
            }
        }

        /// <summary>
        /// Sends what the JT file does not carry to the format, within the scopes the format's
        /// import preferences give.
        /// </summary>
        public void SendTo(INXAdvancedFormatService service)
        {
            service.ReportNXVersion(HostVersion);
            NXAdvancedImportOptions options = service.GetImportPreferences();
            service.Log(LogLevel.Information, "Translating " + model.Name + " with " + model.Components.Count + " components");

            if (options == null || options.AttributeImportScope != EScope.None)
            {
                service.AddComponentAttributes(model.Components.Where(c => c.Attributes.Count > 0)
                    .ToDictionary(c => c.Id, c => new Dictionary<string, string>(c.Attributes)));
            }

            if (options == null || options.PmiImportScope != EScope.None)
            {
                var associations = new Dictionary<uint, List<NXAssociatedEntityInfo>>();
                foreach (PrtPmi pmi in model.Pmis)
                {
                    var list = pmi.FacePids.Select(f => Association(pmi, NXEntityType.Face, f))
                        .Concat(pmi.EdgePids.Select(e => Association(pmi, NXEntityType.Edge, e)))
                        .Concat(pmi.ComponentIds.Select(c => Association(pmi, NXEntityType.Component, c)))
                        .ToList();
                    if (!associations.TryGetValue(0, out List<NXAssociatedEntityInfo> rootList))
                    {
                        associations.Add(0, rootList = new List<NXAssociatedEntityInfo>());
                    }

                    rootList.AddRange(list);
                }

                service.AddPmiAssociations(associations);
                // The part file form holds no composite PMI (notes joined with curves): the map
                // goes back empty, as the translator sends it for such a part.
                service.AddCompositePMIs(new Dictionary<uint, Dictionary<string, CompositePMI>>());

                // Each view's hide/show states are keyed by its global name, which the root's
                // view names map to.
                service.AddComponentIdToViewNameToGlobalViewNameMap(new Dictionary<uint, Dictionary<string, string>>
                {
                    { 0, model.Views.ToDictionary(v => v.Name, GlobalViewName) },
                });
                foreach (PrtView view in model.Views)
                {
                    // A shown PMI is named by its group (the PMI id); a shown component by its id
                    // under its parent, the top assembly.
                    var shown = new List<NXViewHideShowInfo>();
                    shown.AddRange(view.ShownPmiIds.Select(pmiId => new NXViewHideShowInfo { visibleGroupId = pmiId, visibleEntityType = NXEntityType.Annotation, visibleEntityIds = new[] { pmiId }, parentCrumbPath = PathOf() }));
                    shown.AddRange(view.ShownComponentIds.Select(componentId => new NXViewHideShowInfo { visibleGroupId = componentId, visibleEntityType = NXEntityType.Component, visibleEntityIds = new[] { componentId }, parentCrumbPath = PathOf() }));
                    service.AddArrayOfHideShowStatesForViews(0, GlobalViewName(view), shown.ToArray());
                }
            }
        }

        /// <summary>
        /// A view's name across the session: its name and id.
        /// </summary>
        private static string GlobalViewName(PrtView view)
        {
            return view.Name + "@" + view.Id.ToString(CultureInfo.InvariantCulture);
        }

        private static NXAssociatedEntityInfo Association(PrtPmi pmi, NXEntityType type, uint id)
        {
            // A face or edge is named under the path of its component; a component under the path
            // of its parent.
            CadDocBreadCrumbPath path = type == NXEntityType.Component ? PathOf() : PathOf(pmi.ComponentId);
            return new NXAssociatedEntityInfo { pmiId = pmi.Id, associatedEntityType = type, associatedEntityId = id, parentCrumbPath = path };
        }

        /// <summary>
        /// The NX component path (leaf first, ending at the top assembly, id 0) of the components
        /// given from the top down.
        /// </summary>
        private static CadDocBreadCrumbPath PathOf(params uint[] componentIds)
        {
            var path = new CadDocBreadCrumbPath();
            foreach (uint componentId in componentIds.Reverse())
            {
                path.AddId((int)componentId);
            }

            path.AddId(0);
            return path;
        }

        /// <summary>
        /// The JT PMI type code of a kind name (as the JT format reads them); 0 for others.
        /// </summary>
        private static int PmiTypeCode(string kind)
        {
            switch (kind)
            {
                case "Dimension": return 256;
                case "DatumReference": return 68;
                case "Profile": return 129;
                case "CircularRunOut": return 132;
                case "TotalRunOut": return 65;
                default: return 0;
            }
        }

        /// <summary>
        /// A box of the component's size from the origin, six faces with pids 1..6 in the order
        /// -x, +x, -y, +y, -z, +z, each a strip of four vertices of its own.
        /// </summary>
        private static JtkTriStripSet BoxMesh(PrtComponent component)
        {
            double[] s = component.Size;
            var mesh = new JtkTriStripSet();
            float[] color = { (float)component.Color[0], (float)component.Color[1], (float)component.Color[2], 1f };
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = 0; side < 2; side++)
                {
                    int u = (axis + 1) % 3, w = (axis + 2) % 3;
                    var face = new JtkTriStripFace { FaceId = axis * 2 + side + 1, Color = color };
                    int first = mesh.Positions.Count / 3;
                    double[][] corners = { new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 }, new[] { 0.0, 1.0 }, new[] { 1.0, 1.0 } };
                    foreach (double[] c in corners)
                    {
                        var point = new double[3];
                        point[axis] = side * s[axis];
                        point[u] = c[0] * s[u];
                        point[w] = c[1] * s[w];
                        mesh.Positions.AddRange(point.Select(x => (float)x));
                        var normal = new float[3];
                        normal[axis] = side == 0 ? -1f : 1f;
                        mesh.Normals.AddRange(normal);
                    }

                    // Strip order a, b, c, d draws (a, b, c) and (b, d, c); the low side is
                    // reversed so both sides face outwards.
                    face.Strips.Add(side == 1 ? new[] { first, first + 1, first + 2, first + 3 } : new[] { first, first + 2, first + 1, first + 3 });
                    mesh.Faces.Add(face);
                }
            }

            return mesh;
        }
    }
}
