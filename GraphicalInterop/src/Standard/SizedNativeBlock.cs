/*
 * A 32-byte native-layout struct whose AssignFrom hands both pointers to bfw, and does nothing
 * when destination is null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Standard
{
	[UnsafeValueType]
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	public struct SizedNativeBlock
	{
		private long storage;

		[SpecialName]
		public unsafe static void AssignFrom(SizedNativeBlock* destination, SizedNativeBlock* source)
		{
			if (destination != null)
			{
				GraphicalInteropUtil.bfw(destination, source);
			}
		}
	}
}
