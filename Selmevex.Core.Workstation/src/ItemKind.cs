/*
 * Declares an internal enumeration of three kinds, numbered 0, 1 and 2.
 */
namespace Selmevex.Core.Workstation
{
	internal enum ItemKind
	{
		First = 0,
		Second = 1,
		Third = 2
	}
}
