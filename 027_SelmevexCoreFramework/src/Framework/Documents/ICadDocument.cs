using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A loaded CAD document: owns the product (geometry and structure), the imported documents
    /// and files, the import reports and the entity id allocator.
    /// </summary>
    public interface ICadDocument : IDocument, IDisposable
    {
        int Id { get; }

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

        ImportExportReport GetImportExportReport(int actionId);

        void DocModifyNotification(object sender, DocUpdateArgs args);

        void NotifyObservers();

        void FlushOccurrenceAttributeBuffer();

        object UnshelveTemporaryData();
    }
}
