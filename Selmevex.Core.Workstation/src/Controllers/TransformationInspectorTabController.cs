/*
 * Base class for inspector tabs that react to the selection and run commands through a script
 * document. Subclasses supply the tab's command type and override Update and Refresh. Switching
 * IsActive on pushes a freshly built rich selection into Update, and ExecuteCommand sends commands
 * to the script document given at construction.
 */
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers
{
	public abstract class TransformationInspectorTabController : ITransformationInspectorTabController
	{
		private bool m_isActive;

		private readonly IBasicSelection m_Selection;

		protected readonly ICadBaseController appController;

		protected readonly IScriptDocument commandContainer;

		public abstract ECadCommandType TabCommandType
		{
			get;
		}

		protected TransformationInspectorTabController(IBasicSelection selection, ICadBaseController appController, IScriptDocument commandContainer)
		{
			m_Selection = selection;
			this.appController = appController;
			this.commandContainer = commandContainer;
		}

		public virtual void Update(IRichSelection currentSelection)
		{
		}

		protected void ExecuteCommand(ICommand command)
		{
			commandContainer.ExecuteCommand(command, null);
		}

		protected IBasicSelection Selection => m_Selection;

		/// <summary>
		/// A new RichSelection is built on every access from the stored selection and the
		/// controller's current product and script document, so nothing is cached between calls.
		/// </summary>
		protected IRichSelection CurrentSelection => new RichSelection(Selection, appController.CadProduct, appController.CadScriptDocument);

		protected ICadProduct Product => appController.CadProduct;

		public virtual void Refresh()
		{
		}

		public bool IsActive
		{
			get
			{
				return m_isActive;
			}
			set
			{
				// Only a real change does work: setting true twice calls Update once, and setting
				// false just clears the flag without calling anything.
				if (m_isActive != value)
				{
					m_isActive = value;
					if (m_isActive)
					{
						Update(CurrentSelection);
					}
				}
			}
		}
	}
}
