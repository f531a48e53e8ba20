/*
 * Wraps an asynchronous delegate as a WPF command that disables itself while a run is in flight.
 * Execute sets a busy flag and raises CanExecuteChanged before awaiting, then clears the flag in
 * finally, so bound controls re-enable even when the delegate throws.
 */
using System.Windows.Input;

namespace GarriTix.Agent.UI.Helpers;

public sealed class AsyncRelayCommand : ICommand
{
  private readonly Func<object?, Task> _execute;
  private readonly Func<object?, bool>? _canExecute;
  private bool _isExecuting;

  public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
  {
    _execute = execute;
    _canExecute = canExecute;
  }

  public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);
  public async void Execute(object? parameter)
  {
    _isExecuting = true;
    RaiseCanExecuteChanged();
    try
    {
      await _execute(parameter);
    }
    finally
    {
      _isExecuting = false;
      RaiseCanExecuteChanged();
    }
  }
  public event EventHandler? CanExecuteChanged;
  public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
