using System;
using System.Windows.Input;

namespace Dubbing_Studio.UI.ViewModels;

// SKELETON
public class RelayCommand : ICommand
{
    public RelayCommand(Action execute, Func<bool>? canExecute) { }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => throw new NotImplementedException();
    public void Execute(object? parameter) => throw new NotImplementedException();
}
