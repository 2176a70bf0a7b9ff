/*
 * Opaque 24-byte native type; its static ReleasePMIDatumTarget method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIDatumTargetIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIDatumTarget(SPAIopPMIDatumTargetIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIDatumTargetIter__STU_SPAIopPMIDatumTargetIter_delDtor(instance);
	}
}
