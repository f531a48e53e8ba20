/*
 * Synchronous WPF command that forwards Execute and CanExecute to supplied delegates and treats a
 * missing predicate as always executable. Callers must invoke RaiseCanExecuteChanged themselves
 * for bound controls to re-query.
 */
using System.Windows.Input;

namespace GarriTix.Agent.UI.Helpers;

public sealed class RelayCommand : ICommand
{
  private readonly Action<object?> _exec;
  private readonly Func<object?, bool>? _can;
  public RelayCommand(Action<object?> exec, Func<object?, bool>? can = null) { _exec = exec; _can = can; }
  public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
  public void Execute(object? parameter) => _exec(parameter);
  public event EventHandler? CanExecuteChanged;
  public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
