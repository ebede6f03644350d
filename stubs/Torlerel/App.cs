// Stand-in for the framework core that loads the provider: the app, its config and its windows, as
// plain as lets the provider run the way the framework would drive it.
using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Torlerel.Controls;
using Torlerel.Events;
using Torlerel.Platform;

namespace Torlerel;

public sealed class TorlerelAppConfig
{
    public TorlerelLogLevel FileLogMinLevel { get; init; } = TorlerelLogLevel.Info;
    public GpuBackendType GpuBackend { get; init; } = GpuBackendType.OpenGL;
}

public sealed class AppHost(IServiceProvider services)
{
    public IServiceProvider Services => services;
}

public sealed class AppPlatform(IWindowManager windowManager)
{
    public IWindowManager WindowManager => windowManager;
}

public static class TorlerelApp
{
    public static AppHost? Host { get; private set; }
    public static AppPlatform? Platform { get; private set; }
    public static Window? MainWindow { get; private set; }

    // The app's registrations (platform provider, windows) come on top of the core's own services.
    public static void Init(TorlerelAppConfig config, Action<IServiceCollection> configureServices)
    {
        var services = new ServiceCollection()
            .AddSingleton(config)
            .AddSingleton<IInvokeService, InvokeService>()
            .AddSingleton<IBackend, SkiaBackend>();
        configureServices(services);
        var provider = services.BuildServiceProvider();
        Host = new AppHost(provider);
        Platform = new AppPlatform(provider.GetRequiredService<IWindowManager>());
        MainWindow = null;
    }

    // Returns at once: the platform drives the frames from here on.
    public static void Run()
    {
        var services = Host?.Services ?? throw new InvalidOperationException("TorlerelApp.Init was not called.");
        MainWindow = services.GetRequiredService<Window>();
        Platform!.WindowManager.Add(MainWindow, true);
    }
}

public interface IAppWindow
{
    IWindowHostProvider Host { get; }
    void ShowVirtualPopup(PopLayerControl popup);
    void HideVirtualPopup(PopLayerControl popup);
}

// A window on its host: it paints its content and its popup layers on each Render and routes input
// to the top-most popup under the point, else takes it itself (OnEvent).
public class Window : IAppWindow
{
    private readonly IWindowManager _windowManager;
    private readonly List<PopLayerControl> _popups = [];
    private PopLayerControl? _hovered;

    public Window(IWindowHostProvider host, IWindowManager windowManager)
    {
        Host = host;
        _windowManager = windowManager;
        host.Created += (_, e) => OnEvent("Created", e);
        host.Render += (_, e) => Paint(e);
        host.ContentScaleChanged += (_, e) =>
        {
            (Scale, Size) = (e.Scale, new Size((int)(e.PhysicalWidth / e.Scale), (int)(e.PhysicalHeight / e.Scale)));
            OnEvent("ContentScaleChanged", e);
        };
        host.KeyDown += (_, e) => OnEvent("KeyDown", e);
        host.KeyUp += (_, e) => OnEvent("KeyUp", e);
        host.InputChar += (_, e) => OnEvent("InputChar", e);
        host.MouseMove += (_, e) => Hover(e);
        host.MouseDown += (_, e) => Route("MouseDown", e.X, e.Y, e, null);
        host.MouseUp += (_, e) => Route("MouseUp", e.X, e.Y, e, null);
        host.Click += (_, e) => Route("Click", e.X, e.Y, e, p => p.OnClick(e));
        host.MouseWheel += (_, e) => Route("MouseWheel", e.Position.X, e.Position.Y, e, null);
        host.MouseLeave += (_, e) =>
        {
            if (Interlocked.Exchange(ref _hovered, null) is { } hovered) hovered.OnMouseLeave();
            else OnEvent("MouseLeave", e);
        };
        host.PointerDown += (_, e) => Route("PointerDown", e.X, e.Y, e, null);
        host.PointerMove += (_, e) => Route("PointerMove", e.X, e.Y, e, p => p.OnPointerMoved(new PointerEventArgs(e)));
        host.PointerUp += (_, e) => Route("PointerUp", e.X, e.Y, e, p => p.OnPointerReleased(new PointerEventArgs(e)));
        host.PointerCancel += (_, e) => OnEvent("PointerCancel", e);
        host.SetLogicalSize(Size.Width, Size.Height);
    }

    public IWindowHostProvider Host { get; }
    // Logical size: what the app lays out in; the host scales it to the surface.
    public Size Size { get; private set; } = new(240, 400);
    public float Scale { get; private set; } = 1f;

    public void Show() => _windowManager.ActivateWindow(this);

    public void Close()
    {
        _windowManager.CloseWindow(this);
        OnEvent("Closed", EventArgs.Empty);
        if (this == TorlerelApp.MainWindow) Host.Close();
    }

    public void ShowVirtualPopup(PopLayerControl popup)
    {
        popup.Owner = this;
        lock (_popups) _popups.Add(popup);
        Host.RenderWindow();
    }

    public void HideVirtualPopup(PopLayerControl popup)
    {
        lock (_popups) _popups.Remove(popup);
        Interlocked.CompareExchange(ref _hovered, null, popup);
        Host.RenderWindow();
    }

    // Every framework event the window takes, with its arguments.
    protected virtual void OnEvent(string name, object args) { }

    // The window's own content, in logical units.
    protected virtual void OnPaint(SKCanvas canvas) { }

    private void Paint(RenderEventArgs e)
    {
        var canvas = e.Graphics.Canvas;
        if (canvas == null) return;
        canvas.Clear(SKColors.White);
        OnPaint(canvas);
        PopLayerControl[] popups;
        lock (_popups) popups = [.. _popups];
        using var background = new SKPaint { IsAntialias = true };
        foreach (var popup in popups)
        {
            canvas.Save();
            canvas.Translate(popup.Left, popup.Top);
            var bounds = SKRect.Create(popup.Width, popup.Height);
            canvas.ClipRect(bounds);
            background.Color = new SKColor((uint)popup.BackgroundColor.ToArgb());
            canvas.DrawRoundRect(bounds, popup.CornerRadius.Radius, popup.CornerRadius.Radius, background);
            popup.OnRender(e);
            canvas.Restore();
        }
    }

    private PopLayerControl? HitTest(float x, float y)
    {
        lock (_popups) return _popups.LastOrDefault(p => p.Contains(x, y));
    }

    private void Route(string name, float x, float y, object args, Action<PopLayerControl>? toPopup)
    {
        if (HitTest(x, y) is { } popup) toPopup?.Invoke(popup);
        else OnEvent(name, args);
    }

    private void Hover(MouseEventArgs e)
    {
        var popup = HitTest(e.X, e.Y);
        var left = Interlocked.Exchange(ref _hovered, popup);
        if (left != popup)
        {
            left?.OnMouseLeave();
            popup?.OnMouseEnter();
        }
        Route("MouseMove", e.X, e.Y, e, p => p.OnMouseMove(e));
    }
}
