/*
 * Indexes a command's arguments so that GetCommandArgsForEntity can find those aimed at one
 * entity. Arguments whose fingerprint carries an entity id are stored in a map keyed by that id.
 * All others sit in an unresolved list and are matched by searching the product on each query. The
 * OnAddArgs and OnRemoveArgs hooks keep both collections in step with the argument list.
 * FixFingerprintEntityIds and AddMissingFingerprintInformation rebuild both from scratch after
 * updating each argument against the product.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.CommandSets;
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public abstract class CadFingerprintBasedCmd : CadCommand, ICadFingerprintBasedCmd
    {
        /// <summary>
        /// One entity id can map to several arguments, for example two edits that target the same
        /// part.
        /// </summary>
        readonly ListMap<int, IFingerprintBasedArgs> entityIdArgMap =
            new ListMap<int, IFingerprintBasedArgs>(100);

        /// <summary>
        /// Holds arguments whose fingerprint is not an EntityFingerprint or whose EntityId is null;
        /// each argument lives either here or in the map, never in both.
        /// </summary>
        readonly List<IFingerprintBasedArgs> unresolvedCommandArgs =
            new List<IFingerprintBasedArgs>();

        protected CadFingerprintBasedCmd(String displayText,
                                         String detailedDisplayText,
                                         int sourceVariantKey,
                                         int targetVariantKey)
            : base(displayText, detailedDisplayText, sourceVariantKey, targetVariantKey)
        {
        }

        protected override void OnAddArgs(ICommandArgs inCmdArgs)
        {
            // Non-fingerprint arguments are refused before any indexing, so both collections
            // contain only IFingerprintBasedArgs.
            if (!(inCmdArgs is IFingerprintBasedArgs commandArg))
                throw new ArgumentException("Expected fingerprint-based action");

            AddToCommandArgIndex(commandArg);
        }

        protected override void OnRemoveArgs(ICommandArgs args)
        {
            if (!(args is IFingerprintBasedArgs commandArg))
                throw new ArgumentException("Expected fingerprint-based action");

            RemoveFromCommandArgIndex(commandArg);
        }

        private void AddToCommandArgIndex(
                                    IFingerprintBasedArgs args)
        {
            // Null when the fingerprint is another fingerprint kind or carries no id; in either
            // case the argument goes to the unresolved list.
            int? entityId = (args.Fingerprint as EntityFingerprint)?.EntityId;

            if (entityId == null)
            {
                unresolvedCommandArgs.Add(args);
                return;
            }

            entityIdArgMap.Add(entityId.Value, args);
        }

        private void RemoveFromCommandArgIndex(IFingerprintBasedArgs commandArg)
        {
            // Removed from the unresolved list unconditionally; List.Remove just returns false
            // when the argument was indexed by id instead.
            unresolvedCommandArgs.Remove(commandArg);

            var entityFingerprint = commandArg.Fingerprint as EntityFingerprint;
            if (entityFingerprint == null)
                return;

            int? entityId = entityFingerprint.EntityId;
            if (entityId == null)
                return;

            entityIdArgMap.RemoveListItem(entityId.Value, commandArg);
        }

        public override void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            // Both collections are cleared first because updating an argument can change its
            // entity id, and re-adding on top of the old entries would leave stale keys. Each
            // argument is updated before it is re-indexed, so it is filed under its new id.
            entityIdArgMap.Clear();
            unresolvedCommandArgs.Clear();
            foreach (IFingerprintBasedArgs commandArgs in CommandArgsList)
            {
                commandArgs.FixFingerprintEntityIds(cadProduct);
                AddToCommandArgIndex(commandArgs);
            }
        }

        public override void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            entityIdArgMap.Clear();
            unresolvedCommandArgs.Clear();
            foreach (IFingerprintBasedArgs commandArgs in CommandArgsList)
            {
                commandArgs.AddMissingFingerprintInformation(cadProduct);
                AddToCommandArgIndex(commandArgs);
            }
        }

        /// <summary>
        /// Combines the arguments indexed under the entity's Id, where GetList gives null when
        /// there are none, with the unresolved arguments whose fingerprint now resolves to a
        /// matching entity. The cost grows with the number of unresolved arguments, since each one
        /// triggers a product search on every call.
        /// </summary>
        public IEnumerable<IFingerprintBasedArgs> GetCommandArgsForEntity(ICadEntity entityToMatch, ICadProduct cadProduct)
        {
            var result = new List<IFingerprintBasedArgs>();

            List<IFingerprintBasedArgs> args = entityIdArgMap.GetList(entityToMatch.Id);
            if (args != null)
                result.AddRange(args);

            foreach (IFingerprintBasedArgs arg in unresolvedCommandArgs)
                if (ArgMatchesEntity(cadProduct.FindEntityByFingerprint(arg.Fingerprint), entityToMatch, cadProduct))
                    result.Add(arg);

            return result;
        }

        /// <summary>
        /// A match is accepted in three cases: the same entity id; the target is a component
        /// occurrence whose instance has the argument entity's id; or the argument entity is an
        /// assembly occurrence referencing the root assembly while the target is that root. An
        /// unresolved argument entity never matches.
        /// </summary>
        private static bool ArgMatchesEntity(ICadEntity argEntity, ICadEntity entityToMatch, ICadProduct cadProduct)
        {
            if (argEntity != null)
            {
                if (entityToMatch.Id == argEntity.Id)
                    return true;

                if (entityToMatch is ICadComponentOccurrence occurrence && occurrence.Instance != null && occurrence.Instance.Id == argEntity.Id)
                    return true;

                if (argEntity is ICadAssemblyOccurrence assemOcc
                    && entityToMatch == cadProduct.RootAssembly
                    && assemOcc.ReferencedAssembly == entityToMatch)
                    return true;
            }
            return false;
        }
    }
}
