/*
 * Opaque 24-byte native type whose static ReleaseVisuText passes the given pointer straight to the
 * matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuTextIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuText(SPAIopVisuTextIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuTextIter__STU_SPAIopVisuTextIter_delDtor(instance);
	}
}
