/*
 * Works out, once in the constructor, which reorganize options the tool's settings change compared
 * with those read from the tree, then whether the changed ones can be applied to the occurrence.
 * The results are fixed properties afterwards. Validity checks run only for options that changed,
 * and each runs only while the previous checks still pass.
 */
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// Compares the reorganize settings of the tool with those an occurrence has from the recipe,
    /// and checks that the new ones can be applied to it.
    /// </summary>
    public class ReorganizeSettingsInfo : IReorganizeSettingsInfo
    {
        public ReorganizeSettingsInfo(IReorganizeSettings settingsFromTree, IReorganizeSettings uiSettings, ITreeObject treeObject,
            IRestructureProductCmd restructureProductCmd, ICadProduct cadProduct, ITreeObject targetTreeObject, bool createAssembly)
        {
            var occurrence = treeObject?.Occurrence;
            var target = targetTreeObject?.Occurrence;

            // A null CollapseAssembly in the tool means untouched and never counts as a change; a
            // null tree value counts as false, so tool true against tree null is a change.
            CollapseOptionChanged = uiSettings.CollapseAssembly.HasValue
                                    && uiSettings.CollapseAssembly.Value != settingsFromTree.CollapseAssembly.GetValueOrDefault();
            RestructureOptionChanged = uiSettings.RestructureType != RestructureType.NotSpecified
                                       && uiSettings.RestructureType != settingsFromTree.RestructureType;
            // Static Equals tolerates a null tree value; SourceLocation below is compared by
            // reference.
            ReferencedPartChanged = uiSettings.ReferencedPart != null && !Equals(uiSettings.ReferencedPart, settingsFromTree.ReferencedPart);
            SourceLocationDoesNotMatchTargetLocation = target != null && uiSettings.SourceLocation != null && uiSettings.SourceLocation != target;
            SettingsAreDifferent = CollapseOptionChanged || RestructureOptionChanged || ReferencedPartChanged || SourceLocationDoesNotMatchTargetLocation;

            // uiSettings and settingsFromTree are read above without null checks; a null
            // occurrence or product makes the settings invalid whatever changed.
            bool valid = occurrence != null && cadProduct != null;
            if (valid && CollapseOptionChanged && uiSettings.CollapseAssembly == true)
            {
                // Only an assembly can be collapsed, and not the root of the product.
                valid = occurrence.DagComponent is ICadAssembly && occurrence != cadProduct.RootOccurrence;
            }

            if (valid && ReferencedPartChanged)
            {
                valid = cadProduct.FindEntityByFingerprint(uiSettings.ReferencedPart) is ICadDagComponent;
            }

            // Switching to None needs no target; any other new restructure type needs one.
            if (valid && RestructureOptionChanged && uiSettings.RestructureType != RestructureType.None)
            {
                // Moving or copying needs a target assembly (or one to be created) that is not
                // the occurrence itself or inside it.
                bool targetIsAssembly = target?.DagComponent is ICadAssembly || createAssembly;
                // A target equal to the occurrence or found in its subtree would put it inside
                // itself; with no target this is false, and createAssembly alone then passes the
                // assembly test.
                bool targetInsideOccurrence = target != null
                    && (target == occurrence || occurrence.GetSubtreeComponentOccurrences().Contains(target));
                valid = targetIsAssembly && !targetInsideOccurrence && occurrence != cadProduct.RootOccurrence;
            }

            SettingsAreValid = valid;
        }

        /// <summary>
        /// Valid does not imply different: with nothing changed, only the null checks on occurrence
        /// and product decide it.
        /// </summary>
        public bool SettingsAreValid { get; private set; }

        public bool SettingsAreDifferent { get; private set; }

        public bool CollapseOptionChanged { get; private set; }

        public bool RestructureOptionChanged { get; private set; }

        public bool ReferencedPartChanged { get; private set; }

        public bool SourceLocationDoesNotMatchTargetLocation { get; private set; }
    }
}
