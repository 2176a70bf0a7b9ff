/*
 * Opaque 24-byte native type whose static ReleaseVisuPointSet method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuPointSet
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuPointSet(SPAIopVisuPointSet* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuPointSet__STU_SPAIopVisuPointSet_delDtor(instance);
	}
}
