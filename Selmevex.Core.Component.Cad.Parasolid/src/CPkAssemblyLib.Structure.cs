/*
 * Wraps kernel calls for assemblies: creating one, reading and setting its name, listing and
 * deleting its instances, and flattening it into a single body. ConvertAssemblyToPart drives the
 * flattening through CollectPlacedCopies, which walks the instance tree depth first, carries the
 * combined placement down into sub-assemblies and adds a moved copy of each part body to a shared
 * list, which is then united into its first entry.
 */
using System.Collections.Generic;
using PkKernel;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class CPkAssemblyLib
    {
        /// <summary>
        /// A new empty assembly, or 0 when the kernel refuses.
        /// </summary>
        public static int CreateAssembly()
        {
            PkUtil.CheckForError(PK.ASSEMBLY_create_empty(out int assembly));
            return assembly;
        }

        public static string GetName(int inAssemblyId)
        {
            PkUtil.CheckForError(PK.ENTITY_ask_name(inAssemblyId, out string name));
            return name;
        }

        public static void SetName(int inAssemblyId, string inName)
        {
            PkUtil.CheckForError(PK.ENTITY_set_name(inAssemblyId, inName));
        }

        public static List<int> GetInstanceIds(int inAssemblyId)
        {
            PkUtil.CheckForError(PK.ASSEMBLY_ask_instances(inAssemblyId, out int[] instances));
            return new List<int>(instances);
        }

        /// <summary>
        /// Deletes every instance of the assembly; the parts they referenced stay.
        /// </summary>
        public static void ClearAllInstances(int inAssemblyId)
        {
            foreach (int instance in GetInstanceIds(inAssemblyId))
            {
                PkUtil.CheckForError(PK.ENTITY_delete(instance));
            }
        }

        /// <summary>
        /// One new body holding a placed copy of every part below the assembly, or -1 when the
        /// assembly holds no part.
        /// </summary>
        public static int ConvertAssemblyToPart(int inAssemblyId)
        {
            var copies = new List<int>();
            CollectPlacedCopies(inAssemblyId, PkGeometry.Identity(), copies);
            if (copies.Count == 0)
            {
                return -1;
            }

            // The first copy becomes the target of the unite and the rest are its tools; with only
            // one part, no unite is called and that copy is returned as is.
            int result = copies[0];
            copies.RemoveAt(0);
            if (copies.Count > 0 && PkUtil.CheckForError(PK.BODY_unite(result, copies.ToArray())))
            {
                return -1;
            }

            return result;
        }

        private static void CollectPlacedCopies(int inAssemblyId, double[] inTransform, List<int> outCopies)
        {
            foreach (int instance in GetInstanceIds(inAssemblyId))
            {
                PK.INSTANCE_ask(instance, out int owner, out int part, out double[] placement);
                // The instance's own placement is combined with the transform inherited from the
                // assemblies above, so a part two levels down gets both placements; at the top the
                // inherited transform is the identity.
                double[] transform = PkUtil.ToPk(PkUtil.FromPk(placement).Multiply(PkUtil.FromPk(inTransform)));
                PK.ENTITY_ask_class(part, out PkClass cls);
                // A sub-assembly is not copied itself; the walk goes into it with the combined
                // transform, so only part bodies reach outCopies.
                if (cls == PkClass.Assembly)
                {
                    CollectPlacedCopies(part, transform, outCopies);
                }
                else if (!PkUtil.CheckForError(PK.BODY_copy(part, out int copy)))
                {
                    PK.BODY_transform(copy, transform);
                    outCopies.Add(copy);
                }
            }
        }
    }
}
