/*
 * Opaque 24-byte native type; its static ReleasePMIModifiedDatum method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMIModifiedDatumIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMIModifiedDatum(SPAIopPMIModifiedDatumIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMIModifiedDatumIter__STU_SPAIopPMIModifiedDatumIter_delDtor(instance);
	}
}
