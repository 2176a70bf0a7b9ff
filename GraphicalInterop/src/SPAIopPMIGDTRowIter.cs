/*
 * Opaque 24-byte native type whose static ReleasePMIGDTRow method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIGDTRowIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIGDTRow(SPAIopPMIGDTRowIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIGDTRowIter__STU_SPAIopPMIGDTRowIter_delDtor(instance);
	}
}
