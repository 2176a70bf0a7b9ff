/*
 * Carries an annotation's semantic key/value pairs and an int-to-int-list map of associated face
 * ids, with no behavior of its own.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System.Collections.Generic;

	/// <summary>
	///     Annotation Info
	/// </summary>
	internal class AnnotationInfo
	{
		internal IEnumerable<KeyValuePair<string, string>> semanticDataCollection;
		internal Dictionary<int, List<int>> associatedFaceIds;
	}
}
