/*
 * Base WPF ICommand that holds an ICoreRenderer for subclasses to override CanExecute and Execute.
 * The base class is never executable on its own.
 */
using System;
using System.Windows.Input;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Commands
{
	public class RendererCommand : ICommand
	{
		protected ICoreRenderer renderer;

		/// <summary>
		/// Ties change notification to CommandManager.RequerySuggested, which is why subclasses
		/// call InvalidateRequerySuggested after they change the renderer.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public RendererCommand(ICoreRenderer renderer)
		{
			this.renderer = renderer;
		}

		public virtual bool CanExecute(object parameter)
		{
			return false;
		}

		public virtual void Execute(object parameter)
		{
			throw new NotSupportedException();
		}
	}
}
