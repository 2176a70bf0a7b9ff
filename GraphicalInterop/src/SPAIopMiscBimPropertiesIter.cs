/*
 * Opaque 24-byte native type; its static ReleaseMiscBimProperties passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopMiscBimPropertiesIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseMiscBimProperties(SPAIopMiscBimPropertiesIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopMiscBimPropertiesIter__STU_SPAIopMiscBimPropertiesIter_delDtor(instance);
	}
}
