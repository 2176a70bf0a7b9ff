/*
 * Abstract base for commands that show or hide one named window through a core window manager. The
 * manager is set through a parameter property, which moves the WindowChange subscription from the
 * old manager to the new one. After that, changes to this command's window recompute CanExecute:
 * Show is enabled only while the window is hidden, and Hide only while it is visible. Interactive
 * and scripted execution both run the overridable DoCommand. Two helpers hide or show the group of
 * windows that belongs to the 3D view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public abstract class WindowManipulator : CoreCommand
	{
		/// <summary>
		/// Show or Hide. Any other value makes both EvaluateCanExecute and DoCommand throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		private readonly WindowOperation _windowOperation;
		protected readonly string windowName;
		protected ICoreWindowManager windowManager;
		/// <summary>
		/// Read by Show3DWindows to decide whether the view queries window is shown.
		/// </summary>
		private ICadScriptDocument _recipeDocument;

		protected WindowManipulator(string displayText, string detailedDisplayText, WindowOperation operation,
			string windowName) : base(displayText, detailedDisplayText)
		{
			_windowOperation = operation;
			this.windowName = windowName;
		}

		[CoreCommandParameter("WindowManager", "WindowManager")]
		public ICoreWindowManager WindowManagerParameter
		{
			set
			{
				// Setting the same manager again returns early, which avoids subscribing to
				// WindowChange twice.
				if (windowManager == value)
					return;

				if (windowManager != null)
					windowManager.WindowChange -= WindowManager_WindowChange;

				windowManager = value;

				if (windowManager != null)
					windowManager.WindowChange += WindowManager_WindowChange;

				EvaluateCanExecute();
			}
		}

		[CoreCommandParameter("Recipe", "Recipe")]
		public ICadScriptDocument Recipe
		{
			get { return _recipeDocument; }
			set { _recipeDocument = value; }
		}

		private void WindowManager_WindowChange(Object sender, CoreWindowEventArgs e)
		{
			// Events for other windows are ignored, because only this window's hidden state
			// decides CanExecute.
			if (e.WindowName == windowName)
			{
				EvaluateCanExecute();
			}
		}

		#region CreateCommandArgs Implementation

		public override ICommandArgs CreateCommandArgs()
		{
			return null;
		}

		#endregion

		#region ScriptCommand Implementation

		/// <summary>
		/// Runs the same action as interactive execution and returns SucceededArgs whenever
		/// DoCommand returns without throwing.
		/// </summary>
		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			DoCommand();
			return CoreCommandOutputArgs.SucceededArgs;
		}

		#endregion

		#region CoreCommand Implementation

		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			DoCommand();
		}

		#endregion

		/// <summary>
		/// Disables the command while windowManager is null; the WindowManagerParameter setter calls
		/// this even when the value is null.
		/// </summary>
		protected virtual void EvaluateCanExecute()
		{
			if (windowManager == null)
			{
				CanExecute = false;
				return;
			}

			switch (_windowOperation)
			{
				case WindowOperation.Hide:
					CanExecute = !windowManager.IsWindowHidden(windowName);
					break;
				case WindowOperation.Show:
					CanExecute = windowManager.IsWindowHidden(windowName);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Needs windowManager to be set, because unlike EvaluateCanExecute it does not check for
		/// null.
		/// </summary>
		protected virtual void DoCommand()
		{
			switch (_windowOperation)
			{
				case WindowOperation.Hide:
					windowManager.HideWindow(windowName);
					break;
				case WindowOperation.Show:
					windowManager.ShowWindow(windowName);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Hides each window of the 3D group (ThreeD, Views, ViewQueries, AnnotationSettings,
		/// ProductStructure) that is visible and leaves hidden ones alone. Needs windowManager to
		/// be set.
		/// </summary>
		protected void Hide3DWindows()
		{
			if (!windowManager.IsWindowHidden("ThreeD"))
			{
				windowManager.HideWindow("ThreeD");
			}

			if (!windowManager.IsWindowHidden("Views"))
			{
				windowManager.HideWindow("Views");
			}

			if (!windowManager.IsWindowHidden("ViewQueries"))
			{
				windowManager.HideWindow("ViewQueries");
			}

			if (!windowManager.IsWindowHidden("AnnotationSettings"))
			{
				windowManager.HideWindow("AnnotationSettings");
			}

			if (!windowManager.IsWindowHidden("ProductStructure"))
			{
				windowManager.HideWindow("ProductStructure");
			}
		}

		/// <summary>
		/// Counterpart of Hide3DWindows: it shows each window of the same five that is currently
		/// hidden.
		/// </summary>
		protected void Show3DWindows()
		{
			if (windowManager.IsWindowHidden("ThreeD"))
			{
				windowManager.ShowWindow("ThreeD");
			}

			if (windowManager.IsWindowHidden("Views"))
			{
				windowManager.ShowWindow("Views");
			}

			if (windowManager.IsWindowHidden("ViewQueries"))
			{
				// ViewQueries opens only if the recipe holds at least one query in the View
				// category, and otherwise stays hidden. Recipe must be set, because it is
				// dereferenced here.
				if (_recipeDocument.Queries.Any(query => query.Category == QueryCategory.View))
				{
					windowManager.ShowWindow("ViewQueries");
				}
			}

			if (windowManager.IsWindowHidden("AnnotationSettings"))
			{
				windowManager.ShowWindow("AnnotationSettings");
			}

			if (windowManager.IsWindowHidden("ProductStructure"))
			{
				windowManager.ShowWindow("ProductStructure");
			}
		}
	}
}
