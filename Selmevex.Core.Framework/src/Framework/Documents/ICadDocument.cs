using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.Remoting;
using System.Xml.Serialization;
using Selmevex.Core.Collections;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A loaded CAD document: owns the product (geometry and structure), the imported documents
    /// and files, the import reports and the entity id allocator.
    /// </summary>
    public interface ICadDocument : IDocument, IDisposable
    {
        int Id { get; }

        /// <summary>Turns entity ids written as text into selectable items.</summary>
        EntitySolutions Solutions { get; }

        Version Version { get; }

        ICadEntity Workspace { get; }

        bool HasAnyData { get; }

        int HighestAllocatedId { get; }

        IEnumerable<ICadDocDocument> Documents { get; }

        IEnumerable<ICadDocDocumentPage> DocumentPages { get; }

        int FileCount { get; }

        IEnumerable<ImportExportReport> ImportExportReports { get; }

        ICadProduct GetProduct();

        int AllocateNewId();

        void SetHighestAllocatedId(int id);

        void AddDocument(ICadDocDocument document);

        void AddFile(ICadDocFile file);

        void AddImportExportReport(ImportExportReport report);

        /// <summary>
        /// Adds an assembly read elsewhere (e.g. by a translator) under the product's root, and
        /// moves the id counter past the ids it uses.
        /// </summary>
        void AppendAssemblyToProduct(ICadAssembly cadAssembly, int highestAllocatedId);

        ImportExportReport GetImportExportReport(int actionId);

        /// <summary>
        /// The report of the import or export action, made and added when there is none yet.
        /// </summary>
        ImportExportReport GetOrCreateImportExportReport(int actionId);

        void DocModifyNotification(object sender, DocUpdateArgs args);

        void NotifyObservers();

        /// <summary>
        /// Tells the observers in one notification that the colours of the given entities changed.
        /// </summary>
        void SetColorForMultipleEntities(List<int> entityIds);

        void FlushOccurrenceAttributeBuffer();

        /// <summary>
        /// Keeps data for a later step of the same import (see UnshelveTemporaryData).
        /// </summary>
        void ShelveTemporaryData(object data);

        object UnshelveTemporaryData();

        /// <summary>
        /// Makes the first of the views the document's default view.
        /// </summary>
        void AssignDefaultView(List<INamedView> views);

        bool RemoveImportExportReport(ImportExportReport report);

        void Clear();

        IEventBroker EventBroker { get; set; }

        ICadDocDocument GetDocument(int entityId);

        ICadDocDocumentPage GetDocumentPage(int id);

        bool Has3DData { get; }

        bool HasNon3DData { get; }
    }
}
