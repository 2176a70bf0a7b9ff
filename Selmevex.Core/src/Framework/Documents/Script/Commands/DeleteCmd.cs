/*
 * Marks CAD entities as deleted or restores them, one entity per argument. ExecuteCommand rebinds
 * each argument's fingerprint to an entity in the current CAD document and orders root
 * fingerprints first. It then passes each found entity to Delete, which sets IsDeleted on the
 * entity itself or, for a root, on every instance in the assembly's Instances.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class DeleteCmd : CadEditCmd
    {
        public DeleteCmd() : base("Delete", "Delete", 0, 1)
        {
            CanExecute = true;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe,
            IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            ICommandOutputArgs outputArgs = CoreCommandOutputArgs.SucceededArgs;

            var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();

            // ToArray forces every fingerprint to be rebound before any IsDeleted flag changes.
            // outputArgs is passed by ref, so whatever RebindFingerprint leaves in it is what this
            // method returns.
            var rebindResults = argsList.Cast<IDeleteCmdArgs>().Select(args =>
            {
                IFingerprintBasedArgs a = args;
                return new { args, entity = RebindFingerprint(a.Fingerprint, cadDocument, args, ref outputArgs) };
            }).Select(a => new { a.args, a.entity, isRoot = a.args.Fingerprint.IsRoot }).OrderByDescending(a => a.isRoot).Select(a => new {a.args, a.entity, a.isRoot}).ToArray();

            // The sort by isRoot is stable, so arguments [A, root R, B] run as R, A, B. Progress
            // counts every argument, including ones whose fingerprint did not rebind and are
            // skipped below.
            progressTracker.Init(rebindResults.Length);

            foreach (var item in rebindResults)
            {
                var lastKnownEntity = item.entity;
                var dArgs = item.args;
                var isRoot = item.isRoot;

                if (lastKnownEntity != null)
                {
                    // KeepModel always clears the flag. Otherwise the flag is set only for Erase
                    // or DeleteRecord, and any other DeleteAction also clears it.
                    if (dArgs.ExecuteMode == EExecuteType.KeepModel)
                    {
                        Delete(isRoot, lastKnownEntity, deleteMe: false);
                    }
                    else
                    {
                        Delete(isRoot, lastKnownEntity, dArgs.DeleteAction == EPartDeletionMode.Erase || dArgs.DeleteAction == EPartDeletionMode.DeleteRecord);
                    }
                }

                progressTracker.FinishedItem();
            }
            return outputArgs;
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new DeleteCmdArgs(CommandName);
        }

        public override string CommandName => "DeleteCmd";

        private void Delete(bool isRoot, ICadEntity targetEntity, bool deleteMe)
        {
            // An instance is checked first, so its own flag is set even when isRoot is true.
            if (targetEntity is ICadInstance inst)
            {
                inst.IsDeleted = deleteMe;
                return;
            }

            // A root entity is cast to ICadAssembly and only its Instances are flagged, not the
            // assembly itself. Entities matching none of these types are left unchanged.
            if (isRoot)
            {
                foreach (var instance in ((ICadAssembly) targetEntity).Instances)
                {
                    instance.IsDeleted = deleteMe;
                }
            }
            else if (targetEntity is ICadGdtAnnotation gdtAnnotation)
            {
                gdtAnnotation.IsDeleted = deleteMe;
            }
            else if (targetEntity is ICadSupplementalGeometry si)
            {
                si.IsDeleted = deleteMe;
            }
            else if (targetEntity is INamedView view)
            {
                view.IsDeleted = deleteMe;
            }
        }
    }
}
