// Stand-in internals: the plain XML file in which the JT toolkit stand-in keeps a hierarchy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JTSSPILib
{
    /// <summary>
    /// Writes and reads a hierarchy: one Node element per node (children and instance originals
    /// by id), with its properties, mesh, PMI and model views.
    /// </summary>
    internal static class JtkFile
    {
        /// <summary>
        /// Hierarchies are saved and loaded here as XML text, not in the binary JT format (ISO
        /// 14306) that the real toolkit reads and writes, so files written here cannot be opened by
        /// the real toolkit. Write lists the root and every node reached through its children and
        /// instance originals, and Read loads them back into the session store with their ids kept.
        /// Numbers are written in the invariant culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void Write(int rootHandle, string fileName)
        {
            JtkNodeData root = JtkStore.Node(rootHandle);
            var order = new List<int>();
            Collect(rootHandle, order, new HashSet<int>());
            var file = new XElement("JtkFile", new XAttribute("version", 1), new XAttribute("root", root.Id));
            foreach (int handle in order)
            {
                JtkNodeData node = JtkStore.Node(handle);
                node.RootId = root.Id;
                file.Add(WriteNode(node));
            }
            new XDocument(file).Save(fileName);
        }

        /// <summary>
        /// A binary JT file from the real toolkit is not XML, so XDocument.Load throws an
        /// XmlException here. The importer then reports it as not a readable JT file, whereas the
        /// real toolkit would load it.
        /// </summary>
        internal static int Read(string fileName)
        {
            XElement file = XDocument.Load(fileName).Root;
            if (file == null || file.Name != "JtkFile")
            {
                throw new InvalidDataException("no JtkFile element");
            }
            int rootId = Int(file, "root");
            var handles = new Dictionary<int, int>();
            var pending = new List<(JtkNodeData node, XElement element)>();
            foreach (XElement element in file.Elements("Node"))
            {
                JtkNodeData node = ReadNode(element);
                node.RootId = rootId;
                unsafe
                {
                    handles[node.Id] = JtkStore.Add(node)->handle;
                }
                pending.Add((node, element));
            }
            foreach (var (node, element) in pending)
            {
                foreach (XElement child in element.Elements("Child"))
                {
                    node.Children.Add(Handle(handles, Int(child, "ref")));
                }
                if (element.Attribute("original") != null)
                {
                    node.Original = Handle(handles, Int(element, "original"));
                }
            }
            return Handle(handles, rootId);
        }

        private static int Handle(Dictionary<int, int> handles, int id)
        {
            if (!handles.TryGetValue(id, out int handle))
            {
                throw new InvalidDataException("node " + id + " is referred to but not written");
            }
            return handle;
        }

        private static void Collect(int handle, List<int> order, HashSet<int> seen)
        {
            if (!seen.Add(handle))
            {
                return;
            }
            order.Add(handle);
            JtkNodeData node = JtkStore.Node(handle);
            if (node.Original >= 0)
            {
                Collect(node.Original, order, seen);
            }
            foreach (int child in node.Children)
            {
                Collect(child, order, seen);
            }
        }

        private static XElement WriteNode(JtkNodeData node)
        {
            var element = new XElement("Node",
                new XAttribute("id", node.Id),
                new XAttribute("type", node.Type),
                new XAttribute("name", node.Name),
                new XAttribute("units", node.Units));
            if (node.Original >= 0)
            {
                element.Add(new XAttribute("original", JtkStore.Node(node.Original).Id));
            }
            if (node.Transform != null)
            {
                element.Add(new XAttribute("transform", Join(node.Transform)));
            }
            foreach (var property in node.Properties)
            {
                element.Add(new XElement("Property", new XAttribute("key", property.Key), new XAttribute("value", property.Value)));
            }
            foreach (int child in node.Children)
            {
                element.Add(new XElement("Child", new XAttribute("ref", JtkStore.Node(child).Id)));
            }
            if (node.Mesh != null)
            {
                var mesh = new XElement("Mesh",
                    new XElement("Positions", Join(node.Mesh.Positions)),
                    new XElement("Normals", Join(node.Mesh.Normals)));
                foreach (JtkTriStripFace face in node.Mesh.Faces)
                {
                    var faceElement = new XElement("Face", new XAttribute("id", face.FaceId));
                    if (face.Color != null)
                    {
                        faceElement.Add(new XAttribute("color", Join(face.Color)));
                    }
                    foreach (int[] strip in face.Strips)
                    {
                        faceElement.Add(new XElement("Strip", string.Join(" ", strip)));
                    }
                    mesh.Add(faceElement);
                }
                element.Add(mesh);
            }
            foreach (JtkPMIEntity pmi in node.Pmi)
            {
                var pmiElement = new XElement("Pmi",
                    new XAttribute("id", pmi.Id),
                    new XAttribute("type", pmi.PmiType),
                    new XAttribute("name", pmi.Name ?? ""));
                foreach (JtkPMIAssociation association in pmi.Associations)
                {
                    pmiElement.Add(new XElement("Association",
                        new XAttribute("type", association.TargetType),
                        new XAttribute("id", association.TargetId)));
                }
                element.Add(pmiElement);
            }
            foreach (JtkPMIModelView view in node.Views)
            {
                element.Add(new XElement("ModelView",
                    new XAttribute("id", view.Id ?? ""),
                    new XAttribute("name", view.Name ?? ""),
                    new XAttribute("eye", Join(view.Eye)),
                    new XAttribute("direction", Join(view.Direction)),
                    new XAttribute("up", Join(view.Up)),
                    new XAttribute("pmi", string.Join(" ", view.VisiblePmiIds))));
            }
            return element;
        }

        private static JtkNodeData ReadNode(XElement element)
        {
            var node = new JtkNodeData
            {
                Id = Int(element, "id"),
                Type = (JtkEntity.TypeID)Enum.Parse(typeof(JtkEntity.TypeID), (string)element.Attribute("type")),
                Name = (string)element.Attribute("name") ?? "",
                Units = (JtkUnits)Enum.Parse(typeof(JtkUnits), (string)element.Attribute("units") ?? "JtkUNKNOWN"),
            };
            string transform = (string)element.Attribute("transform");
            if (transform != null)
            {
                node.Transform = Doubles(transform);
            }
            foreach (XElement property in element.Elements("Property"))
            {
                node.Properties.Add(new KeyValuePair<string, string>((string)property.Attribute("key"), (string)property.Attribute("value")));
            }
            XElement mesh = element.Element("Mesh");
            if (mesh != null)
            {
                node.Mesh = new JtkTriStripSet();
                node.Mesh.Positions.AddRange(Floats((string)mesh.Element("Positions")));
                node.Mesh.Normals.AddRange(Floats((string)mesh.Element("Normals")));
                foreach (XElement faceElement in mesh.Elements("Face"))
                {
                    var face = new JtkTriStripFace { FaceId = Int(faceElement, "id") };
                    string color = (string)faceElement.Attribute("color");
                    if (color != null)
                    {
                        face.Color = Floats(color);
                    }
                    foreach (XElement strip in faceElement.Elements("Strip"))
                    {
                        face.Strips.Add(Ints((string)strip));
                    }
                    node.Mesh.Faces.Add(face);
                }
            }
            foreach (XElement pmiElement in element.Elements("Pmi"))
            {
                var pmi = new JtkPMIEntity
                {
                    Id = Int(pmiElement, "id"),
                    PmiType = Int(pmiElement, "type"),
                    Name = (string)pmiElement.Attribute("name") ?? "",
                };
                foreach (XElement association in pmiElement.Elements("Association"))
                {
                    pmi.Associations.Add(new JtkPMIAssociation
                    {
                        TargetType = (JtkEntity.TypeID)Enum.Parse(typeof(JtkEntity.TypeID), (string)association.Attribute("type")),
                        TargetId = Int(association, "id"),
                    });
                }
                node.Pmi.Add(pmi);
            }
            foreach (XElement viewElement in element.Elements("ModelView"))
            {
                var view = new JtkPMIModelView
                {
                    Id = (string)viewElement.Attribute("id") ?? "",
                    Name = (string)viewElement.Attribute("name") ?? "",
                    Eye = Doubles((string)viewElement.Attribute("eye")),
                    Direction = Doubles((string)viewElement.Attribute("direction")),
                    Up = Doubles((string)viewElement.Attribute("up")),
                };
                view.VisiblePmiIds.AddRange(Ints((string)viewElement.Attribute("pmi") ?? ""));
                node.Views.Add(view);
            }
            return node;
        }

        private static int Int(XElement element, string name)
        {
            string text = (string)element.Attribute(name);
            if (text == null)
            {
                throw new InvalidDataException(element.Name + " has no " + name);
            }
            return int.Parse(text, NumberStyles.Integer, Inv);
        }

        private static string Join(IEnumerable<double> values)
        {
            return string.Join(" ", values.Select(v => v.ToString("R", Inv)));
        }

        private static string Join(IEnumerable<float> values)
        {
            return string.Join(" ", values.Select(v => v.ToString("R", Inv)));
        }

        private static string[] Split(string text)
        {
            return (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static double[] Doubles(string text)
        {
            return Split(text).Select(s => double.Parse(s, NumberStyles.Float, Inv)).ToArray();
        }

        private static float[] Floats(string text)
        {
            return Split(text).Select(s => float.Parse(s, NumberStyles.Float, Inv)).ToArray();
        }

        private static int[] Ints(string text)
        {
            return Split(text).Select(s => int.Parse(s, NumberStyles.Integer, Inv)).ToArray();
        }
    }
}
