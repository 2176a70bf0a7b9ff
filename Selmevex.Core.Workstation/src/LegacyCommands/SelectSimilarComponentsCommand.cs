/*
 * Extends the selection to all occurrences of components whose geometric signature equals that of
 * a selected component. First, every component except the root assembly is indexed by signature in
 * a ListMap. Then, for each selected component, its own occurrences are added along with those of
 * matches of the same kind, where assemblies match assemblies and parts match parts. Results are
 * kept as dictionary keys, which become the new selection.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SelectSimilarComponentsCommand : SelectedEntityWatcher
    {
        public override string CommandName => "SelectSimilarComponents";

        public SelectSimilarComponentsCommand()
          : base("Select Similar Components", "Select components that are similar to the selected components")
        { }

        protected override void OnSelectionChanged()
        {
            CanExecute = CurrentSelection.IsAnyComponentOccurrenceSelected;
        }

        protected override void OnExecute(Core.Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            var components = new List<ICadDagComponent>(CurrentSelection.GetComponents());

            var newSelection = new Dictionary<ICadComponentOccurrence, bool>();
            
            var product = CadProduct;
            // Capacity hint from part count plus assembly count; the root assembly is left out of
            // the index, so it is never added as a match.
            var fingerprintToComponents = new ListMap<CadGeometricSignature, ICadDagComponent>(product.PartCount + product.AssemblyCount);
            foreach (var comp in product.Components)
            {
                if (comp != product.RootAssembly)
                {
                    // The cast requires each Fingerprint to be a ComponentFingerprint, and any
                    // other type throws InvalidCastException.
                    var signature = ((ComponentFingerprint)comp.Fingerprint).Signature;
                    fingerprintToComponents.Add(signature, comp);
                }
            }

            foreach (var component in components)
            {
                var signature = ((ComponentFingerprint)component.Fingerprint).Signature;
                
                // If the component we are searching for is an assembly, don't pull in mismatched parts
                var isAssembly = component is ICadAssembly;

                // The selected component's own occurrences are added even when nothing else
                // matches.
                HandleComponent(component, newSelection);

                List<ICadDagComponent> listResults = fingerprintToComponents.GetList(signature);
                // A null list is treated as no matches for this signature.
                if (listResults != null)
                {
                    foreach (var curComp in listResults)
                    {
                        // For example, selecting an assembly with signature S adds other
                        // assemblies with S but skips parts with S. A component that is neither
                        // ICadPart nor ICadAssembly passes both checks.
                        if (isAssembly && curComp is ICadPart)
                            continue;
                        if (!isAssembly && curComp is ICadAssembly)
                            continue;
                        var fingerprint = (ComponentFingerprint)curComp.Fingerprint;
                        // Signatures are compared again with Equals on the stored fingerprint
                        // before a match is added.
                        if (signature.Equals(fingerprint.Signature))
                        {
                            HandleComponent(curComp, newSelection);
                        }
                    }
                }
            }
            CurrentSelection.MakeCurrentSelection(
                new List<ICadComponentOccurrence>(newSelection.Keys));
        }

        /// <summary>
        /// Sets each occurrence key to false, so occurrences reached through overlapping matches
        /// collapse into one entry.
        /// </summary>
        private static void HandleComponent(ICadDagComponent comp, IDictionary<ICadComponentOccurrence, bool> newSelection)
        {
            foreach (var occ in comp.Occurrences)
                newSelection[occ] = false;
        }
    }
}
