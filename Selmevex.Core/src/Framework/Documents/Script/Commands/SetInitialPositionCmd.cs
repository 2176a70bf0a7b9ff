/*
 * Applies each argument's stored transform to the component instance its fingerprint resolves to,
 * but only for instances sitting directly under the root assembly. Arguments that resolve to
 * nothing or to a nested instance are recorded as transfer-failure problems, and RepairWarnings
 * later removes those arguments from the recipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	/// <summary>
	/// An object that encapsulates all the settings for Set Transform.
	/// </summary>
	public class SetInitialPositionCmd : CadEditCmd
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SetInitialPositionCmd() : base("Set Initial Position", "Set Initial Position", 0, 0)
		{
			CanExecute = true;
		}

		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			var ret = CoreCommandOutputArgs.SucceededArgs;
			// The root instances are read once before the loop, so membership checks compare
			// against this snapshot. Only instances found here count as top level.
			var roots = CadProduct.RootAssembly.Instances.ToArray();
			foreach (ISetInitialPositionCmdArgs ca in argsList)
			{
				var instance = CadProduct.FindInstanceByFingerprint(ca.Fingerprint);
				if (instance == null)
				{
					// A missing instance is reported rather than thrown, so the remaining
					// arguments are still processed.
					ret.AddProblem(new CommandArgumentProblems(
							ca.ActionId
							, CommandName
							, ca.Fingerprint.GetTargetName()
							, ECommandErrorClassification.TransferFailure
							, "Unable to set initial position because the component instance could not be found."));
				}
				else if (!roots.Contains(instance))
				{
					ret.AddProblem(new CommandArgumentProblems(
							ca.ActionId
							, CommandName
							, ca.Fingerprint.GetTargetName()
							, ECommandErrorClassification.TransferFailure
							, "Unable to set initial position because the referenced component instance is not a top level instance."));
				}
				else
				{
					// The transform is set only when both checks pass; each argument is handled
					// independently.
					instance.SetTransform(ca.Transform);
				}
			}
			return ret;
		}

		public override ICommandArgs CreateCommandArgs()
		{
			return new SetInitialPositionCmdArgs(CommandName);
		}

		public override string CommandName
		{
			get { return "SetInitialPositionCmd"; }
		}

		public override void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe)
		{
			foreach (var problems in problemArguments)
			{
				// Problems whose ArgumentId matches no command argument are skipped; matching
				// arguments are removed outright rather than corrected.
				var arg = GetCommandArgByActionId(problems.ArgumentId);
				if (arg != null)
				{
					recipe.RemoveCommandArg(arg);
				}
			}
		}
	}
}
