/*
 * Subscribes the part document's destroy, new-selection and user-selection events to this
 * handler's methods, and unsubscribes the same three, so a detach undoes exactly what an attach
 * added.
 */
namespace Selmevex.Core.Solidworks.Addin
{
    public partial class PartEventHandler
    {
        /// <summary>
        /// Attaches the part's selection and destroy events.
        /// </summary>
        protected override bool OnAttachEventHandlers()
        {
            doc.DestroyNotify2 += OnDestroy;
            doc.NewSelectionNotify += OnNewSelection;
            doc.UserSelectionPostNotify += OnUserSelectionPostNotify;
            return true;
        }

        /// <summary>
        /// Detaches what OnAttachEventHandlers attached.
        /// </summary>
        protected override bool OnDetachEventHandlers()
        {
            // Each removal must name the same method as its addition above; an event left
            // subscribed keeps calling this handler after detaching.
            doc.DestroyNotify2 -= OnDestroy;
            doc.NewSelectionNotify -= OnNewSelection;
            doc.UserSelectionPostNotify -= OnUserSelectionPostNotify;
            return true;
        }
    }
}
