// Part of the stand-in for the CAD system: its document files. The stand-in keeps a document as a
// plain XML file of its own ("<model kind='part|assembly|drawing'>"), read when the application
// opens it; a component's file is opened the same way. Elements (all optional):
//   <summary title author subject keywords comment savedBy created saved/>
//   <property name type="text|number|double|yesno|date" value configuration=""/>
//   <configuration name><display-state name><hidden component="Name2"/></display-state>
//     <explode-step name offset="x y z"><component name="Name2"/></explode-step></configuration>
//   <component name file configuration transform="12 or 16 values" | translate="x y z" hidden suppressed/>
//   <feature name type colour="r g b" points="x y z; ..." suppressed/>
//   <body name type="solid|sheet" colour><face name feature colour>x y z; x y z; ...</face></body>
//   <annotation-view name rotation="9 values" unassigned always2d/>
//   <annotation type="note|gtol|dimension|datum|datum-target|finish|weld|thread|table" name view
//     position faces="face names" feature hidden dimxpert allowed-views="annotation view names">
//     <text index>..</text> <value name value/> <frame values="t1|t2|d1|d2|d3" symbols="s|s"/>
//     <row>a|b|c</row> <dimension type value max min tolerance reference/>
//     <display><line|arc|arrow|point|polygon|polyline|triangle|ellipse|parabola>values</...>
//       <text position height font>string</text></display></annotation>
//     (display values are the arrays the CAD system gives; a line of only "start end" gets the
//     default colour, type, style and weight in front)
//   <dimxpert configuration><feature name type faces/><annotation name type feature display tolerance
//     nominal plus minus identifier datums="A,B" modifier zone max/></dimxpert>
//   <view3d name configuration display-state views="annotation view names" rotation translation scale/>
// Colours are r g b in 0..1 and become 9 material values (the rest at their defaults).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>Reads the stand-in's document files.</summary>
    public static class ModelFile
    {
        private static readonly Dictionary<string, int> annotationTypes = new Dictionary<string, int>
        {
            { "thread", (int)swAnnotationType_e.swCThread }, { "datum", (int)swAnnotationType_e.swDatumTag },
            { "datum-target", (int)swAnnotationType_e.swDatumTargetSym }, { "dimension", (int)swAnnotationType_e.swDisplayDimension },
            { "gtol", (int)swAnnotationType_e.swGTol }, { "note", (int)swAnnotationType_e.swNote }, { "finish", (int)swAnnotationType_e.swSFSymbol },
            { "weld", (int)swAnnotationType_e.swWeldSymbol }, { "table", (int)swAnnotationType_e.swTableAnnotation }
        };

        private static readonly Dictionary<string, int> propertyTypes = new Dictionary<string, int>
        {
            { "text", (int)swCustomInfoType_e.swCustomInfoText }, { "number", (int)swCustomInfoType_e.swCustomInfoNumber },
            { "double", (int)swCustomInfoType_e.swCustomInfoDouble }, { "yesno", (int)swCustomInfoType_e.swCustomInfoYesOrNo },
            { "date", (int)swCustomInfoType_e.swCustomInfoDate }
        };

        /// <summary>Reads a document file, registering it (and the documents its components place) with the application.</summary>
        public static SwDocument Load(SldWorksClass application, string fileName)
        {
            XElement root;
            try
            {
                root = XDocument.Load(fileName).Root;
            }
            catch (XmlException e)
            {
                throw new FormatException(fileName + " is not a model file: " + e.Message, e);
            }
            if (root == null || root.Name.LocalName != "model")
            {
                throw new FormatException(fileName + " is not a model file.");
            }

            string path = Path.GetFullPath(fileName);
            string kind = (string)root.Attribute("kind") ?? "part";
            SwDocument document = kind == "assembly" ? new SwAssemblyDocument(path)
                : kind == "drawing" ? new SwDrawingDocument(path)
                : new SwPartDocument(path);
            application.Register(document);
            document.ModelViews.Add(new SwModelView(document));
            document.MaterialPropertyValues = Colour((string)root.Attribute("colour"));

            ReadSummary(document, root.Element("summary"));
            foreach (var c in root.Elements("configuration"))
            {
                document.Configurations.Add(new SwConfiguration(document, (string)c.Attribute("name")));
            }
            if (document.Configurations.Count == 0)
            {
                document.Configurations.Add(new SwConfiguration(document, "Default"));
            }
            foreach (var p in root.Elements("property"))
            {
                var manager = (SwCustomPropertyManager)document.Extension.CustomPropertyManager[(string)p.Attribute("configuration") ?? string.Empty];
                propertyTypes.TryGetValue((string)p.Attribute("type") ?? "text", out int type);
                manager?.Set((string)p.Attribute("name"), type, (string)p.Attribute("value") ?? string.Empty);
            }

            foreach (var f in root.Elements("feature"))
            {
                document.Features.Add(ReadFeature(document, f));
            }
            if (document is SwPartDocument part)
            {
                part.Weldment = (bool?)root.Attribute("weldment") ?? false;
                foreach (var b in root.Elements("body"))
                {
                    part.Bodies.Add(ReadBody(part, b));
                }
            }
            if (document is SwAssemblyDocument)
            {
                foreach (var configuration in document.Configurations)
                {
                    foreach (var c in root.Elements("component"))
                    {
                        ReadComponent(application, configuration, c, Path.GetDirectoryName(path));
                    }
                }
            }
            foreach (var c in root.Elements("configuration"))
            {
                ReadConfiguration(document.FindConfiguration((string)c.Attribute("name")), c);
            }

            foreach (var v in root.Elements("annotation-view"))
            {
                var view = new SwAnnotationView(document, (string)v.Attribute("name"))
                {
                    Rotation = Numbers((string)v.Attribute("rotation")) ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 },
                    Unassigned = (bool?)v.Attribute("unassigned") ?? false,
                    Always2D = (bool?)v.Attribute("always2d") ?? false
                };
                document.AnnotationViews.Add(view);
                document.Features.Add(view);
            }
            foreach (var a in root.Elements("annotation"))
            {
                document.Annotations.Add(ReadAnnotation(document, a));
            }
            foreach (var x in root.Elements("dimxpert"))
            {
                ReadDimXpert(document, x);
            }
            foreach (var v in root.Elements("view3d"))
            {
                var view = new SwView3D(document, (string)v.Attribute("name"))
                {
                    ConfigurationName = (string)v.Attribute("configuration") ?? document.Configurations[0].Name,
                    DisplayState = (string)v.Attribute("display-state") ?? string.Empty,
                    Scale = (double?)v.Attribute("scale") ?? 1,
                    Offset = Numbers((string)v.Attribute("translation")) ?? new double[3]
                };
                var rotation = Numbers((string)v.Attribute("rotation"));
                if (rotation != null)
                {
                    view.Camera = new SwMathTransform(rotation);
                }
                foreach (string name in Names((string)v.Attribute("views")))
                {
                    var annotationView = document.AnnotationViews.FirstOrDefault(av => av.Name == name);
                    if (annotationView != null)
                    {
                        view.Views.Add(annotationView);
                    }
                }
                document.Views3D.Add(view);
            }
            foreach (var t in root.Elements("toggle"))
            {
                document.SetToggle((int)t.Attribute("id"), (bool)t.Attribute("value"));
            }
            return document;
        }

        private static void ReadSummary(SwDocument document, XElement summary)
        {
            if (summary == null)
            {
                return;
            }
            string[] fields = { "title", "subject", "author", "keywords", "comment", "savedBy", null, null, "created", "saved" };
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] != null && summary.Attribute(fields[i]) != null)
                {
                    document.Summary[i] = (string)summary.Attribute(fields[i]);
                }
            }
        }

        private static SwFeature ReadFeature(SwDocument document, XElement f)
        {
            var feature = new SwFeature((string)f.Attribute("type") ?? "Extrusion", (string)f.Attribute("name"))
            {
                Document = document,
                Colour = Colour((string)f.Attribute("colour")),
                Suppressed = (bool?)f.Attribute("suppressed") ?? false,
                Visible = ((bool?)f.Attribute("hidden") ?? false) ? 2 : 1
            };
            feature.Points.AddRange(Points((string)f.Attribute("points")));
            var placement = Numbers((string)f.Attribute("transform"));
            if (placement != null)
            {
                feature.Placement = new SwMathTransform(placement);
            }
            foreach (var s in f.Elements("segment"))
            {
                feature.Segments.Add(new SwEdge(Points(s.Value)));
            }
            foreach (var sub in f.Elements("feature"))
            {
                feature.SubFeatures.Add(ReadFeature(document, sub));
            }
            return feature;
        }

        private static SwBody ReadBody(SwPartDocument part, XElement b)
        {
            var body = new SwBody
            {
                Name = (string)b.Attribute("name") ?? "Body" + (part.Bodies.Count + 1),
                BodyType = (string)b.Attribute("type") == "sheet" ? (int)swBodyType_e.swSheetBody : (int)swBodyType_e.swSolidBody,
                MaterialPropertyValues2 = Colour((string)b.Attribute("colour"))
            };
            foreach (var f in b.Elements("face"))
            {
                var face = new SwFace(body, Points(f.Value)) { MaterialPropertyValues = Colour((string)f.Attribute("colour")) };
                body.Faces.Add(face);
                string name = (string)f.Attribute("name");
                if (!string.IsNullOrEmpty(name))
                {
                    part.SetEntityName(face, name);
                }
                var feature = SwFeature.Find(part.Features, (string)f.Attribute("feature") ?? string.Empty);
                if (feature != null)
                {
                    face.Feature = feature;
                    feature.Faces.Add(face);
                    if (!body.Features.Contains(feature))
                    {
                        body.Features.Add(feature);
                    }
                }
            }
            return body;
        }

        private static void ReadComponent(SldWorksClass application, SwConfiguration configuration, XElement c, string folder)
        {
            string file = Path.Combine(folder, (string)c.Attribute("file"));
            var document = application.Open(file, out int error);
            var transform = Numbers((string)c.Attribute("transform"));
            var translate = Numbers((string)c.Attribute("translate"));
            if (transform == null && translate != null)
            {
                transform = new[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, translate[0], translate[1], translate[2], 1.0 };
            }
            var component = configuration.Root.AddChild((string)c.Attribute("name"), document,
                (string)c.Attribute("configuration") ?? document?.Configurations[0].Name ?? "Default",
                transform == null ? null : new SwMathTransform(transform));
            component.Visible = ((bool?)c.Attribute("hidden") ?? false) ? 0 : 1;
            component.Suppressed = document == null || ((bool?)c.Attribute("suppressed") ?? false);
            if (document is SwAssemblyDocument assembly)
            {
                // The sub-assembly's components, placed again under this one.
                var subConfiguration = assembly.FindConfiguration(component.ReferencedConfiguration) ?? assembly.Configurations[0];
                AddCopies(component, subConfiguration.Root);
            }
        }

        private static void AddCopies(SwComponent parent, SwComponent source)
        {
            foreach (var child in source.Children)
            {
                var copy = parent.AddChild(child.Name2.Split('/').Last(), child.Document, child.ReferencedConfiguration, child.LocalTransform);
                copy.Visible = child.Visible;
                copy.Suppressed = child.Suppressed;
                AddCopies(copy, child);
            }
        }

        private static void ReadConfiguration(SwConfiguration configuration, XElement c)
        {
            foreach (var d in c.Elements("display-state"))
            {
                configuration.DisplayStates[(string)d.Attribute("name")] =
                    new HashSet<string>(d.Elements("hidden").Select(h => (string)h.Attribute("component")));
            }
            foreach (var e in c.Elements("explode-step"))
            {
                var offset = Numbers((string)e.Attribute("offset")) ?? new double[3];
                var step = new SwExplodeStep
                {
                    Name = (string)e.Attribute("name"),
                    Transform = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, offset[0], offset[1], offset[2], 1, 0, 0, 0 }
                };
                step.Components.AddRange(e.Elements("component").Select(x => configuration.Root.AllComponents().FirstOrDefault(k => k.Name2 == (string)x.Attribute("name"))).Where(k => k != null));
                configuration.ExplodeSteps.Add(step);
                configuration.ExplodeViewName = (string)c.Attribute("explode-view") ?? "ExplView1";
            }
        }

        private static SwAnnotation ReadAnnotation(SwDocument document, XElement a)
        {
            string kind = (string)a.Attribute("type") ?? "note";
            annotationTypes.TryGetValue(kind, out int type);
            var annotation = new SwAnnotation(type, (string)a.Attribute("name"))
            {
                Position = Numbers((string)a.Attribute("position")) ?? new double[3],
                Visible = ((bool?)a.Attribute("hidden") ?? false) ? 0 : 1,
                AnnotationView = document.AnnotationViews.FirstOrDefault(v => v.Name == (string)a.Attribute("view"))
                                 ?? document.AnnotationViews.FirstOrDefault(v => v.Unassigned)
            };
            annotation.AllowedViews.UnionWith(Names((string)a.Attribute("allowed-views")));
            foreach (var t in a.Elements("text"))
            {
                annotation.Data.Texts[(int?)t.Attribute("index") ?? annotation.Data.Texts.Count] = t.Value;
            }
            foreach (var v in a.Elements("value"))
            {
                annotation.Data.Values[(string)v.Attribute("name")] = (string)v.Attribute("value");
            }
            foreach (var f in a.Elements("frame"))
            {
                annotation.Data.FrameValues.Add(Fields((string)f.Attribute("values"), 5));
                annotation.Data.FrameSymbols.Add(Fields((string)f.Attribute("symbols"), 6));
            }
            foreach (var r in a.Elements("row"))
            {
                annotation.Data.Rows.Add(r.Value.Split('|'));
            }
            if (document is SwPartDocument part)
            {
                foreach (string name in Names((string)a.Attribute("faces")))
                {
                    var face = part.Bodies.SelectMany(b => b.Faces).FirstOrDefault(f => part.GetEntityName(f) == name);
                    if (face != null)
                    {
                        annotation.AttachedFaces.Add(face);
                    }
                }
            }
            if (type == 4)
            {
                var d = a.Element("dimension");
                var display = new SwDisplayDimension(annotation, (int?)d?.Attribute("type") ?? 2) { Reference = (bool?)d?.Attribute("reference") ?? false };
                var dimension = new SwDimension
                {
                    Value = (double?)d?.Attribute("value") ?? 0,
                    Type = (int?)d?.Attribute("tolerance") ?? 0,
                    Max = (double?)d?.Attribute("max") ?? 0,
                    Min = (double?)d?.Attribute("min") ?? 0,
                    Reference = display.Reference,
                    DrivenState = display.Reference ? 1 : 2
                };
                display.Dimensions.Add(dimension);
                var feature = SwFeature.Find(document.Features, (string)a.Attribute("feature") ?? string.Empty);
                feature?.DisplayDimensions.Add(display);
            }
            var data = a.Element("display");
            if (data != null)
            {
                ReadDisplayData(annotation.DisplayData, data);
            }
            return annotation;
        }

        private static void ReadDisplayData(SwDisplayData display, XElement data)
        {
            foreach (var e in data.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "line": display.Lines.Add(Line(Numbers(e.Value))); break;
                    case "arc": display.Arcs.Add(Numbers(e.Value)); break;
                    case "arrow": display.ArrowHeads.Add(Numbers(e.Value)); break;
                    case "point": display.Points.Add(Numbers(e.Value)); break;
                    case "polygon": display.Polygons.Add(Numbers(e.Value)); break;
                    case "polyline": display.Polylines.Add(Numbers(e.Value)); break;
                    case "triangle": display.Triangles.Add(Numbers(e.Value)); break;
                    case "ellipse": display.Ellipses.Add(Numbers(e.Value)); break;
                    case "parabola": display.Parabolas.Add(Numbers(e.Value)); break;
                    case "text":
                        display.Texts.Add(new SwDisplayText
                        {
                            Text = e.Value,
                            Position = Numbers((string)e.Attribute("position")) ?? new double[3],
                            Height = (double?)e.Attribute("height") ?? 0.0035,
                            Font = (string)e.Attribute("font") ?? "Arial"
                        });
                        break;
                }
            }
        }

        private static void ReadDimXpert(SwDocument document, XElement x)
        {
            var scheme = new SwDimXpertPart();
            var part = document as SwPartDocument;
            foreach (var f in x.Elements("feature"))
            {
                var feature = new SwDimXpertFeature((string)f.Attribute("name"), Parse<swDimXpertFeatureType_e>((string)f.Attribute("type")));
                if (part != null)
                {
                    feature.Faces.AddRange(Names((string)f.Attribute("faces"))
                        .Select(n => part.Bodies.SelectMany(b => b.Faces).FirstOrDefault(face => part.GetEntityName(face) == n))
                        .Where(face => face != null));
                }
                scheme.Features.Add(feature);
            }
            foreach (var a in x.Elements("annotation"))
            {
                var annotation = new SwDimXpertAnnotation((string)a.Attribute("name"), Parse<swDimXpertAnnotationType_e>((string)a.Attribute("type")))
                {
                    Feature = scheme.Features.FirstOrDefault(f => f.Name == (string)a.Attribute("feature")),
                    Identifier = (string)a.Attribute("identifier") ?? string.Empty,
                    Tolerance = (double?)a.Attribute("tolerance") ?? 0,
                    Nominal = (double?)a.Attribute("nominal") ?? 0,
                    Plus = (double?)a.Attribute("plus") ?? 0,
                    Minus = (double?)a.Attribute("minus") ?? 0,
                    MaxTolerance = (double?)a.Attribute("max"),
                    Zone = (int?)a.Attribute("zone") ?? 0,
                    Modifier = a.Attribute("modifier") == null ? swDimXpertMaterialConditionModifier_e.swDimXpertMaterialCondition_NoModifier
                        : Parse<swDimXpertMaterialConditionModifier_e>((string)a.Attribute("modifier")),
                    DimensionType = a.Attribute("dimension-type") == null ? 0 : Parse<swDimXpertDimensionToleranceType_e>((string)a.Attribute("dimension-type"))
                };
                foreach (string datum in Names((string)a.Attribute("datums")).Take(3).Select((d, i) => d + "#" + i))
                {
                    var parts = datum.Split('#');
                    var target = scheme.Annotations.FirstOrDefault(d => d.Identifier == parts[0]);
                    if (target != null)
                    {
                        int index = int.Parse(parts[1], CultureInfo.InvariantCulture);
                        annotation.Datums[index].Add(target);
                        annotation.DatumModifiers[index].Add((int)swDimXpertMaterialConditionModifier_e.swDimXpertMaterialCondition_NoModifier);
                    }
                }
                var display = document.Annotations.FirstOrDefault(m => m.Name == (string)a.Attribute("display"));
                if (display != null)
                {
                    annotation.DisplayEntity = display;
                    display.DimXpertAnnotation = annotation;
                    display.DimXpertFeature = annotation.Feature;
                }
                (annotation.Feature as SwDimXpertFeature)?.Applied.Add(annotation);
                scheme.Annotations.Add(annotation);
            }
            document.DimXpertManagers[(string)x.Attribute("configuration") ?? document.Configurations[0].Name] = new SwDimXpertManager(scheme);
        }

        private static T Parse<T>(string value) where T : struct => (T)Enum.Parse(typeof(T), value);

        private static IEnumerable<string> Names(string list) =>
            string.IsNullOrEmpty(list) ? Enumerable.Empty<string>() : list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        /// <summary>The first count fields of a "|" list, missing ones empty: a frame's five values or six symbols.</summary>
        private static string[] Fields(string list, int count)
        {
            var fields = (list ?? string.Empty).Split('|');
            return Enumerable.Range(0, count).Select(i => i < fields.Length ? fields[i] : string.Empty).ToArray();
        }

        private static double[] Numbers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            return text.Split(new[] { ' ', ';', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>A display line as the CAD system gives it: colour, type, style, weight, start, end.</summary>
        private static double[] Line(double[] values) => values.Length == 6 ? new double[4].Concat(values).ToArray() : values;

        private static List<double[]> Points(string text)
        {
            var points = new List<double[]>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return points;
            }
            foreach (string point in text.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                points.Add(Numbers(point));
            }
            return points;
        }

        /// <summary>9 material values from "r g b"; null for none.</summary>
        private static double[] Colour(string text)
        {
            var rgb = Numbers(text);
            return rgb == null ? null : new[] { rgb[0], rgb[1], rgb[2], 1, 1, 0.5, 0.3125, 0, 0 };
        }
    }
}
