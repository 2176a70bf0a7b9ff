/*
 * Opaque 24-byte native type; its static ReleasePMIZoneModifier method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIZoneModifierIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIZoneModifier(SPAIopPMIZoneModifierIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIZoneModifierIter__STU_SPAIopPMIZoneModifierIter_delDtor(instance);
	}
}
