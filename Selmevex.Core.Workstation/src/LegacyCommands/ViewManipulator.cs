/*
 * Abstract base for view commands that receive their inputs through CoreCommandParameter
 * properties: a recipe, a render control, a context view, a view selection and a saved-project
 * flag. Each setter recomputes CanExecute. It needs a recipe, a render control, a CAD product from
 * the current document and a pass from the subclass's OnEvaluateCanExecute. Property changes on
 * the view selection also recompute it. Scripted execution and command arguments are not
 * supported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public abstract class ViewManipulator : CoreCommand
	{
		protected ICadScriptDocument recipe;
		protected ICoreRenderer renderControl;
		/// <summary>
		/// Set through IsProjectSavedParameter and reset to false after each execution.
		/// </summary>
		private bool _isProjectSavedParameter;

		protected ViewId contextView;
		protected ViewSelection viewSelection;

		protected ViewManipulator(string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText)
		{
		}

		[CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
		public bool IsProjectSavedParameter
		{
			get { return _isProjectSavedParameter; }
			set { _isProjectSavedParameter = value; }
		}

		[CoreCommandParameter("ViewSelection", "ViewSelection")]
		public ViewSelection ViewSelectionParameter
		{
			set
			{
				// Subscribes to the new selection's PropertyChanged so that CanExecute follows the
				// selected view. The value must not be null here.
				viewSelection = value;
				viewSelection.PropertyChanged += ViewSelection_PropertyChanged;
				EvalCanExecute();
			}
		}

		[CoreCommandParameter("Recipe", "Recipe")]
		public ICadScriptDocument RecipeParameter
		{
			set
			{
				recipe = value;
				EvalCanExecute();
			}
		}

		private void EvalCanExecute()
		{
			// The checks short-circuit from left to right, so OnEvaluateCanExecute runs only when
			// the three base inputs exist, and overrides can rely on them.
			CanExecute = recipe != null && renderControl != null && CadProduct != null && OnEvaluateCanExecute();
		}

		/// <summary>
		/// Hook for subclasses to add their own conditions. The base adds none.
		/// </summary>
		protected virtual bool OnEvaluateCanExecute()
		{
			return true;
		}

		protected override void OnPostExecute(IUserInputService userInputService)
		{
			// Clears the saved flag, so each execution needs it to be supplied again.
			_isProjectSavedParameter = false;
		}

		[CoreCommandParameter("ContextView", "ContextView")]
		public ViewId ContextViewParameter
		{
			set
			{
				contextView = value;
				EvalCanExecute();
			}
		}

		[CoreCommandParameter("RenderView", "RenderView")]
		public ICoreRenderer RenderControlParameter
		{
			set
			{
				renderControl = value;
				EvalCanExecute();
			}
		}

		#region Convenience Properties

		/// <summary>
		/// Read from the current CAD document on every access, and null when no document is open.
		/// </summary>
		protected ICadProduct CadProduct
		{
			get
			{
				var doc = CoreToolkitFactory.Instance.GetCadDocument();
				return doc?.GetProduct();
			}
		}

		protected ICadDocument CadDocument
		{
			get { return CoreToolkitFactory.Instance.GetCadDocument(); }
		}

		protected INamedView SelectedView
		{
			// Returns null for ViewId.InvalidId. Otherwise it looks the id up in the current
			// product, which needs viewSelection to be set and a product to exist.
			get { return viewSelection.ViewId == ViewId.InvalidId ? null : CadProduct.GetViewById(viewSelection.ViewId); }
		}

		#endregion

		#region CreateCommandArgs Implementation

		/// <summary>
		/// Returns null, since ExecuteCommand is not supported for these commands.
		/// </summary>
		public override ICommandArgs CreateCommandArgs()
		{
			return null;
		}

		#endregion

		#region ScriptCommand Methods

		public override ICommandOutputArgs ExecuteCommand(IScriptDocument r, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			throw new NotSupportedException();
		}

		#endregion

		private void ViewSelection_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			EvalCanExecute();
		}
	}
}
