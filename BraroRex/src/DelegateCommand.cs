/*
 * Adapts delegates to WPF's ICommand so view models can bind controls to methods, with one class
 * for parameterless actions and one that casts the command parameter to T.
 */
using System;
using System.Windows.Input;

namespace BraroRex
{
	public class DelegateCommand : ICommand
	{
		Action CommandAction { get; set; }
		Func<bool> CanExecuteFunc { get; set; }

		public DelegateCommand(Action Command, Func<bool> CanExecute = null)
		{
			CommandAction = Command;
			CanExecuteFunc = CanExecute;
		}

		public void Execute(object parameter)
		{
			CommandAction();
		}

		public bool CanExecute(object parameter)
		{
			// With no predicate the command is always enabled.
			return CanExecuteFunc == null || CanExecuteFunc();
		}

		public event EventHandler CanExecuteChanged
		{
			// Listeners are forwarded to CommandManager.RequerySuggested, so WPF re-queries
			// CanExecute on its own and these classes never raise the event themselves.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}
	}

	public class DelegateRelayCommand<T> : ICommand
	{
		Action<T> CommandAction { get; set; }
		Func<bool> CanExecuteFunc { get; set; }

		public DelegateRelayCommand(Action<T> Command, Func<bool> CanExecute = null)
		{
			CommandAction = Command;
			CanExecuteFunc = CanExecute;
		}

		public void Execute(object parameter)
		{
			CommandAction((T)parameter);
		}

		public bool CanExecute(object parameter)
		{
			return CanExecuteFunc == null || CanExecuteFunc();
		}

		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}
	}
}
