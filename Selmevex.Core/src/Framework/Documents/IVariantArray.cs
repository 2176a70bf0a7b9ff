/*
 * Tags the value type held in variant data and the geometry kind of blobs.
 */
using System.Runtime.CompilerServices;

namespace Selmevex.Core.Framework.Documents
{
	public enum EVariantDataType
	{
		EBool,
		EDouble,
		EUndefined,
		EString,
		EInt
	}

	public enum EBlobDataType
	{
		EBrep,
		EMesh,
		EUndefined
	}
}
