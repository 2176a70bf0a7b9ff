// Stand-in for the geometry kernel's transmit and receive calls (PK_PART_transmit /
// PK_PART_receive). The stand-in's transmit file is its own plain XML: text files hold the
// XML as is, binary files and streams hold it gzip-compressed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PkKernel
{
    public static partial class PK
    {
        private const string RootElement = "pk-transmit";

        /// <summary>Writes parts (bodies or assemblies, with all they instance) to a file; binary gzips it.</summary>
        public static int PART_transmit(int[] parts, string fileName, bool binary, int version)
        {
            int status = PART_transmit_b(parts, binary, version, out byte[] data);
            if (status != NoErrors)
            {
                return status;
            }

            try
            {
                // The stub writes the bytes straight to the named file, whereas the real kernel
                // passes file output to the application's frustrum functions. Any IOException or
                // access denial here, including a missing folder, is reported as
                // ErrorFileNotFound.
                File.WriteAllBytes(fileName, data);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Fail(ErrorFileNotFound, "cannot write " + fileName + ": " + e.Message);
            }

            return Ok();
        }

        public static int PART_transmit_b(int[] parts, bool binary, int version, out byte[] data)
        {
            data = null;
            int status = Check();
            if (status != NoErrors)
            {
                return status;
            }

            if (version > KernelVersion)
            {
                return Fail(ErrorBadArgument, "cannot write version " + version + "; newest is " + KernelVersion);
            }

            var order = new List<PkEntity>();
            foreach (int tag in parts)
            {
                status = Collect(tag, order);
                if (status != NoErrors)
                {
                    return status;
                }
            }

            var root = new XElement(RootElement, new XAttribute("version", version));
            foreach (var e in order)
            {
                root.Add(Write(e));
            }

            foreach (int tag in parts)
            {
                root.Add(new XElement("root", new XAttribute("ref", tag)));
            }

            var text = Encoding.UTF8.GetBytes(new XDocument(root).ToString());
            data = binary ? Zip(text) : text;
            return Ok();
        }

        /// <summary>Reads a transmit file; returns its root parts as new entities of this session.</summary>
        public static int PART_receive(string fileName, out int[] parts)
        {
            parts = new int[0];
            int status = Check();
            if (status != NoErrors)
            {
                return status;
            }

            if (!File.Exists(fileName))
            {
                return Fail(ErrorFileNotFound, "file not found: " + fileName);
            }

            return PART_receive_b(File.ReadAllBytes(fileName), out parts);
        }

        public static int PART_receive_b(byte[] data, out int[] parts)
        {
            parts = new int[0];
            int status = Check();
            if (status != NoErrors)
            {
                return status;
            }

            XElement root;
            try
            {
                // The stub chooses between gzip and plain text by looking for the two gzip magic
                // bytes. The real receive call is instead told the transmit format through its
                // options by the caller.
                var text = data.Length > 2 && data[0] == 0x1f && data[1] == 0x8b ? Unzip(data) : data;
                root = XDocument.Parse(Encoding.UTF8.GetString(text)).Root;
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidDataException || e is ArgumentException)
            {
                return Fail(ErrorCorruptFile, "not a transmit file: " + e.Message);
            }

            if (root == null || root.Name != RootElement)
            {
                return Fail(ErrorCorruptFile, "not a transmit file: root element is " + root?.Name);
            }

            int version = (int?)root.Attribute("version") ?? 0;
            if (version > KernelVersion)
            {
                return Fail(ErrorNewerVersion, "file version " + version + " is newer than the kernel (" + KernelVersion + ")");
            }

            var made = new List<PkEntity>();
            try
            {
                var map = new Dictionary<int, PkEntity>();
                foreach (var x in root.Elements().Where(x => x.Name != "root"))
                {
                    map[(int)x.Attribute("id")] = Read(x, map, made);
                }

                parts = root.Elements("root").Select(x => map[(int)x.Attribute("ref")].Tag).ToArray();
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is ArgumentNullException || e is IndexOutOfRangeException)
            {
                made.ForEach(m => entities.Remove(m.Tag));
                return Fail(ErrorCorruptFile, "corrupt transmit file: " + e.Message);
            }

            return Ok();
        }

        private static int Collect(int tag, List<PkEntity> order)
        {
            int status = Find(tag, out PkEntity e);
            if (status != NoErrors)
            {
                return status;
            }

            if (order.Contains(e))
            {
                return NoErrors;
            }

            if (e is PkAssembly a)
            {
                foreach (var i in a.Instances)
                {
                    status = Collect(i.Part, order);
                    if (status != NoErrors)
                    {
                        return status;
                    }
                }
            }
            else if (!(e is PkBody))
            {
                return Fail(ErrorWrongClass, "only bodies and assemblies can be transmitted");
            }

            order.Add(e);
            return NoErrors;
        }

        private static XElement Write(PkEntity e)
        {
            var x = Common(new XElement(e is PkBody ? "body" : "assembly", new XAttribute("id", e.Tag)), e);
            if (e is PkBody b)
            {
                x.Add(new XAttribute("type", b.Type));
                foreach (var f in b.Faces)
                {
                    var fx = Common(new XElement("face"), f);
                    fx.Add(new XElement("loop", Points(f.Outer)));
                    f.Inner.ForEach(l => fx.Add(new XElement("hole", Points(l))));
                    x.Add(fx);
                }

                foreach (var g in b.Edges)
                {
                    x.Add(Common(new XElement("edge", new XAttribute("start", Points(new[] { g.Start })), new XAttribute("end", Points(new[] { g.End }))), g));
                }
            }
            else
            {
                foreach (var i in ((PkAssembly)e).Instances)
                {
                    x.Add(Common(new XElement("instance", new XAttribute("part", i.Part), new XAttribute("transform", Numbers(i.Transform))), i));
                }
            }

            return x;
        }

        private static XElement Common(XElement x, PkEntity e)
        {
            if (e.Identifier != 0)
            {
                x.Add(new XAttribute("identifier", e.Identifier));
            }

            if (!string.IsNullOrEmpty(e.Name))
            {
                x.Add(new XAttribute("name", e.Name));
            }

            if (e.Colour != null)
            {
                x.Add(new XAttribute("colour", string.Join(" ", e.Colour.Select(c => c.ToString("R", CultureInfo.InvariantCulture)))));
            }

            foreach (var a in e.IntAttributes)
            {
                x.Add(new XElement("attribute", new XAttribute("name", a.Key), new XAttribute("int", a.Value)));
            }

            foreach (var a in e.TextAttributes)
            {
                x.Add(new XElement("attribute", new XAttribute("name", a.Key), new XAttribute("text", a.Value)));
            }

            return x;
        }

        private static PkEntity Read(XElement x, Dictionary<int, PkEntity> map, List<PkEntity> made)
        {
            PkEntity e;
            if (x.Name == "body")
            {
                var b = Register(new PkBody { Type = (PkBodyType)Enum.Parse(typeof(PkBodyType), (string)x.Attribute("type")) }, PkClass.Body);
                made.Add(b);
                foreach (var fx in x.Elements("face"))
                {
                    var f = AddFace(b, ParsePoints(fx.Element("loop").Value), fx.Elements("hole").Select(h => ParsePoints(h.Value)).ToList(), (int?)fx.Attribute("identifier") ?? 0);
                    made.Add(f);
                    ReadCommon(fx, f);
                }

                foreach (var gx in x.Elements("edge"))
                {
                    var g = AddEdge(b, ParsePoints((string)gx.Attribute("start"))[0], ParsePoints((string)gx.Attribute("end"))[0], (int?)gx.Attribute("identifier") ?? 0);
                    made.Add(g);
                    ReadCommon(gx, g);
                }

                e = b;
            }
            else if (x.Name == "assembly")
            {
                var a = Register(new PkAssembly(), PkClass.Assembly);
                made.Add(a);
                foreach (var ix in x.Elements("instance"))
                {
                    var transform = ((string)ix.Attribute("transform")).Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    if (transform.Length != 16)
                    {
                        throw new FormatException("an instance transform needs 16 numbers");
                    }

                    var i = Register(new PkInstance { Owner = a, Part = map[(int)ix.Attribute("part")].Tag, Transform = transform }, PkClass.Instance);
                    made.Add(i);
                    ReadCommon(ix, i);
                    a.Instances.Add(i);
                }

                e = a;
            }
            else
            {
                throw new FormatException("unknown element " + x.Name);
            }

            ReadCommon(x, e);
            return e;
        }

        private static void ReadCommon(XElement x, PkEntity e)
        {
            e.Identifier = (int?)x.Attribute("identifier") ?? e.Identifier;
            e.Name = (string)x.Attribute("name") ?? string.Empty;
            var colour = (string)x.Attribute("colour");
            e.Colour = colour?.Split(' ').Select(c => float.Parse(c, CultureInfo.InvariantCulture)).ToArray();
            foreach (var a in x.Elements("attribute"))
            {
                if (a.Attribute("int") != null)
                {
                    e.IntAttributes[(string)a.Attribute("name")] = (int)a.Attribute("int");
                }
                else
                {
                    e.TextAttributes[(string)a.Attribute("name")] = (string)a.Attribute("text");
                }
            }
        }

        private static string Numbers(IEnumerable<double> values) =>
            string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        private static string Points(IEnumerable<double[]> points) => string.Join(";", points.Select(Numbers));

        private static List<double[]> ParsePoints(string text) =>
            text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(p => p.Length == 3 ? p : throw new FormatException("a point needs three numbers"))
                .ToList();

        private static byte[] Zip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }

                return output.ToArray();
            }
        }

        private static byte[] Unzip(byte[] data)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
