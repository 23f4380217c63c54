/*
 * Execute ignores its parameter and runs the action given to the constructor. The
 * CanExecuteChanged accessors do nothing, so no handler is ever kept.
 */
using System;
using System.Windows.Input;

namespace Fenroria.UI;

// Minimal ICommand that can always execute.
public sealed class Relay : ICommand
{
    private readonly Action run;
    public Relay(Action run) => this.run = run;
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
