/*
 * Opaque 24-byte native type; its one static method, ReleaseMiscNoteParameters, passes the given
 * pointer straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopMiscNoteParametersIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseMiscNoteParameters(SPAIopMiscNoteParametersIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopMiscNoteParametersIter__STU_SPAIopMiscNoteParametersIter_delDtor(instance);
	}
}
