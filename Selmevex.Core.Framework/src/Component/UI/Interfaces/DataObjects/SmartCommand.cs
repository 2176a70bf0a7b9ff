using System;
using System.ComponentModel;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// A command whose enabled state follows its view model: each property change of the view
    /// model asks canExecute again (with the property's name) and raises CanExecuteChanged when the
    /// answer changed.
    /// </summary>
    public class SmartCommand<T> : System.Windows.Input.ICommand where T : INotifyPropertyChanged
    {
        private readonly Func<string, bool> canExecute;
        private readonly Action<object> execute;
        private bool canExecuteNow;

        public SmartCommand(T viewModel, Func<string, bool> canExecute, Action<object> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute;
            canExecuteNow = canExecute == null || canExecute(null);
            if (viewModel != null)
            {
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        public event EventHandler CanExecuteChanged;

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            bool now = canExecute == null || canExecute(e.PropertyName);
            if (now != canExecuteNow)
            {
                canExecuteNow = now;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanExecute(object parameter)
        {
            return canExecuteNow;
        }

        public void Execute(object parameter)
        {
            if (canExecuteNow)
            {
                execute?.Invoke(parameter);
            }
        }
    }
}
