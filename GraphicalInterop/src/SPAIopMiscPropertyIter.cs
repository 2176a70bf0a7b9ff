/*
 * Opaque 24-byte native type whose static ReleaseMiscProperty method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopMiscPropertyIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseMiscProperty(SPAIopMiscPropertyIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopMiscPropertyIter__STU_SPAIopMiscPropertyIter_delDtor(instance);
	}
}
