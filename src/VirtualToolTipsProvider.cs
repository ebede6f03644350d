/*
 * Shows one tooltip popup at a time on an app window and passes the popup's render calls on to
 * this provider's own Render subscribers. ShowTips closes any earlier popup, builds a transparent
 * rounded PopLayerControl at the given point, hooks the cached render handler, shows the popup,
 * then raises Created. HideTips and Dispose both go through CloseTips. The size and position
 * members read the current popup, falling back to zero or default when none is open.
 */
using System;
using System.Drawing;
using Torlerel.Controls;
using Torlerel.Drawing;
using Torlerel.Events;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// Tooltips provider that hosts virtual tooltip popups on Android.
/// </summary>
public class VirtualToolTipsProvider : IToolTipsProvider, IDisposable
{
    private EventHandler? _created;
    private EventHandler<RenderEventArgs>? _render;
    private PopLayerControl? _window;
    private IAppWindow? _windowRef;
    /// <summary>
    /// Created once, so ShowTips and CloseTips add and remove the same delegate instance.
    /// </summary>
    private readonly EventHandler<RenderEventArgs> _handleRender;

    public VirtualToolTipsProvider()
    {
        _handleRender = OnRender;
    }


    /// <summary>
    /// Reads through the window last passed to ShowTips, which CloseTips leaves set; with no window
    /// this yields null despite the null-forgiving operator.
    /// </summary>
    public ISupportGpuBackendForSkia GpuBackend => _windowRef?.Host?.GpuBackend!;

    public Graphics Graphics => _windowRef?.Host?.Graphics!;

    public Size Size
    {
        get => _window?.Size ?? default;
        // Setting the size does nothing while no popup is open.
        set
        {
            if (_window != null) _window.Size = value;
        }
    }

    public int Width => _window?.Width ?? 0;

    public int Height => _window?.Height ?? 0;

    public Point Location
    {
        get => _window?.Location ?? default;
        set { if (_window != null) _window.Location = value; }
    }

    public int Left => _window?.Left ?? 0;

    public int Top => _window?.Top ?? 0;

    public event EventHandler? Created
    {
        add => _created += value;
        remove => _created -= value;
    }

    public event EventHandler<RenderEventArgs>? Render
    {
        add => _render += value;
        remove => _render -= value;
    }

    public void ShowTips(IAppWindow window, int x, int y)
    {
        if (window?.Host == null) return;

        // An earlier popup is closed first, so only one is ever shown and subscribed to Render.
        CloseTips();
        _windowRef = window;
        _window = new PopLayerControl();
        _window.BackgroundColor = Color.Transparent;
        _window.CornerRadius = CornerRadius.All(6);
        _window.Location = new Point(x, y);
        _window.Render += _handleRender;

        window.ShowVirtualPopup(_window);
        _created?.Invoke(this, EventArgs.Empty);
    }

    public void ShowTips(IMenuProvider parentMenu, int x, int y)
    {
        // Only VirtualMenuProvider parents are handled; any other provider shows nothing.
        if (parentMenu is VirtualMenuProvider core)
        {
            CloseTips();
            _windowRef = core.GetAppWindow();
            ShowTips(_windowRef, x, y);
        }
    }

    public void HideTips()
    {
        CloseTips();
    }

    public void CloseTips()
    {
        // Returns at once when no popup is open, so repeated calls do nothing.
        if (_window == null) return;

        _window.Render -= _handleRender;
        _windowRef?.HideVirtualPopup(_window);
        _window = null;
    }

    public void Dispose()
    {
        CloseTips();
    }

    /// <summary>
    /// Passes the popup through as sender, not this provider.
    /// </summary>
    private void OnRender(object s, RenderEventArgs c) => _render?.Invoke(s, c);
}
