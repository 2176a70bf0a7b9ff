/*
 * Opaque 24-byte native type; its static ReleasePMIAnnotation method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIAnnotationIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIAnnotation(SPAIopPMIAnnotationIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIAnnotationIter__STU_SPAIopPMIAnnotationIter_delDtor(instance);
	}
}
