/*
 * Opaque 24-byte native type whose static ReleaseVisuChild method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuChildIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuChild(SPAIopVisuChildIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuChildIter__STU_SPAIopVisuChildIter_delDtor(instance);
	}
}
