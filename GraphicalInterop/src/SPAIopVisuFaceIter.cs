/*
 * Opaque 24-byte native type whose static ReleaseVisuFace passes the given pointer straight to the
 * matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuFaceIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuFace(SPAIopVisuFaceIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuFaceIter__STU_SPAIopVisuFaceIter_delDtor(instance);
	}
}
