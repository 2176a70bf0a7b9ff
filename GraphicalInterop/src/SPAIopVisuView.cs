/*
 * Opaque 24-byte native type whose static ReleaseVisuView passes the given pointer straight to the
 * matching GraphicalInteropUtil delDtor routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24), NativeCppClass]
internal struct SPAIopVisuView
{
	private long dummy;
	[SpecialName]
	public unsafe static void ReleaseVisuView(SPAIopVisuView* instance)
	{
		GraphicalInteropUtil.STU_SPAIopVisuView__STU_SPAIopVisuView_delDtor(instance);
	}
}
