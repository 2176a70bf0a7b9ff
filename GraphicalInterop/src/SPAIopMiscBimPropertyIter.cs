/*
 * Opaque 24-byte native type; its static ReleaseMiscBimProperty method passes the given pointer
 * straight to the matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopMiscBimPropertyIter
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseMiscBimProperty(SPAIopMiscBimPropertyIter* instance)
	{
		GraphicalInteropUtil.STU_SPAIopMiscBimPropertyIter__STU_SPAIopMiscBimPropertyIter_delDtor(instance);
	}
}
