/*
 * Opaque 24-byte native type whose static ReleaseVisuPolygon method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuPolygonIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuPolygon(SPAIopVisuPolygonIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuPolygonIter__STU_SPAIopVisuPolygonIter_delDtor(instance);
	}
}
