// Part of the stand-in for the CAD system's "save as" of a part to the geometry kernel's transmit
// format (.x_t/.x_b): each body of the part becomes a kernel body through the kernel stand-in
// (stubs/PkKernel), its faces named after their model (or entity) names and coloured with the
// first colour found on face, feature, body or document, as the CAD system's export writes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PkKernel;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>Writes a part's bodies as a kernel transmit file.</summary>
    public static class PartExport
    {
        /// <summary>Whether a file name asks for the kernel's transmit format.</summary>
        public static bool IsKernelFile(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            return extension == ".x_t" || extension == ".x_b" || extension == ".xmt_txt" || extension == ".xmt_bin";
        }

        /// <summary>Writes the part; returns 0, or the kernel's error code.</summary>
        public static int Write(SwPartDocument part, string fileName)
        {
            bool started = !PK.SESSION_is_running;
            if (started)
            {
                PK.SESSION_start();
            }
            var tags = new List<int>();
            try
            {
                foreach (var body in part.Bodies.Where(b => b.Faces.Count > 0))
                {
                    var loops = body.Faces.Select(f => f.Outer.ToArray()).ToList();
                    int status = PK.BODY_create(body.BodyType == (int)swBodyType_e.swSolidBody ? PkBodyType.Solid : PkBodyType.Sheet, loops, out int tag);
                    if (status != PK.NoErrors)
                    {
                        return status;
                    }
                    tags.Add(tag);
                    PK.ENTITY_set_name(tag, body.Name ?? string.Empty);
                    PK.BODY_ask_faces(tag, out int[] faces);
                    for (int i = 0; i < faces.Length && i < body.Faces.Count; i++)
                    {
                        var face = body.Faces[i];
                        foreach (var hole in face.Holes)
                        {
                            PK.FACE_add_hole(faces[i], hole.ToArray());
                        }
                        string name = !string.IsNullOrEmpty(face.ModelName) ? face.ModelName : part.GetEntityName(face);
                        if (!string.IsNullOrEmpty(name))
                        {
                            PK.ENTITY_set_name(faces[i], name);
                        }
                        var colour = Colour(face.MaterialPropertyValues) ?? Colour(face.Feature?.Colour)
                                     ?? Colour(body.MaterialPropertyValues2) ?? Colour(part.MaterialPropertyValues);
                        if (colour != null)
                        {
                            PK.ENTITY_set_colour(faces[i], (float)colour[0], (float)colour[1], (float)colour[2]);
                        }
                    }
                }
                bool binary = fileName.EndsWith(".x_b", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".xmt_bin", StringComparison.OrdinalIgnoreCase);
                return PK.PART_transmit(tags.ToArray(), fileName, binary, PK.KernelVersion);
            }
            finally
            {
                foreach (int tag in tags)
                {
                    PK.ENTITY_delete(tag);
                }
                if (started)
                {
                    PK.SESSION_stop();
                }
            }
        }

        /// <summary>The r, g, b of material values; null when there are none or all are -1 (no colour).</summary>
        private static double[] Colour(object materialValues)
        {
            var values = materialValues as double[];
            return values == null || values.Length < 3 || values.All(v => Math.Abs(v + 1) < 1e-5) ? null : values;
        }
    }
}
