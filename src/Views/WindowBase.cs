/*
 * A Window base that binds the system close, maximize, minimize and restore commands to this
 * window once a subclass calls setupChromeCommands. With fixMaximize, maximizing first removes the
 * border and resizing, and restoring brings back a single border with a resize grip. In that mode
 * the can-execute checks follow WindowState rather than ResizeMode, and WindowSizing is hooked in
 * when the native window is created. Without fixMaximize, each command just calls SystemCommands,
 * and availability follows ResizeMode.
 */
using DallaNo.Views.Helpers;
using System;
using System.Windows;
using System.Windows.Input;

namespace DallaNo.Views;

public class WindowBase : Window
{
    /// <summary>
    /// Set only in the constructor; chooses between the borderless maximize mode and the plain one.
    /// </summary>
    private readonly bool fixMaximize;

    protected void setupChromeCommands ()
    {
        this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, this.OnCloseWindow));
        this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, this.OnMaximizeWindow, this.OnCanResizeWindow));
        this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, this.OnMinimizeWindow, this.OnCanMinimizeWindow));
        this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, this.OnRestoreWindow, this.OnCanRestoreWindow));
    }

    void OnCanResizeWindow (object sender, CanExecuteRoutedEventArgs e)
    {
        // NoResize and CanMinimize disable maximize; only the two resizable modes allow it.
        e.CanExecute = this.ResizeMode == ResizeMode.CanResize || this.ResizeMode == ResizeMode.CanResizeWithGrip;
    }

    void OnCanRestoreWindow (object sender, CanExecuteRoutedEventArgs e)
    {
        // While maximized in fix mode, ResizeMode is NoResize, so the ResizeMode test would block
        // restore; WindowState is checked instead.
        if (this.fixMaximize)
            e.CanExecute = this.WindowState != WindowState.Normal;
        else
            this.OnCanResizeWindow(sender, e);
    }

    void OnCanMinimizeWindow (object sender, CanExecuteRoutedEventArgs e)
    {
        if (this.fixMaximize)
        {
            e.CanExecute = this.WindowState != WindowState.Minimized;
            return;
        }
        // Only NoResize disables minimize; CanMinimize and both resizable modes allow it.
        e.CanExecute = this.ResizeMode != ResizeMode.NoResize;
    }
    void OnCloseWindow (object target, ExecutedRoutedEventArgs e)
    {
        SystemCommands.CloseWindow(this);
    }

    protected void maximize ()
    {
        if (this.fixMaximize)
        {
            // Border and resizing are removed before maximizing, so the window takes the maximized
            // state with no caption or frame.
            this.WindowStyle = WindowStyle.None;
            this.ResizeMode = ResizeMode.NoResize;
        }
        SystemCommands.MaximizeWindow(this);
    }

    void OnMaximizeWindow (object target, ExecutedRoutedEventArgs e)
    {
        this.maximize();
    }

    void OnMinimizeWindow (object target, ExecutedRoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    void OnRestoreWindow (object target, ExecutedRoutedEventArgs e)
    {
        if (this.fixMaximize)
        {
            // Undoes the changes made by maximize before the window returns to normal size.
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.ResizeMode = ResizeMode.CanResizeWithGrip;
        }
        SystemCommands.RestoreWindow(this);
    }
    public WindowBase (bool fixMaximize = false)
    {
        this.fixMaximize = fixMaximize;

        // The hook is attached only in fix mode.
        if (fixMaximize)
            this.SourceInitialized += this.win_SourceInitialized;
    }

    private void win_SourceInitialized (object sender, EventArgs e)
    {
        // SourceInitialized fires once the window's native handle exists, so WindowSizing can work
        // on it from here.
        WindowSizing.WindowInitialized(this);
    }
}
