/*
 * Opaque 24-byte native type; its static ReleasePMIAnnotationSet method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIAnnotationSetIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIAnnotationSet(SPAIopPMIAnnotationSetIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIAnnotationSetIter__STU_SPAIopPMIAnnotationSetIter_delDtor(instance);
	}
}
