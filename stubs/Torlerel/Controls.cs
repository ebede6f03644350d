// Stand-in for the framework core that loads the provider: the popup layer a window draws above its
// content and routes input to.
using System.Drawing;
using Torlerel.Drawing;
using Torlerel.Events;

namespace Torlerel.Controls;

public class PopLayerControl
{
    internal IAppWindow? Owner { get; set; }

    public Color BackgroundColor { get; set; }
    public CornerRadius CornerRadius { get; set; }
    public Point Location { get; set; }
    public Size Size { get; set; }
    public int Width => Size.Width;
    public int Height => Size.Height;
    public int Left => Location.X;
    public int Top => Location.Y;

    public event EventHandler<RenderEventArgs>? Render;
    public event EventHandler<MouseEventArgs>? MouseMove;
    public event EventHandler<MouseEventArgs>? Click;
    public event EventHandler<EventArgs>? MouseEnter;
    public event EventHandler<EventArgs>? MouseLeave;
    public event EventHandler<PointerEventArgs>? PointerMoved;
    public event EventHandler<PointerEventArgs>? PointerReleased;

    // Asks the owner window for a frame.
    public void Invalidate() => Owner?.Host.RenderWindow();

    internal bool Contains(float x, float y) => new RectangleF(Location, Size).Contains(x, y);
    internal void OnRender(RenderEventArgs e) => Render?.Invoke(this, e);
    internal void OnMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
    internal void OnClick(MouseEventArgs e) => Click?.Invoke(this, e);
    internal void OnMouseEnter() => MouseEnter?.Invoke(this, EventArgs.Empty);
    internal void OnMouseLeave() => MouseLeave?.Invoke(this, EventArgs.Empty);
    internal void OnPointerMoved(PointerEventArgs e) => PointerMoved?.Invoke(this, e);
    internal void OnPointerReleased(PointerEventArgs e) => PointerReleased?.Invoke(this, e);
}
