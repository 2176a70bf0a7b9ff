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
        /// Writes the JT file: the root assembly with one instance per component, box meshes,
        /// component attributes as properties, PMI with face and edge references, and model views.
        /// </summary>
        public unsafe bool WriteJt(string jtFileName, out string errorMessage)
        {
            JtkEnvironment.Init();
            try
            {
                JtkAssembly* root = JtkEntityFactory.CreateAssembly(model.Name);
                ((JtkHierarchy*)root)->AddProperty("CADID", "0");
                ((JtkUnitHierarchy*)root)->SetUnits(JtkUnits.JtkMILLIMETERS);
                foreach (PrtComponent component in model.Components)
                {
                    JtkPart* part = JtkEntityFactory.CreatePart(component.Name);
                    var node = (JtkHierarchy*)part;
                    node->AddProperty("CADID", component.Id.ToString(CultureInfo.InvariantCulture));
                    foreach (KeyValuePair<string, string> attribute in component.Attributes)
                    {
                        node->AddProperty(attribute.Key, attribute.Value);
                    }

                    ((JtkUnitHierarchy*)part)->SetUnits(JtkUnits.JtkMILLIMETERS);
                    part->SetTriStripSet(BoxMesh(component));
                    JtkInstance* instance = JtkEntityFactory.CreateInstance(node, component.Name + "_" + component.Id.ToString(CultureInfo.InvariantCulture));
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
                        Name = view.Name,
                        Direction = view.Direction,
                        Up = view.Up,
                        Eye = view.Direction.Select(d => -10 * d).ToArray(),
                    };
                    modelView.VisiblePmiIds.AddRange(view.ShownPmiIds.Select(id => (int)id));
                    unitRoot->AddModelView(modelView);
                }

                return JtkCADExporter.Export((JtkHierarchy*)root, jtFileName, out errorMessage);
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
                        .ToList();
                    if (!associations.TryGetValue(0, out List<NXAssociatedEntityInfo> rootList))
                    {
                        associations.Add(0, rootList = new List<NXAssociatedEntityInfo>());
                    }

                    rootList.AddRange(list);
                }

                service.AddPmiAssociations(associations);

                foreach (PrtView view in model.Views)
                {
                    var shown = new List<NXViewHideShowInfo>();
                    if (view.ShownPmiIds.Count > 0)
                    {
                        shown.Add(new NXViewHideShowInfo { visibleGroupId = view.Id, visibleEntityType = NXEntityType.Annotation, visibleEntityIds = view.ShownPmiIds.ToArray(), parentCrumbPath = PathOf(0) });
                    }

                    foreach (uint componentId in view.ShownComponentIds)
                    {
                        shown.Add(new NXViewHideShowInfo { visibleGroupId = view.Id, visibleEntityType = NXEntityType.Component, visibleEntityIds = new[] { componentId }, parentCrumbPath = PathOf(componentId) });
                    }

                    service.AddArrayOfHideShowStatesForViews(0, view.Name, shown.ToArray());
                }
            }
        }

        private static NXAssociatedEntityInfo Association(PrtPmi pmi, NXEntityType type, uint pid)
        {
            return new NXAssociatedEntityInfo { pmiId = pmi.Id, associatedEntityType = type, associatedEntityId = pid, parentCrumbPath = PathOf(pmi.ComponentId) };
        }

        private static CadDocBreadCrumbPath PathOf(uint componentId)
        {
            var path = new CadDocBreadCrumbPath();
            path.AddId((int)componentId);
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
