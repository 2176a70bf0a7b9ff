/*
 * Opaque 24-byte native type; its static ReleaseVisuPSReference method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuPSReferenceIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuPSReference(SPAIopVisuPSReferenceIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuPSReferenceIter__STU_SPAIopVisuPSReferenceIter_delDtor(instance);
	}
}
