/*
 * Opaque 24-byte native type whose static ReleaseVisuId passes the given pointer straight to the
 * matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuIDIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuId(SPAIopVisuIDIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuIDIter__STU_SPAIopVisuIDIter_delDtor(instance);
	}
}
