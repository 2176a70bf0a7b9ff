/*
 * Builds a lookup from entity id to the recipe's restructure and collapse arguments, then reads
 * one tree object's reorganize settings from it. BuildEntityIdToRestructureArgMap resolves each
 * argument's changed-entity fingerprint in the given product and groups arguments by that entity's
 * id. GetSettingsForTreeObject gathers the lists stored under the tree object's instance,
 * component and entity ids and folds them into a fresh settings object. The map must be built
 * before the query, and FindOccurrenceOf reads the product from getProduct at query time, not the
 * one passed to the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// Maps the restructure and collapse actions of the recipe onto the instances, components and
    /// assemblies they change, and reads an occurrence's reorganize settings back from them.
    /// </summary>
    public class ReorganizeSettingsMapper : IReorganizeSettingsMapper
    {
        /// <summary>
        /// The order here sets list order in the map: restructure arguments come before collapse
        /// arguments, and later ones win when applied.
        /// </summary>
        private static readonly string[] RestructureCommandNames = { "RestructureProductCmd", "CollapseAssemblyCmd" };
        private readonly Func<ICadProduct> getProduct;

        /// <summary>getProduct gives the product current at call time.</summary>
        public ReorganizeSettingsMapper(Func<ICadProduct> getProduct)
        {
            // Null is allowed; FindOccurrenceOf then resolves no source location.
            this.getProduct = getProduct;
        }

        public Dictionary<int, List<IFingerprintBasedArgs>> BuildEntityIdToRestructureArgMap(ICadScriptDocument recipe, ICadProduct product)
        {
            var map = new Dictionary<int, List<IFingerprintBasedArgs>>();
            // An empty map rather than null, so lookups by callers still work.
            if (recipe == null || product == null)
            {
                return map;
            }

            foreach (string commandName in RestructureCommandNames)
            {
                // Only the first command of each name is read; further commands with the same name
                // do not reach the map.
                var command = recipe.FindFirstCommandWithName(commandName);
                if (command == null)
                {
                    continue;
                }

                foreach (var args in command.CommandArgsList.OfType<IFingerprintBasedArgs>())
                {
                    // Arguments whose changed fingerprint is null or not found in the product are
                    // dropped, so actions on entities absent from it leave no entry.
                    var changed = ChangedEntityFingerprint(args);
                    var entity = changed == null ? null : product.FindEntityByFingerprint(changed);
                    if (entity == null)
                    {
                        continue;
                    }

                    // Several arguments on one entity share a list in recipe order.
                    List<IFingerprintBasedArgs> list;
                    if (!map.TryGetValue(entity.Id, out list))
                    {
                        list = new List<IFingerprintBasedArgs>();
                        map.Add(entity.Id, list);
                    }

                    list.Add(args);
                }
            }

            return map;
        }

        public IReorganizeSettings GetSettingsForTreeObject(ITreeObject treeObject, Dictionary<int, List<IFingerprintBasedArgs>> entityIdToRestructureArgMap)
        {
            var settings = new ReorganizeSettings();
            if (treeObject == null || entityIdToRestructureArgMap == null)
            {
                return settings;
            }

            // Up to three ids; Distinct keeps a list from being applied twice when two of them are
            // equal.
            var ids = new[] { treeObject.OccurrenceInstance?.Id, treeObject.Component?.Id, treeObject.EntityId }.Where(id => id.HasValue).Select(id => id.Value).Distinct();
            foreach (int id in ids)
            {
                List<IFingerprintBasedArgs> argsList;
                if (!entityIdToRestructureArgMap.TryGetValue(id, out argsList))
                {
                    continue;
                }

                // Arguments of other IFingerprintBasedArgs types may sit in the map but add
                // nothing here.
                foreach (var args in argsList.OfType<IRestructureProductCmdArgs>())
                {
                    // Later arguments overwrite earlier ones: with Move then Copy on one instance
                    // the type ends as Copy, while the SourceLocation set by Move stays.
                    Apply(settings, args);
                }
            }

            return settings;
        }

        /// <summary>What the action's arguments say about the occurrence.</summary>
        private void Apply(ReorganizeSettings settings, IRestructureProductCmdArgs args)
        {
            // Actions not listed leave the settings unchanged.
            switch (args.RestuctureAction)
            {
                case ERestructureAction.MoveInstanceToAssembly:
                    settings.RestructureType = RestructureType.Move;
                    settings.SourceLocation = FindOccurrenceOf(args.MoveInstanceToAssembly_SourceAssemblyFP);
                    break;
                case ERestructureAction.CopyInstanceToAssembly:
                    settings.RestructureType = RestructureType.Copy;
                    break;
                case ERestructureAction.CopyAssembly:
                case ERestructureAction.CopyPart:
                    settings.RestructureType = RestructureType.DeepCopy;
                    break;
                case ERestructureAction.CreateInstance:
                case ERestructureAction.CREATE_INSTANCE:
                    settings.RestructureType = RestructureType.Instance;
                    break;
                case ERestructureAction.ChangeInstanceReference:
                    // Sets only the part, so it combines with a type set by another argument.
                    settings.ReferencedPart = args.ChangeInstanceReference_NewComponentFP;
                    break;
                case ERestructureAction.CollapseAssembly:
                case ERestructureAction.CollapseAssemblyOccurrence:
                    settings.CollapseAssembly = true;
                    break;
            }
        }

        private ICadComponentOccurrence FindOccurrenceOf(ICoreFingerprint componentFingerprint)
        {
            var product = getProduct?.Invoke();
            var component = componentFingerprint == null ? null : product?.FindEntityByFingerprint(componentFingerprint);
            // When the component is used in several places, the first occurrence returned stands
            // for the source location.
            return component == null ? null : product.GetOccurrencesForEntity(component.Id).FirstOrDefault();
        }

        /// <summary>The fingerprint of the entity an action changes (the instance moved, the assembly collapsed...).</summary>
        private static ICoreFingerprint ChangedEntityFingerprint(IFingerprintBasedArgs args)
        {
            var restructure = args as IRestructureProductCmdArgs;
            if (restructure == null)
            {
                // Arguments that are not restructure arguments name their entity by their own
                // fingerprint.
                return args.Fingerprint;
            }

            // Copies and new instances are keyed by their destination, a move by the instance
            // moved and a collapse by the assembly.
            switch (restructure.RestuctureAction)
            {
                case ERestructureAction.MoveInstanceToAssembly:
                    return restructure.MoveInstanceToAssembly_InstanceFP;
                case ERestructureAction.CopyInstanceToAssembly:
                    return restructure.CopyInstanceToAssembly_DestinationInstanceFP;
                case ERestructureAction.CreateInstance:
                case ERestructureAction.CREATE_INSTANCE:
                    return restructure.CreateInstance_DestinationInstanceFP;
                case ERestructureAction.ChangeInstanceReference:
                    return restructure.ChangeInstanceReference_ChangedInstanceFP;
                case ERestructureAction.CollapseAssembly:
                case ERestructureAction.CollapseAssemblyOccurrence:
                    return restructure.CollapseAssembly_AssemblyFP;
                case ERestructureAction.CopyAssembly:
                    return restructure.CopyAssembly_DestinationAssemblyFP;
                case ERestructureAction.CopyPart:
                    return restructure.CopyPart_DestinationPartFP;
                default:
                    return args.Fingerprint;
            }
        }
    }
}
