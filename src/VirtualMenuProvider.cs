/*
 * Shows a menu as a PopLayerControl on the window's virtual popup layer and exposes it through the
 * IMenuProvider interface. ShowMenu builds the control, subscribes handlers that re-raise the
 * control's events as this provider's events, puts it on the layer and raises Created. CloseMenu
 * removes the same handlers, hides the control and drops it. The size and position members read
 * through to the control while a menu is open.
 */
using Torlerel.Controls;
using Torlerel.Drawing;
using Torlerel.Events;
using SkiaSharp;
using System.Drawing;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// Android-адаптер menu-провайдера, показывающий меню на виртуальном popup-слое окна.
/// </summary>
public class VirtualMenuProvider : IMenuProvider
{
    /// <summary>
    /// Null until ShowMenu passes its host check, and null again after CloseMenu. The size,
    /// position and Invalidate members test it first.
    /// </summary>
    private PopLayerControl? _menuControl;
    /// <summary>
    /// Not cleared by CloseMenu, so GpuBackend and Graphics still resolve after the menu closes,
    /// and a child menu can take this window from its parent.
    /// </summary>
    private IAppWindow? _appWindow;

    /// <summary>
    /// Возвращает GPU-бэкенд хоста текущего окна.
    /// </summary>
    public ISupportGpuBackendForSkia? GpuBackend => _appWindow?.Host?.GpuBackend;

    /// <summary>
    /// Возвращает графический контекст хоста текущего окна.
    /// </summary>
    public Graphics? Graphics => _appWindow?.Host?.Graphics;

    /// <inheritdoc />
    public Size Size
    {
        // With no open menu the getter returns an empty Size and the setter does nothing.
        get => _menuControl?.Size ?? default;
        set { if (_menuControl != null) _menuControl.Size = value; }
    }

    /// <inheritdoc />
    public int Width => _menuControl?.Width ?? 0;

    /// <inheritdoc />
    public int Height => _menuControl?.Height ?? 0;

    /// <inheritdoc />
    public Point Location
    {
        get => _menuControl?.Location ?? default;
        set { if (_menuControl != null) _menuControl.Location = value; }
    }

    /// <inheritdoc />
    public int Left => _menuControl?.Left ?? 0;

    /// <inheritdoc />
    public int Top => _menuControl?.Top ?? 0;

    /// <inheritdoc />
    public event EventHandler? Created;

    /// <inheritdoc />
    public event EventHandler<RenderEventArgs>? Render;

    /// <inheritdoc />
    public event EventHandler<KeyboardEventArgs>? KeyDown;

    /// <inheritdoc />
    public event EventHandler<KeyboardEventArgs>? KeyUp;

    /// <inheritdoc />
    public event EventHandler? MouseEnter;

    /// <inheritdoc />
    public event EventHandler? MouseLeave;

    /// <inheritdoc />
    public event EventHandler<MouseEventArgs>? MouseDown;

    /// <inheritdoc />
    public event EventHandler<MouseEventArgs>? MouseMove;

    /// <inheritdoc />
    public event EventHandler<MouseEventArgs>? MouseUp;

    /// <inheritdoc />
    public event EventHandler<MouseScrollWheelEventArgs>? MouseWheel;

    /// <inheritdoc />
    public event EventHandler<MouseEventArgs>? Click;

    /// <inheritdoc />
    public event EventHandler<MouseEventArgs>? DoubleClick;

    /// <inheritdoc />
    public event EventHandler<PointerInputData>? PointerDown;

    /// <inheritdoc />
    public event EventHandler<PointerInputData>? PointerMove;

    /// <inheritdoc />
    public event EventHandler<PointerInputData>? PointerUp;

    /// <inheritdoc />
    public event EventHandler<PointerInputData>? PointerCancel;

