/*
 * Opaque 24-byte native type whose static ReleasePMICapture method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMICaptureIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMICapture(SPAIopPMICaptureIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMICaptureIter__STU_SPAIopPMICaptureIter_delDtor(instance);
	}
}
