/*
 * Opaque 24-byte native type whose static ReleaseVisuViewIter method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuViewIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuViewIter(SPAIopVisuViewIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuViewIter__STU_SPAIopVisuViewIter_delDtor(instance);
	}
}