    /// <inheritdoc />
    public void ShowMenu(IAppWindow window, int x, int y)
    {
        // A null window, or a window without a Host, returns before any state changes, so Created
        // is not raised.
        if (window?.Host == null) return;

        _appWindow = window;
        // Each call builds a new control at the given point with a transparent background and
        // 6-unit corners.
        _menuControl = new PopLayerControl
        {
            BackgroundColor = Color.Transparent,
            CornerRadius = CornerRadius.All(6),
            Location = new Point(x, y),
        };

        // Ties the control's events to the provider's events. CloseMenu removes exactly this set
        // of handlers.
        _menuControl.Render += OnRender;
        _menuControl.MouseMove += OnMouseMove;
        _menuControl.MouseEnter += OnMouseEnter;
        _menuControl.MouseLeave += OnMouseLeave;
        _menuControl.Click += OnMouseClick;
        // Of the pointer events, only move and release are wired. Both are converted through
        // ToData into PointerMove and PointerUp.
        _menuControl.PointerMoved += OnPointerMoved;
        _menuControl.PointerReleased += OnPointerReleased;

        window.ShowVirtualPopup(_menuControl);
        // Raised only after the popup has been handed to the window.
        Created?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void ShowMenu(IMenuProvider parentMenu, int x, int y)
    {
        // A parent of any other IMenuProvider type is ignored and no menu opens.
        if (parentMenu is VirtualMenuProvider vp)
        {
            _appWindow = vp._appWindow;
            // Goes through the window overload, which checks again that the parent's window has a
            // Host.
            ShowMenu(_appWindow, x, y);
        }
    }

    internal IAppWindow? GetAppWindow() => _appWindow;

    /// <inheritdoc />
    public void CloseMenu()
    {
        // With nothing open, CloseMenu and Dispose return at once, so calling them again does
        // nothing.
        if (_menuControl == null) return;

        // Handlers are removed before the control is hidden and released, so the discarded control
        // no longer feeds the provider's events.
        _menuControl.Render -= OnRender;
        _menuControl.MouseMove -= OnMouseMove;
        _menuControl.MouseEnter -= OnMouseEnter;
        _menuControl.MouseLeave -= OnMouseLeave;
        _menuControl.Click -= OnMouseClick;
        _menuControl.PointerMoved -= OnPointerMoved;
        _menuControl.PointerReleased -= OnPointerReleased;

        _appWindow?.HideVirtualPopup(_menuControl);
        _menuControl = null;
    }

    /// <inheritdoc />
    public void Invalidate() => _menuControl?.Invalidate();

    /// <inheritdoc />
    public void Dispose() => CloseMenu();

    /// <summary>
    /// The forwarders pass on the original sender, which is the PopLayerControl, not this provider.
    /// </summary>
    private void OnRender(object? s, RenderEventArgs c) => Render?.Invoke(s, c);
    private void OnMouseMove(object? s, MouseEventArgs c) => MouseMove?.Invoke(s, c);
    private void OnMouseEnter(object? s, EventArgs c) => MouseEnter?.Invoke(s, c);
    private void OnMouseLeave(object? s, EventArgs c) => MouseLeave?.Invoke(s, c);
    private void OnMouseClick(object? s, MouseEventArgs c) => Click?.Invoke(s, c);
    private void OnPointerMoved(object? s, PointerEventArgs c) => PointerMove?.Invoke(s, ToData(c));
    private void OnPointerReleased(object? s, PointerEventArgs c) => PointerUp?.Invoke(s, ToData(c));

    /// <summary>
    /// Splits Position into separate X and Y values. The other fields are passed on in constructor
    /// order.
    /// </summary>
    private static PointerInputData ToData(PointerEventArgs c) => new(
        c.DeviceType, c.UpdateKind, c.PointerId,
        c.Position.X, c.Position.Y,
        c.Pressure, c.RadiusX, c.RadiusY, c.RotationAngle,
        c.Button, c.IsPrimary, c.Control, c.Shift, c.Alt, c.Timestamp);
}
