using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A request to add or change document properties of a PDF, and the run's id, metadata and
    /// priority.
    /// </summary>
    public class AddOrUpdateDocumentPropertiesServiceInputParameters
    {
        public string DocumentFilename { get; set; }

        public List<PdfProperty> Properties { get; set; }

        public Guid RunId { get; set; }

        public string RunMetaData { get; set; }

        public string RunPriority { get; set; }
    }
}
