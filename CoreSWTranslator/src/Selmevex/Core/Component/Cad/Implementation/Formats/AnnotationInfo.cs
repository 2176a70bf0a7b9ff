using System.Collections.Generic;
using System.Reflection;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Represents the semantic and visual data for a single annotation created in 
    /// SolidWorks.
    /// </summary>
    [Obfuscation(Exclude = true)]
    class AnnotationInfo
    {
        /// <summary>
        /// Gets or sets the semantic data collection for the annotation instance. 
        /// </summary>
        internal IEnumerable<KeyValuePair<string, string>> semanticDataCollection;

        /// <summary>
        /// Gets or sets the collection of faces associated with the annotation.  
        /// </summary>
        internal Dictionary<int, List<int>> associatedFaceIds;

        /// <summary>
        /// Gets or sets the collection of primitives that represent the visual data for
        /// the annotation instance.  
        /// </summary>
        internal IPrimitives vizData;
    }
}
