/*
 * Base for paste commands that reorganize clipboard occurrences under one selected component
 * occurrence. ClipboardParameter must be set before OnSelectionChanged runs. Each selection change
 * rebuilds the clipboard selection, the restructure type and CanExecute. OnPreExecute pauses tree
 * updates for large pastes and OnPostExecute resumes them, linked through isProjectSaved.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;


namespace Selmevex.Core.Workstation.LegacyCommands
{
	/// <summary>
	/// Base class for commands which paste from the clipboard.
	/// </summary>
	public abstract class Paster : Reorganizer
	{
		/// <summary>
		/// Fixed per subclass; GetReorgOperation uses it to pick between two restructure types for
		/// each clipboard operation.
		/// </summary>
		private readonly bool copyComponents;
		private IRichSelection clipboardSelection;
		/// <summary>
		/// Set when OnPreExecute pauses tree updates; OnPostExecute clears it and resumes them.
		/// </summary>
		private bool isProjectSaved;
		private CadTransformerClipboardInfo clipboardParameter;

		/// <summary>
		/// Initializes a new instance of the <see cref="Paster"/> class.
		/// </summary>
		/// <param name="displayText">The display text.</param>
		/// <param name="detailedDisplayText">The detailed display text.</param>
		/// <param name="copyComponents">if set to <c>true</c> [copy components].</param>
		protected Paster(string displayText, string detailedDisplayText, bool copyComponents) :
			base(displayText, detailedDisplayText)
		{
			this.copyComponents = copyComponents;
			uiReorganizeSettings = new ReorganizeSettings
			                       {
			                       	// Only collapse in re-org transform
			                       	CollapseAssembly = null,
			                       	ReferencedPart = null
			                       };
		}

		[CoreCommandParameter("Clipboard", "Clipboard")]
		public CadTransformerClipboardInfo ClipboardParameter
		{
			set { clipboardParameter = value; }
		}


		protected override void OnSelectionChanged()
		{
			var currentCanExecute = false;
			// Cleared first so a selection that no longer qualifies leaves nothing for
			// OnPreExecute, which then returns false.
			clipboardSelection = null;
			IRichSelection selection = CurrentSelection;
			// Pasting needs exactly one target; zero or several selected occurrences, or no
			// clipboard parameter, disable the command.
			if (clipboardParameter != null && selection.ComponentOccurrenceCount == 1)
			{
				if (clipboardParameter.ClipboardContainsValidData)
				{
					// The single selected occurrence's id becomes the paste target.
					targetLocation = selection.GetComponentOccurrences().ToArray()[0].Id;
					RestructureType reorgType;
					clipboardSelection = GetClipboardSelection(CadProduct, out reorgType);
					uiReorganizeSettings.RestructureType = reorgType;
					currentCanExecute = EvaluateIfReorganizeCanExecute(clipboardSelection);
				}
			}
			CanExecute = currentCanExecute;
		}
		protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
		{
			var result = clipboardSelection != null && base.OnPreExecute(userInputService);
			// More than ten clipboard entries, or a true heavy-weight check, pause tree updates
			// for the paste.
			if (clipboardParameter.Count > 10 || ClipboardContainsHeavyWeightParts())
			{
				treeObjectProvider.PauseTreeUpdates();
				isProjectSaved = true;
			}
			return result;
		}

		private bool ClipboardContainsHeavyWeightParts()
		{
			return clipboardParameter.Occurrences.Select(GetCadOccurence).Any();
		}

		protected override void OnPostExecute(IUserInputService userInputService)
		{
			if (isProjectSaved)
			{
				isProjectSaved = false;
				treeObjectProvider.ResumeTreeUpdates();
			}
			base.OnPostExecute(userInputService);
		}

		/// <summary>
		/// Keeps only clipboard ids the product still resolves; for ids 4 and 7 where only 4
		/// exists, the selection holds one item.
		/// </summary>
		private IRichSelection GetClipboardSelection(ICadProduct prod, out RestructureType reorgOp)
		{
			var newSelList = new List<ISelectedItem>();

			foreach (var occId in clipboardParameter.Occurrences)
			{
				var occ = prod.OccurrenceById(occId);
				if (occ != null)
				{
					newSelList.Add(new SelectedItem(occ.TypeOfEntity, occId));
				}
			}

			reorgOp = GetReorgOperation(clipboardParameter.ClipboardOperationType);

			var basicSel = new BasicSelection();
			basicSel.MakeCurrentSelection(newSelList.ToArray());
			return new RichSelection(basicSel, prod, recipe);
		}

		/// <summary>
		/// Copy gives SourceTargetWithCopy or SourceTargetNormal, and Cut gives SourceTargetMove or
		/// SourceTargetBlind, depending on copyComponents; any other operation moves.
		/// </summary>
		private RestructureType GetReorgOperation(ClipboardOperation operation)
		{
			{
				switch (operation)
				{
					case ClipboardOperation.Copy:
						return copyComponents ? RestructureType.SourceTargetWithCopy : RestructureType.SourceTargetNormal;
					case ClipboardOperation.Cut:
						return copyComponents ? RestructureType.SourceTargetMove : RestructureType.SourceTargetBlind;
					default:
						return RestructureType.SourceTargetMove;
				}
			}
		}

		/// <summary>
		/// Supplies the clipboard items built in OnSelectionChanged as the items to reorganize;
		/// null until a qualifying selection change builds it.
		/// </summary>
		protected override IRichSelection ReorganizeSelection
		{
			get { return clipboardSelection; }
		}
		private ICadComponentOccurrence GetCadOccurence(int id)
		{
			return (CadProduct.OccurrenceById(id));
		}
		
		
	}
}
