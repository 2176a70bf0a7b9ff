/*
 * Opaque 24-byte native type whose static ReleaseEntity passes the given pointer straight to the
 * matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopEntityIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseEntity(SPAIopEntityIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopIGESEntityIter__STU_SPAIopIGESEntityIter_delDtor(instance);
	}
}
