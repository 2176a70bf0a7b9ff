/*
 * Wraps kernel instance calls: creating an instance of a part or assembly under an owner assembly,
 * reading back its referenced entity, owner and transform, and setting its transform and name.
 * Kernel errors pass through PkUtil.CheckForError, whose result is not checked here, so each
 * getter returns the out value it reads even after a reported error.
 */
using PkKernel;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class CPkInstanceLib
    {
        /// <summary>
        /// Places the part or assembly in the owner assembly; 0 when the kernel refuses.
        /// </summary>
        public static int CreateInstance(int inOwnerAssemblyId, int inReferencedEntityId, Matrix4x4 inPlacement)
        {
            // A null placement is replaced by a default-constructed Matrix4x4 before conversion to
            // kernel form.
            PkUtil.CheckForError(PK.INSTANCE_create(inOwnerAssemblyId, inReferencedEntityId, PkUtil.ToPk(inPlacement ?? new Matrix4x4()), out int instance));
            return instance;
        }

        public static int GetInstancedEntityId(int inInstanceId)
        {
            // GetOwnerAssemblyId and GetPlacement make this same query; each method keeps just one
            // of its out values.
            PkUtil.CheckForError(PK.INSTANCE_ask(inInstanceId, out int assembly, out int part, out double[] transform));
            return part;
        }

        public static int GetOwnerAssemblyId(int inInstanceId)
        {
            PkUtil.CheckForError(PK.INSTANCE_ask(inInstanceId, out int assembly, out int part, out double[] transform));
            return assembly;
        }

        /// <summary>
        /// The placement; identity when the instance cannot be read.
        /// </summary>
        public static Matrix4x4 GetPlacement(int inInstanceId)
        {
            PkUtil.CheckForError(PK.INSTANCE_ask(inInstanceId, out int assembly, out int part, out double[] transform));
            return PkUtil.FromPk(transform ?? PkGeometry.Identity());
        }

        public static void SetPlacement(int inInstanceId, Matrix4x4 inPlacement)
        {
            PkUtil.CheckForError(PK.INSTANCE_set_transform(inInstanceId, PkUtil.ToPk(inPlacement)));
        }

        public static string GetName(int inInstanceId)
        {
            // Uses the same entity name calls as CPkFaceLib.GetName, so instances share the naming
            // of faces and parts.
            PkUtil.CheckForError(PK.ENTITY_ask_name(inInstanceId, out string name));
            return name;
        }

        public static void SetName(int inInstanceId, string inName)
        {
            PkUtil.CheckForError(PK.ENTITY_set_name(inInstanceId, inName));
        }
    }
}
