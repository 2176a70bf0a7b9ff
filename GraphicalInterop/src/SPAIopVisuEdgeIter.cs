/*
 * Opaque 24-byte native type whose static ReleaseVisuEdge passes the given pointer straight to the
 * matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuEdgeIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuEdge(SPAIopVisuEdgeIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuEdgeIter__STU_SPAIopVisuEdgeIter_delDtor(instance);
	}
}
