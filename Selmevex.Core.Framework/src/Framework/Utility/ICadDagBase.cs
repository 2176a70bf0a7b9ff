using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A node of the product structure (a component or an instance): it has a published name
    /// and a geometric signature.
    /// </summary>
    public interface ICadDagBase : ICadEntity
    {
        CadGeometricSignature GeometricSignature { get; set; }

        string PublishedName { get; set; }

        string OriginalPublishedName { get; }

        /// <summary>
        /// Replaces both the published name and the original published name.
        /// </summary>
        void ResetPublishedName(string name);

        void UpdateTimestamp();

        IEnumerable<DynamicObjectModel.DynamicAttributeId> GetImportedAttributeIds();
    }
}
