using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Temporary fingerprint of the occurrences at a breadcrumb path, made by importers while
    /// building views. A two-id path starting with -999 stands for every occurrence made by the
    /// instance with the second id, and one starting with -666 for every occurrence of the
    /// component with the second id.
    /// </summary>
    [Serializable]
    public class TemporaryOccurrencesFingerprint : CoreFingerprint
    {
        internal const string KindName = "tempocc";

        public TemporaryOccurrencesFingerprint(CadDocBreadCrumbPath breadCrumbPath)
        {
            BreadCrumbPath = breadCrumbPath;
        }

        internal TemporaryOccurrencesFingerprint(FingerprintFields fields)
            : this(ToBreadCrumbPath(fields.GetIds("crumb")))
        {
            IsPartiallyVisible = fields.GetBool("partial");
        }

        protected override string Kind => KindName;

        public CadDocBreadCrumbPath BreadCrumbPath { get; }

        /// <summary>
        /// True when the entry only records that part of the occurrence's subtree is visible.
        /// </summary>
        public bool IsPartiallyVisible { get; set; }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("crumb", BreadCrumbPath?.Path);
            fields.Add("partial", IsPartiallyVisible);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            TemporaryOccurrencesFingerprint temporary = (TemporaryOccurrencesFingerprint)other;
            return IsPartiallyVisible == temporary.IsPartiallyVisible && ComparePaths(BreadCrumbPath, temporary.BreadCrumbPath) == 0;
        }

        protected override int GetSameKindHashCode()
        {
            int hash = IsPartiallyVisible ? 1 : 0;
            if (BreadCrumbPath != null)
            {
                foreach (int id in BreadCrumbPath.Path)
                {
                    hash = (hash * 397) ^ id;
                }
            }
            return hash;
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            TemporaryOccurrencesFingerprint temporary = (TemporaryOccurrencesFingerprint)other;
            int result = ComparePaths(BreadCrumbPath, temporary.BreadCrumbPath);
            return result != 0 ? result : IsPartiallyVisible.CompareTo(temporary.IsPartiallyVisible);
        }

        /// <summary>
        /// Orders breadcrumb paths by length, then id by id; a null path comes first.
        /// </summary>
        internal static int ComparePaths(CadDocBreadCrumbPath a, CadDocBreadCrumbPath b)
        {
            if (a == null || b == null)
            {
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            IList<int> first = a.Path;
            IList<int> second = b.Path;
            int result = first.Count.CompareTo(second.Count);
            for (int i = 0; result == 0 && i < first.Count; i++)
            {
                result = first[i].CompareTo(second[i]);
            }
            return result;
        }

        internal static CadDocBreadCrumbPath ToBreadCrumbPath(IEnumerable<int> ids)
        {
            CadDocBreadCrumbPath path = new CadDocBreadCrumbPath();
            foreach (int id in ids)
            {
                path.AddId(id);
            }
            return path;
        }
    }
}
