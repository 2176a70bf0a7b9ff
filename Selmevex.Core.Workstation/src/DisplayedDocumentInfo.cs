/*
 * Read-only holder that pairs an action id and a separate id with a bindable list of document
 * images; every value is fixed at construction.
 */
using Selmevex.Core.Framework.Documents;
using System.ComponentModel;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Holds the documents being displayed
    /// </summary>
    public class DisplayedDocumentInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="displayedDocumentImages"></param>
        /// <param name="id"></param>
        public DisplayedDocumentInfo(int actionId, BindingList<DisplayedDocumentImageInfo> displayedDocumentImages, int id)
        {
            // Both ids are int and sit at opposite ends of the parameter list (actionId first, id
            // last), so a swapped call still compiles.
            this.actionId = actionId;
            // Keeps the caller's list by reference: readonly only stops the field being
            // reassigned, so items added or removed through the BindingList show up in
            // DisplayedDocumentImages.
            this.displayedDocuments = displayedDocumentImages;
            this.id = id;
        }

        private readonly BindingList<DisplayedDocumentImageInfo> displayedDocuments;
        public BindingList<DisplayedDocumentImageInfo> DisplayedDocumentImages
        {
            get { return this.displayedDocuments; }
        }

        private readonly int actionId;
        public int ActionId
        {
            get { return this.actionId; }
        }

        private readonly int id;
        public int Id
        {
            get { return this.id; }
        }
    }
}
