/*
 * Wraps an asynchronous delegate as a WPF command that refuses a second run while one is in
 * flight. Execute sets a busy flag and asks WPF to requery, so CanExecute returns false until the
 * awaited task finishes or throws. It then clears the flag and requeries again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace App.Core.Mvvm
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Predicate<object?>? _canExecute;
        private bool _isExecuting;

        /// <summary>
        /// Adapts parameterless delegates by ignoring the command parameter.
        /// </summary>
        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

        public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) =>
            !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

        public async void Execute(object? parameter)
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try { await _execute(parameter); }
            finally
            {
                // Runs even when the delegate throws, so the command cannot stay disabled.
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
