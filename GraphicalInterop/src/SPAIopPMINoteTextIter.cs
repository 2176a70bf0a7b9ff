/*
 * Opaque 24-byte native type whose static ReleasePMINoteText method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopPMINoteTextIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleasePMINoteText(SPAIopPMINoteTextIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopPMINoteTextIter__STU_SPAIopPMINoteTextIter_delDtor(instance);
	}
}
