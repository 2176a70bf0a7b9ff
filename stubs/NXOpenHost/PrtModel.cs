// Stand-in for an NX part file as the NX host program opens it. The stand-in's .prt is plain XML:
//
// <NxPart name="Bracket">                                   root assembly
//   <Component id="11" name="Plate" size="10 5 1" position="0 0 0" color="0.8 0.8 0.8">
//     <Attribute name="Material" value="Steel" />           component attributes
//   </Component>                                            a box part, face pids 1..6 (-x +x -y +y -z +z)
//   <Pmi id="101" name="Width" kind="Dimension" component="11">
//     <Face pid="2" />  <Edge pid="3" />                    associated faces and edges of that component
//     <Component ref="12" />                                associated components
//   </Pmi>
//   <View id="201" name="Top" direction="0 0 -1" up="0 1 0">
//     <Show pmi="101" />  <Show component="11" />           PMI and components shown in the view
//   </View>
// </NxPart>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace NXOpenHost
{
    /// <summary>
    /// The model of one stand-in part file: components (box parts placed under the root), PMI
    /// with their associated faces and edges, and views with what they show.
    /// </summary>
    public class PrtModel
    {
        public string Name { get; private set; }

        public List<PrtComponent> Components { get; } = new List<PrtComponent>();

        public List<PrtPmi> Pmis { get; } = new List<PrtPmi>();

        public List<PrtView> Views { get; } = new List<PrtView>();

        /// <summary>
        /// Reads a part file; a file of another form (no NxPart root) is refused.
        /// </summary>
        public static PrtModel Load(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            if (root == null || root.Name.LocalName != "NxPart")
            {
                throw new FormatException("Not a part file: " + fileName);
            }

            var model = new PrtModel { Name = (string)root.Attribute("name") ?? System.IO.Path.GetFileNameWithoutExtension(fileName) };
            foreach (XElement c in root.Elements("Component"))
            {
                var component = new PrtComponent
                {
                    Id = (uint)c.Attribute("id"),
                    Name = (string)c.Attribute("name") ?? "Component",
                    Size = Numbers((string)c.Attribute("size"), new[] { 1.0, 1.0, 1.0 }),
                    Position = Numbers((string)c.Attribute("position"), new[] { 0.0, 0.0, 0.0 }),
                    Color = Numbers((string)c.Attribute("color"), new[] { 0.7, 0.7, 0.7 }),
                };
                foreach (XElement a in c.Elements("Attribute"))
                {
                    component.Attributes[(string)a.Attribute("name")] = (string)a.Attribute("value") ?? string.Empty;
                }

                model.Components.Add(component);
            }

            foreach (XElement p in root.Elements("Pmi"))
            {
                var pmi = new PrtPmi
                {
                    Id = (uint)p.Attribute("id"),
                    Name = (string)p.Attribute("name") ?? "PMI",
                    Kind = (string)p.Attribute("kind") ?? "Dimension",
                    ComponentId = (uint?)p.Attribute("component") ?? model.Components.Select(c => c.Id).FirstOrDefault(),
                };
                pmi.FacePids.AddRange(p.Elements("Face").Select(f => (uint)f.Attribute("pid")));
                pmi.EdgePids.AddRange(p.Elements("Edge").Select(e => (uint)e.Attribute("pid")));
                pmi.ComponentIds.AddRange(p.Elements("Component").Select(e => (uint)e.Attribute("ref")));
                model.Pmis.Add(pmi);
            }

            foreach (XElement v in root.Elements("View"))
            {
                var view = new PrtView
                {
                    Id = (uint)v.Attribute("id"),
                    Name = (string)v.Attribute("name") ?? "View",
                    Direction = Numbers((string)v.Attribute("direction"), new[] { 0.0, 0.0, -1.0 }),
                    Up = Numbers((string)v.Attribute("up"), new[] { 0.0, 1.0, 0.0 }),
                };
                view.ShownPmiIds.AddRange(v.Elements("Show").Where(s => s.Attribute("pmi") != null).Select(s => (uint)s.Attribute("pmi")));
                view.ShownComponentIds.AddRange(v.Elements("Show").Where(s => s.Attribute("component") != null).Select(s => (uint)s.Attribute("component")));
                model.Views.Add(view);
            }

            return model;
        }

        private static double[] Numbers(string text, double[] fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            return text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }

    /// <summary>A box part placed under the root assembly.</summary>
    public class PrtComponent
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public double[] Size { get; set; }

        public double[] Position { get; set; }

        public double[] Color { get; set; }

        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    }

    /// <summary>A PMI of the root with the faces and edges of one component and the components it refers to.</summary>
    public class PrtPmi
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public string Kind { get; set; }

        public uint ComponentId { get; set; }

        public List<uint> FacePids { get; } = new List<uint>();

        public List<uint> EdgePids { get; } = new List<uint>();

        public List<uint> ComponentIds { get; } = new List<uint>();
    }

    /// <summary>A model view of the root and the PMI and components it shows.</summary>
    public class PrtView
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public double[] Direction { get; set; }

        public double[] Up { get; set; }

        public List<uint> ShownPmiIds { get; } = new List<uint>();

        public List<uint> ShownComponentIds { get; } = new List<uint>();
    }
}
