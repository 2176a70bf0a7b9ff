/*
 * Opaque 24-byte native type; its static ReleasePMIAnnotationView method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIAnnotationViewIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIAnnotationView(SPAIopPMIAnnotationViewIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIAnnotationViewIter__STU_SPAIopPMIAnnotationViewIter_delDtor(instance);
	}
}
