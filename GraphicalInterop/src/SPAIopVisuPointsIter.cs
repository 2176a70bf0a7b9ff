/*
 * Opaque 24-byte native type whose static ReleaseVisuPoints method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuPointsIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuPoints(SPAIopVisuPointsIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuPointsIter__STU_SPAIopVisuPointsIter_delDtor(instance);
	}
}
