using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// Represents a virtual window management system for handling multiple <see cref="Window"/> instances.
/// This class emulates the behavior of a longitudinal window stack, enabling sequential rendering, activation,
/// and disposal of windows in a manner similar to a desktop-style window arrangement.
/// </summary>
/// <remarks>
/// The <see cref="VirtualWindowManager"/> maintains an ordered collection of <see cref="Window"/> objects,
/// where the last element represents the top-most (active) window. Windows earlier in the list are
/// considered to be progressively deeper in the stack. This class provides APIs for adding, removing,
/// activating, closing, and rendering windows, and exposes an event for system theme changes.
/// </remarks>
public class VirtualWindowManager : IWindowManager, IDisposable
{
    #region Properties
    /// <summary>
    /// Order is the stacking order: index 0 is the deepest window and the last element is the
    /// top-most one that TopWindow returns.
    /// </summary>
    private readonly List<Window> _windows = [];
    #endregion

    #region IWindowManager
    private bool _isexit;
    public bool IsExitApp { get => _isexit; set => _isexit = value; }
    public bool IsVirtualWindow => true;

    public event EventHandler? SystemThemeChanged;
    public void Add(Window window, bool isMainWindow)
    {
        // Null and already-managed windows are ignored, so a window never appears twice in the
        // stack.
        if (window == null || _windows.Contains(window))
            return;

        // A main window goes to the bottom of the stack so later windows stay above it; any other
        // window goes on top.
        if (isMainWindow)
            _windows.Insert(0, window);
        else
            _windows.Add(window);
    }

    public void Delete(Window window)
    {
        _windows.Remove(window);
    }
    public void Dispose()
    {
        _windows.Clear();
    }

    private Action? _frameRenderHandler;
    /// <summary>
    /// A later call replaces the earlier callback rather than adding to it.
    /// </summary>
    internal void SetFrameRenderHandler(Action commandRenderer)
    {
        _frameRenderHandler = commandRenderer;
    }
    public void Clear()
    {
        _windows.Clear();
    }
    /// <summary>
    /// Both this and RenderWindow only run the callback given to SetFrameRenderHandler, and do
    /// nothing while no callback is set.
    /// </summary>
    public void ProcessFrameEvents()
    {
        _frameRenderHandler?.Invoke();
    }

    public void ProcessWindowEvents(Action mainWindowCloseNotify)
    {

    }

    public void RenderWindow()
    {
        _frameRenderHandler?.Invoke();
    }

    public void SetTopWindow(nint windowHandle)
    {
    }

    public nint TopWindowHandle()
    {
        return 0;
    }

    public Window? TopWindow()
    {
        // An empty stack gives null rather than throwing on the index.
        if (_windows.Count == 0)
            return null;
        return _windows[^1];
    }
    /// <summary>
    /// Activates the specified <see cref="Window"/> instance, making it the top-most
    /// window in the current virtual window stack, or adding it as a new top-most
    /// window if it is not already managed by this <see cref="VirtualWindowManager"/>.
    /// </summary>
    /// <param name="window">
    /// The <see cref="Window"/> to be activated. If the specified window already exists
    /// in the virtual window stack, it will be moved to the top-most position. If the
    /// window is not yet part of the stack, it will be appended and thereby become the
    /// active (top-most) window. Passing <c>null</c> will cause the method to exit
    /// without performing any operations.
    /// </param>
    /// <remarks>
    /// This method ensures that the specified window is rendered last in the render queue,
    /// effectively simulating a desktop-style window activation behavior on platforms
    /// that lack native window order control.
    /// </remarks>
    public void ActivateWindow(Window window)
    {
        if (window == null)
            return;

        if (_windows.Contains(window))
        {
            // Moving a window that is already on top would change nothing, so the remove and
            // re-add are skipped.
            if (_windows[^1] != window)
            {
                // Remove must come before Add: the window is taken out of its current position
                // first so that it ends up only at the top.
                _windows.Remove(window);
                _windows.Add(window);
            }
        }
        else
        {
            _windows.Add(window);
        }
    }

    /// <summary>
    /// Closes the specified <see cref="Window"/> instance by removing it from the
    /// virtual window stack managed by this <see cref="VirtualWindowManager"/>.
    /// </summary>
    /// <param name="window">
    /// The <see cref="Window"/> to be closed. If the window exists in the virtual
    /// window stack, it will be removed without affecting the ordering or positioning
    /// of other windows. Passing a window that is not contained in the stack will
    /// have no effect.
    /// </param>
    public void CloseWindow(Window window)
    {
        // Removing a window that is not in the stack leaves the list unchanged.
        _windows.Remove(window);
    }
    #endregion
}
