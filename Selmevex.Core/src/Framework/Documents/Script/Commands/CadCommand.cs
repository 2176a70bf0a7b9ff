/*
 * Base class for CAD script commands that act on a source and a target variant key. The
 * constructor derives the command type and instance name from CommandName. AppendAction keeps at
 * most one argument per match by replacing an equal argument rather than adding a second one.
 * RepairWarnings and the static RebindFingerprint both resolve a stored fingerprint against the
 * document's product: RebindFingerprint records an error or a warning in the output args, built by
 * the private name and message helpers, and RepairWarnings adopts the entity's current fingerprint
 * for the mismatches that only produce warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public abstract class CadCommand : CoreCommand, ICadCommand
    {
        readonly VariantKeys variantKeys;

        protected CadCommand(String displayText, String detailedDisplayText, int sourceVariantKey, int targetVariantKey) : base(displayText, detailedDisplayText)
        {
            // CommandName is read after the base constructor has run, and both the enum type and
            // InstanceName are derived from that one string.
            CadCommandType = CadCommandNames.GetCommandEnumFromStringName(CommandName);
            InstanceName = CommandName;
            variantKeys.SourceSlot = sourceVariantKey;
            variantKeys.TargetSlot = targetVariantKey;
        }

        public int SourceVariantKey
        {
            get { return variantKeys.SourceSlot; }
        }

        public int TargetVariantKey
        {
            get { return variantKeys.TargetSlot; }
        }

        public ECadCommandType CadCommandType { get; }

        public virtual ICommandOutputArgs AppendAction(ICommandArgs action)
        {
            // A match that is not an ICadCommandArgs counts as no match, so the incoming action is
            // appended instead of replacing it.
            var sameExistingArg = FindMatchingAutomationEntry(action) as ICadCommandArgs;
            if (sameExistingArg != null)
                ReplaceCommandArgs(sameExistingArg, action);
            else
                AddCommandArgsToList(action);

            // The result reports success on both paths; neither replacing nor adding an argument
            // can change it here.
            return CoreCommandOutputArgs.SucceededArgs;
        }

        public ICommandArgs FindMatchingAutomationEntry(ICommandArgs inSearchArg)
        {
            IEnumerable<ICommandArgs> commandArgsList = this.CommandArgsList;
            // Returns only the first argument whose Matches accepts the search argument, and
            // returns null when the list itself is null or nothing matches.
            return commandArgsList?.FirstOrDefault(arg => arg.Matches(inSearchArg));
        }

        /// <summary>
        /// For each reported problem, the argument is looked up by its id and only
        /// fingerprint-based arguments are considered. The entity is searched again, and only the
        /// three mismatch codes that RebindFingerprint reports as warnings cause the stored
        /// fingerprint to be overwritten with the entity's current one. A missing entity or any
        /// other match code leaves the argument as it was.
        /// </summary>
        public virtual void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe)
        {
            foreach (var problem_arg in problemArguments)
            {
                var fingerprintArg = GetCommandArgByActionId(problem_arg.ArgumentId) as IFingerprintBasedArgs;
                if (fingerprintArg != null)
                {
                    EFingerprintMatchCodes matchCode;
                    ICadEntity entity = cadDocument.GetProduct().FindEntityByFingerprint(fingerprintArg.Fingerprint, out matchCode);
                    if (entity != null)
                    {
                        if (matchCode == EFingerprintMatchCodes.FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH ||
                            matchCode == EFingerprintMatchCodes.FINGERPRINT_NAME_MISMATCH ||
                            matchCode == EFingerprintMatchCodes.FINGERPRINT_INSTANCED_COMPONENT_MISMATCH)
                        {
                            fingerprintArg.Fingerprint = entity.Fingerprint;
                        }
                    }
                }
            }
        }

        protected ICadProduct CadProduct
        {
            get
            {
                // The document is fetched from the factory singleton on every access, so the value
                // follows whichever document is current; it is null when there is no document.
                var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
                return cadDocument?.GetProduct();
            }
        }

        /// <summary>
        /// Empty by default; CadFingerprintBasedCmd overrides this and
        /// AddMissingFingerprintInformation to update each argument and rebuild its entity-id
        /// index.
        /// </summary>
        public virtual void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
        }

        public virtual void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
        }

        public override string UserFriendlyActionName { get
            {
                // The base class's name is passed through CadCommandNames to get the display form.
                return CadCommandNames.GetUserFriendlyActionNameFromCommandName(base.UserFriendlyActionName);
            } }

        /// <summary>
        /// A root fingerprint skips the search and keeps matchCode at FINGERPRINT_MATCH_EXACTLY, so
        /// the root never yields a warning. A null entity adds a COMMAND_ERROR problem, sets
        /// ErrorMessage and clears Success. A found but inexact entity adds a COMMAND_WARNING and
        /// leaves Success untouched. The entity, which may be null, is returned in all cases.
        /// </summary>
        public static ICadEntity RebindFingerprint(ICoreFingerprint inFingerprint, ICadDocument inCadDocument,
            IFingerprintBasedArgs inCmdArg, ref ICommandOutputArgs outArgs)
        {
            var matchCode = EFingerprintMatchCodes.FINGERPRINT_MATCH_EXACTLY;

            ICadEntity entity;
            if (inFingerprint.IsRoot)
                entity = inCadDocument.GetProduct().RootAssembly;
            else
            {
                entity = inCadDocument.GetProduct()
                    .FindEntityByFingerprint(inFingerprint, out matchCode);
            }

            if (entity == null)
            {
                var problemMessage = "Can't find " + inFingerprint;
                outArgs.AddProblem(new CommandArgumentProblems(inCmdArg.ActionId, inCmdArg.CommandName,
                    inFingerprint.GetTargetName(), ECommandErrorClassification.COMMAND_ERROR, problemMessage));
                outArgs.ErrorMessage = problemMessage;
                outArgs.Success = false;
            }
            else if (matchCode != EFingerprintMatchCodes.FINGERPRINT_MATCH_EXACTLY)
            {
                var problemMessage = GetWarningMessage(inFingerprint, inCadDocument, matchCode, entity);
                outArgs.AddProblem(new CommandArgumentProblems(inCmdArg.ActionId, inCmdArg.CommandName,
                    GetWarningEntityName(inFingerprint, inCadDocument, matchCode, entity),
                    ECommandErrorClassification.COMMAND_WARNING, problemMessage));
            }

            return entity;
        }

        /// <summary>
        /// A name or geometric-signature mismatch yields the entity's own name. An
        /// instanced-component mismatch casts to InstanceFingerprint, resolves its component
        /// fingerprint and recurses with the component's own match code. Any other code yields "",
        /// so a component that matches exactly contributes an empty name.
        /// </summary>
        static string GetWarningEntityName(ICoreFingerprint inFingerprint, ICadDocument inCadDocument,
            EFingerprintMatchCodes fingerprintCode, ICadEntity cadEntity)
        {
            if (fingerprintCode == EFingerprintMatchCodes.FINGERPRINT_NAME_MISMATCH ||
                fingerprintCode == EFingerprintMatchCodes.FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH)
            {
                return GetJustEntityName(cadEntity);
            }

            if (fingerprintCode == EFingerprintMatchCodes.FINGERPRINT_INSTANCED_COMPONENT_MISMATCH)
            {
                var instanceFingerprint = (InstanceFingerprint)inFingerprint;
                EFingerprintMatchCodes matchCode;
                var insideEntity =
                    inCadDocument.GetProduct()
                        .FindEntityByFingerprint(instanceFingerprint.ComponentFingerprint, out matchCode);
                return GetWarningEntityName(instanceFingerprint.ComponentFingerprint, inCadDocument, matchCode,
                    insideEntity);
            }

            return "";
        }

        /// <summary>
        /// Builds the warning text for the same three codes; any other code,
        /// FINGERPRINT_MATCH_EXACTLY included, throws ArgumentException. The instanced case
        /// prefixes "Instanced component " to the message produced for the resolved component
        /// fingerprint.
        /// </summary>
        static string GetWarningMessage(ICoreFingerprint inFingerprint, ICadDocument inCadDocument,
            EFingerprintMatchCodes fingerprintCode, ICadEntity cadEntity)
        {
            string problemMessage;
            if (fingerprintCode == EFingerprintMatchCodes.FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH)
            {
                problemMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0} has a different geometric signature", GetPrintableNameOfEntity(cadEntity));
            }
            else if (fingerprintCode == EFingerprintMatchCodes.FINGERPRINT_NAME_MISMATCH)
            {
                problemMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0} has a different name (was {1})", GetPrintableNameOfEntity(cadEntity), inFingerprint);
            }
            else if (fingerprintCode == EFingerprintMatchCodes.FINGERPRINT_INSTANCED_COMPONENT_MISMATCH)
            {
                var instanceFingerprint = (InstanceFingerprint)inFingerprint;
                EFingerprintMatchCodes matchCode;
                var insideEntity =
                    inCadDocument.GetProduct()
                        .FindEntityByFingerprint(instanceFingerprint.ComponentFingerprint, out matchCode);
                problemMessage = "Instanced component " +
                                 GetWarningMessage(instanceFingerprint.ComponentFingerprint, inCadDocument, matchCode,
                                     insideEntity);
            }
            else
            {
                throw new ArgumentException("Unrecognized EFingerprintMatchCodes");
            }

            return problemMessage;
        }


        /// <summary>
        /// The first matching interface wins, checking part, then assembly, then instance. For
        /// example, a part named Bolt gives "part 'Bolt'", and an entity of none of these kinds
        /// gives "".
        /// </summary>
        static string GetPrintableNameOfEntity(ICadEntity inEntity)
        {
            var entityType = "";
            var entityName = GetJustEntityName(inEntity);
            if (inEntity is ICadPart)
            {
                entityType = string.Format(System.Globalization.CultureInfo.InvariantCulture, "part '{0}'", entityName);
            }
            else if (inEntity is ICadAssembly)
            {
                entityType = string.Format(System.Globalization.CultureInfo.InvariantCulture, "assembly '{0}'",
                    entityName);
            }
            else if (inEntity is ICadInstance)
            {
                entityType = string.Format(System.Globalization.CultureInfo.InvariantCulture, "instance '{0}'",
                    entityName);
            }

            return entityType;
        }

        /// <summary>
        /// Starts from the entity's Name. For a DAG entity the order is Name, then PublishedName,
        /// then "id=" plus Id; for example, empty Name and PublishedName with Id 42 give "id=42".
        /// Only the empty string triggers the fallback, so a null Name is returned unchanged.
        /// </summary>
        static string GetJustEntityName(ICadEntity inEntity)
        {
            var entityName = inEntity.Name;
            if (inEntity is ICadDagBase cadDag2)
            {
                if (cadDag2.Name != "")
                    entityName = cadDag2.Name;
                else if (cadDag2.PublishedName != "")
                    entityName = cadDag2.PublishedName;
                else
                {
                    entityName = string.Format(System.Globalization.CultureInfo.InvariantCulture, "id={0}", cadDag2.Id);}
            }

            return entityName;
        }
    }
}
