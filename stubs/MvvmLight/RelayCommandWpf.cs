// Stand-in for MvvmLight's GalaSoft.MvvmLight.CommandWpf.RelayCommand (the library is not served here).
// The WPF flavour is the Command one that WPF's CommandManager also asks again when input changes.
using System;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.CommandWpf
{
    public class RelayCommand : GalaSoft.MvvmLight.Command.RelayCommand
    {
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : base(execute, canExecute)
        {
        }

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;
                // This stub hooks RequerySuggested even when no can-execute test was given;
                // MvvmLight's WPF RelayCommand adds the handler only when one exists.
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                base.CanExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }
    }

    public class RelayCommand<T> : GalaSoft.MvvmLight.Command.RelayCommand<T>
    {
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
            : base(execute, canExecute)
        {
        }

        public override event EventHandler CanExecuteChanged
        {
            add
            {
                base.CanExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                base.CanExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }
    }
}
