using System;
using System.Windows.Input;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// Command bound from XAML that runs the view model method it was made with. It can always
    /// execute; the command parameter is handed to the method.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
