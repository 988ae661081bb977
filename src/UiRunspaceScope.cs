/*
 * Makes a runspace the current thread's default while the user interface runs, so script blocks
 * that Windows Forms events call find it; Dispose puts the previous one back.
 */
using System;
using System.Management.Automation.Runspaces;

public sealed class UiRunspaceScope : IDisposable {
    readonly Runspace previous;

    public UiRunspaceScope(Runspace runspace) {
        previous = Runspace.DefaultRunspace;
        Runspace.DefaultRunspace = runspace;
    }

    public void Dispose() { Runspace.DefaultRunspace = previous; }
}
