/*
 * Opaque 24-byte native type whose static ReleaseVisuCapture method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuCaptureIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuCapture(SPAIopVisuCaptureIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuCaptureIter__STU_SPAIopVisuCaptureIter_delDtor(instance);
	}
}
