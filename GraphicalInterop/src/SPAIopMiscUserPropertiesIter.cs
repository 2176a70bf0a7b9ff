/*
 * Opaque 24-byte native type; its one static method, ReleaseMiscUserProperties, passes the given
 * pointer straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopMiscUserPropertiesIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseMiscUserProperties(SPAIopMiscUserPropertiesIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopMiscUserPropertiesIter__STU_SPAIopMiscUserPropertiesIter_delDtor(instance);
	}
}
