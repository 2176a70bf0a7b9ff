/*
 * Opaque 24-byte native type whose static ReleasePMIDatumRef method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIDatumRefIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIDatumRef(SPAIopPMIDatumRefIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIDatumRefIter__STU_SPAIopPMIDatumRefIter_delDtor(instance);
	}
}
