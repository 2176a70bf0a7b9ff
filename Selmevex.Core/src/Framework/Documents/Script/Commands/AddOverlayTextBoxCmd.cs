/*
 * Creates, updates, moves and deletes overlay text boxes on the product's root export component.
 * Each argument set is tied to its box by a fingerprint: ExecuteCommand finds the box by the
 * fingerprint's name, or creates it and writes the new fingerprint and owner back into the
 * arguments. It then copies the stored appearance onto the box. Deletions and moves go through
 * RemoveOverlayTextBoxFromComponent, and the occurrence tree is rebuilt once at the end if boxes
 * were created or removed.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class AddOverlayTextBoxCmd : CadFingerprintBasedCmd, IAddOverlayTextBoxCmd
    {
        public AddOverlayTextBoxCmd() : base("AddOverlayTextBoxCmd", "", 0, 0)
        {
        }

        public override CommandSets.ICommandArgs CreateCommandArgs()
        {
            return new AddOverlayTextBoxCmdArgs(CommandName);
        }

        public override string CommandName => "AddOverlayTextBoxCmd";

        /// <summary>
        /// Maps a box description back to its live CAD object. The first argument set whose
        /// OverlayTextBox equals the given one supplies the fingerprint for the product search.
        /// Returns null when there is no root export component or no matching argument set.
        /// </summary>
        public ICadOverlayTextBox FindOverlayTextBoxFromOverlayTextBox(IOverlayTextBox overlayTextBox)
        {
            ICadProduct cadProduct = CadProduct;
            if (cadProduct.RootComponentForExport == null)
            {
                return null;
            }

            var matchingArgs = CommandArgsList.Cast<AddOverlayTextBoxCmdArgs>()
                                                                 .Where(action => action.OverlayTextBox.Equals(overlayTextBox))
                                                                 .FirstOrDefault();

            if (matchingArgs == null)
            {
                return null;
            }

            return cadProduct.FindOverlayTextBoxByFingerprint(matchingArgs.Fingerprint) as ICadOverlayTextBox;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument document, 
                                                       System.Collections.Generic.IEnumerable<ICommandArgs> argsList, 
                                                       ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            ICommandOutputArgs outArgs = new CoreCommandOutputArgs() { Success = true };
            ICadProduct product = CadProduct;
            bool productChanged = false;
            foreach (AddOverlayTextBoxCmdArgs action in argsList)
            {
                // Read for each argument set. Without a root component the set gets an ERROR
                // problem and is skipped.
                ICadDagComponent ownerComponent = product.RootComponentForExport;
                if (ownerComponent == null)
                {
                    outArgs.AddProblem(new CommandArgumentProblems(action.ActionId, CommandName, "", ECommandErrorClassification.ERROR, "Unable to add overlay text box because there is no top level component."));
                    continue;
                }

                // if moved instances
                if (action.Fingerprint != null && action.OverlayTextBox.OwnerComponent != null)
                {
                    ICadDagComponent fingerprintComponent = product.FindEntityByFingerprint(action.OverlayTextBox.OwnerComponent) as ICadDagComponent;
                    // A box whose recorded owner resolves to a component other than the current
                    // root is removed from that old owner first. Problems from that removal go
                    // into a throwaway result and are not reported.
                    if (fingerprintComponent != null && fingerprintComponent != ownerComponent)
                    {
                        ICommandOutputArgs tempOutArgs = new CoreCommandOutputArgs();
                        RemoveOverlayTextBoxFromComponent(action, ref tempOutArgs, fingerprintComponent);
                    }
                }

                // Deletion always marks the product changed, even when no box was resolved and
                // removed.
                if (action.ExecuteMode == EExecuteType.DELETE)
                {
                    RemoveOverlayTextBoxFromComponent(action, ref outArgs, ownerComponent);
                    productChanged = true;
                    continue;
                }

                ICadOverlayTextBox overlayTextBox = null;

                // Existing boxes are matched by the fingerprint's name within the root component
                // only.
                if (action.Fingerprint != null)
                {
                    overlayTextBox = product.FindOverlayTextBoxByName(ownerComponent.Id, ((OverlayTextBoxFingerprint)action.Fingerprint).Name);
                }

                if (overlayTextBox == null)
                {
                    // The new box is named after the action id in invariant culture, so action 42
                    // gives "42". Its fingerprint and owner are saved into the arguments so later
                    // runs find this box instead of creating another.
                    overlayTextBox = OverlayTextBoxHelpers.GenerateOverlayTextBox(ownerComponent,
                        action.ActionId.ToString(CultureInfo.InvariantCulture), action.ActionId);
                    action.Fingerprint = overlayTextBox.Fingerprint;
                    action.OverlayTextBox.OwnerComponent = ownerComponent.Fingerprint;
                    productChanged = true;
                }

                // The published name is passed twice, as both the published name and the original
                // published name.
                OverlayTextBoxHelpers.SetOverlayTextBoxDisplayData(overlayTextBox, action.OverlayTextBox.PublishedName, action.OverlayTextBox.PublishedName);
                overlayTextBox.TextBoxBoxType = action.OverlayTextBox.TextBoxBoxType;
                overlayTextBox.TextBoxLeaderLineType = action.OverlayTextBox.TextBoxLeaderLineType;
                overlayTextBox.TextBoxBorderWidth = action.OverlayTextBox.TextBoxBorderWidth;
                overlayTextBox.TextBoxBorderColor = action.OverlayTextBox.TextBoxBorderColor;
                overlayTextBox.TextBoxBackgroundColor = action.OverlayTextBox.TextBoxBackgroundColor;
                // The leader line start takes the argument's 3D anchor point and its presence
                // flag.
                overlayTextBox.HasLeaderLineStart = action.OverlayTextBox.HasLeaderLine3dAnchorPoint;
                overlayTextBox.LeaderLineStart = action.OverlayTextBox.LeaderLine3dAnchorPoint;
                overlayTextBox.LeaderLineEnd = action.OverlayTextBox.LeaderLineEnd;
                overlayTextBox.TextBoxWidth = action.OverlayTextBox.TextBoxWidth;
                overlayTextBox.RichText = action.OverlayTextBox.RichText;
            }

            // Updating an existing box's properties does not set productChanged, so only creation
            // or deletion triggers the rebuild.
            if (productChanged)
            {
                var product2 = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();
                product2.RebuildOccurrenceTree();
            }

            return outArgs;
        }

        /// <summary>
        /// Rebinds the argument's fingerprint against the current document and adds any rebinding
        /// problems to the result the caller passes in. The resolved box is removed from the given
        /// component; if nothing resolves, nothing is removed and execution continues.
        /// </summary>
        private void RemoveOverlayTextBoxFromComponent(AddOverlayTextBoxCmdArgs action, ref ICommandOutputArgs outArgs, ICadDagComponent ownerComponent)
        {
            ICadEntity entity = CadCommand.RebindFingerprint(action.Fingerprint, CoreToolkitFactory.Instance.GetCadDocument(),
                action, ref outArgs);
            // invalid tag keep going
            if (entity != null)
                ownerComponent.RemoveOverlayTextBox((ICadOverlayTextBox)entity);
        }
    }
}
