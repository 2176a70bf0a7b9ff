/*
 * Identifies a view by its name and its owning component's fingerprint. WriteFields stores them
 * under "name" and "component", and the internal constructor reads the same keys, so the two must
 * change together. Equality and ordering use both values, while the hash uses the name alone.
 */
using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a named view: its name and the fingerprint of the owning component.
    /// </summary>
    [Serializable]
    public class ViewFingerprint : CoreFingerprint
    {
        internal const string KindName = "view";

        public ViewFingerprint(string viewName, ICoreFingerprint componentFingerprint)
        {
            ViewName = viewName;
            ComponentFingerprint = componentFingerprint;
        }

        internal ViewFingerprint(FingerprintFields fields)
            : this(fields.GetString("name"), fields.GetFingerprint("component"))
        {
        }

        protected override string Kind => KindName;

        public string ViewName { get; }

        public ICoreFingerprint ComponentFingerprint { get; }

        public override string GetTargetName()
        {
            // A view with a null name reports an empty target name.
            return ViewName ?? string.Empty;
        }

        /// <summary>
        /// Only the component fingerprint is fixed, and only when it is a CoreFingerprint. The view
        /// itself is returned, not a copy.
        /// </summary>
        public override ICoreFingerprint FixFingerprintEntityIds(Documents.ICadProduct product)
        {
            (ComponentFingerprint as CoreFingerprint)?.FixFingerprintEntityIds(product);
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("name", ViewName);
            fields.Add("component", ComponentFingerprint);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            ViewFingerprint view = (ViewFingerprint)other;
            // The static Equals treats two null component fingerprints as equal.
            return ViewName == view.ViewName && Equals(ComponentFingerprint, view.ComponentFingerprint);
        }

        protected override int GetSameKindHashCode()
        {
            // Hashing the name alone stays consistent with equality, because equal views always
            // have equal names. Views that differ only by component share a hash but remain
            // unequal.
            return HashOf(ViewName);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            ViewFingerprint view = (ViewFingerprint)other;
            int result = CompareNames(ViewName, view.ViewName);
            // The component is compared only when the names tie, and withTolerance is passed
            // through unchanged.
            return result != 0 ? result : CompareFingerprints(ComponentFingerprint, view.ComponentFingerprint, withTolerance);
        }
    }
}
