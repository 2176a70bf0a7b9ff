using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.Globalization;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An imported non-3D document (a PDF, for example) held in the CAD document as a list of
    /// page images.
    /// </summary>
    public interface ICadDocDocument : ICadEntity, IDynamicObjectWithHierarchy, IDisposable
    {
        IEnumerable<ICadDocDocumentPage> Pages { get; }

        int TruePageCount { get; }

        string PathToPdfFile { get; }

        BindingList<DisplayedDocumentImageInfo> CachedImageSource { get; set; }

        bool IsTruncated { get; }

        ICadDocDocumentPage GetPage(int pageNumber);
    }
}
