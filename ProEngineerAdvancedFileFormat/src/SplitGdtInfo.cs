/*
 * Declares the PMI import scope options, the toolkit error codes 0, -40 and -92, and a pairing of
 * an annotation with its copy.
 */
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public enum EPmiScope
	{
		TopLevel,
		All,
		None,
		DisplayedInViews
	}

	public enum ProToolkitErrorCodes
	{
		NoError = 0,
		NoLicense = -40,
		NoAppLicense = -92
	}

	public class SplitGdtInfo
	{
		public ICadGdtAnnotation gdtOriginal;
		public ICadGdtAnnotation gdtCopy;
	}
}
