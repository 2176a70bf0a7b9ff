using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The files attached to a publication. The text form (ToString) is the paths separated by
    /// '|', as kept in the settings.
    /// </summary>
    [Serializable]
    public class FileAttachments
    {
        private readonly List<string> files;

        /// <summary>The attachments of the files; with copy the list is copied, so later changes of
        /// the given list do not reach these attachments.</summary>
        public FileAttachments(IEnumerable<string> files, bool copy)
        {
            var given = files ?? Enumerable.Empty<string>();
            this.files = copy || !(given is List<string>) ? given.Where(f => !string.IsNullOrEmpty(f)).ToList() : (List<string>)given;
        }

        public IList<string> Files
        {
            get { return files; }
        }

        public override string ToString()
        {
            return string.Join("|", files);
        }
    }
}
