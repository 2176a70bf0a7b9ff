using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The workstation's clipboard: the ids of the occurrences cut or copied and how.
    /// </summary>
    public class CadTransformerClipboardInfo
    {
        private readonly List<int> occurrences = new List<int>();

        /// <summary>Raised whenever the clipboard's content changes.</summary>
        public event EventHandler Modified;

        public ClipboardOperation ClipboardOperationType { get; private set; }

        /// <summary>The ids of the occurrences on the clipboard, in the order added.</summary>
        public IEnumerable<int> Occurrences
        {
            get { return occurrences.ToList(); }
        }

        public int Count
        {
            get { return occurrences.Count; }
        }

        public bool ClipboardContainsValidData
        {
            get { return occurrences.Count > 0; }
        }

        /// <summary>
        /// Replaces the content with the given occurrences; false (and the clipboard left as it
        /// was) when there are none.
        /// </summary>
        public bool AddToClipboard(ClipboardOperation operation, IEnumerable<ICadComponentOccurrence> componentOccurrences)
        {
            var ids = componentOccurrences == null ? new List<int>() : componentOccurrences.Where(o => o != null).Select(o => o.Id).Distinct().ToList();
            if (ids.Count == 0)
            {
                return false;
            }
            occurrences.Clear();
            occurrences.AddRange(ids);
            ClipboardOperationType = operation;
            OnModified();
            return true;
        }

        public bool ContainsOccurrence(int occurrenceId)
        {
            return occurrences.Contains(occurrenceId);
        }

        private void OnModified()
        {
            if (Modified != null)
            {
                Modified(this, EventArgs.Empty);
            }
        }
    }
}
