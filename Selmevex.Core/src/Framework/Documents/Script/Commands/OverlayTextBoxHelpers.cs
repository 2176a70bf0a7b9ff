using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    /// <summary>
    /// Utility for script commands that need to construct overlay text boxes.  Note that the created overlay text box operation is not undoable.
    /// </summary>
    public static class OverlayTextBoxHelpers
    {
        /// <summary>
        /// Creates a new cad overlay textbox object under ownerComponent.  Note that this operation is not undoable.
        /// </summary>
        /// <param name="ownerComponent">The component to add the overlay to.</param>
        /// <param name="guidId">GUID used to identify the generated overlay.</param>
        /// <param name="actionId">The action id to attribute to this overlay text box creation operation.</param>
        /// <returns>The associated newly created overlay text box (note you must fully update and init it before using it).</returns>
        public static ICadOverlayTextBox GenerateOverlayTextBox(ICadDagComponent ownerComponent, string guidId, int actionId)
        {
            // The guid string serves as both identifier and name of the new box.
            var generatedTextBox = ownerComponent.CreateCadOverlayTextBox(guidId);
            generatedTextBox.ActionId = actionId;
            generatedTextBox.Name = guidId;

            // The box is attached only after its action id and name are set.
            ownerComponent.AddOverlayTextBox(generatedTextBox);
            return generatedTextBox;
        }

        /// <summary>
        /// Sets the display name of a generated overlay text box.
        /// </summary>
        /// <param name="generatedOverlayTextBox">The overlay text box instance.</param>
        /// <param name="publishedName">The published name to use for this overlay text box.</param>
        /// <param name="originalPublishedName">The name that was set when this overlay was generated.</param>
        public static void SetOverlayTextBoxDisplayData(ICadOverlayTextBox generatedOverlayTextBox, string publishedName, string originalPublishedName)
        {
            // Both names are stored as given; no check is made that either is non-empty.
            generatedOverlayTextBox.PublishedName = publishedName;        
            generatedOverlayTextBox.OriginalPublishedName = originalPublishedName;
        }
    }
}
