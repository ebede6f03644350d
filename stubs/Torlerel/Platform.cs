// Stand-in for the framework core that loads the provider: the platform interfaces, enums and the
// invoke service, with the members the provider, this stand-in and the launcher call.
using System.Collections.Concurrent;
using SkiaSharp;
using Torlerel.Drawing;
using Torlerel.Events;

namespace Torlerel.Platform;

public enum TorlerelLogLevel { Trace, Debug, Info, Warn, Error }
public enum TorlerelLogModule { Platforms }
public enum GpuBackendType { Cpu, OpenGL, OffScreen }
public enum WindowProvider { Android }
public enum WindowState { Normal }
public enum WindowBorderStyle { None }
public enum ControlBoxStyle { None }
public enum ThemeMode { Light, Dark }
public enum VirtualKeyboardType { Text, Number, Decimal, Phone, Email, Url, DateTime }
public enum MouseCursor { Default }
public enum ChromeHitInfo { Client }

public interface ITorlerelLogger
{
    void Trace(TorlerelLogModule module, string message);
    void Debug(TorlerelLogModule module, string message);
    void Info(TorlerelLogModule module, string message);
    void Warn(TorlerelLogModule module, string message);
    void Error(TorlerelLogModule module, string message, Exception? ex = null);
}

public interface ISupportGpuBackendForSkia : IDisposable
{
    string BackendName { get; }
    bool SupportsMultiThreadedRendering { get; }
    bool IsSupported();
    SKColorType ColorType { get; }
    SKColorSpace ColorSpace { get; }
    GRSurfaceOrigin SurfaceOrigin { get; }
    void BeforeRender();
    void AfterRender();
    GRContext? GetGRContext();
    SKSurface? GetSurface();
    SKSurface? CreateOffScreenSurface(int width, int height);
    void OffScreenSurface_MakeCurrent();
}

public interface IBackend
{
    ISupportGpuBackendForSkia CreateGraphics(ISupportGpuBackendForSkia gpuBackend);
}

// Graphics draw on the surface of the backend they were made for.
public sealed class SkiaBackend : IBackend
{
    public ISupportGpuBackendForSkia CreateGraphics(ISupportGpuBackendForSkia gpuBackend) => gpuBackend;
}

public interface IInvokeService
{
    void BeginFrame();
    void ProcessTimers();
    void ProcessCriticalInvokes();
    void ProcessNormalInvokes();
    void Invoke(Action action, bool critical = false);
    void SetTimer(TimeSpan dueTime, Action action);
}

// Work handed to the render loop from any thread; each frame runs due timers, then the critical
// queue, then the normal one.
public sealed class InvokeService : IInvokeService
{
    private readonly ConcurrentQueue<Action> _critical = new(), _normal = new();
    private readonly List<(DateTime Due, Action Action)> _timers = [];

    public void Invoke(Action action, bool critical = false) => (critical ? _critical : _normal).Enqueue(action);

    public void SetTimer(TimeSpan dueTime, Action action)
    {
        lock (_timers) _timers.Add((DateTime.UtcNow + dueTime, action));
    }

    public void BeginFrame() { }

    public void ProcessTimers()
    {
        List<(DateTime Due, Action Action)> due;
        lock (_timers)
        {
            due = _timers.FindAll(t => t.Due <= DateTime.UtcNow);
            _timers.RemoveAll(due.Contains);
        }
        foreach (var timer in due) timer.Action();
    }

    public void ProcessCriticalInvokes() => Drain(_critical);

    public void ProcessNormalInvokes() => Drain(_normal);

    private static void Drain(ConcurrentQueue<Action> queue)
    {
        while (queue.TryDequeue(out var action)) action();
    }
}

public interface IWindowHostProvider
{
    ISupportGpuBackendForSkia GpuBackend { get; }
    Graphics Graphics { get; }
    void BindVirtualDevice<T>(T device);
    T GetRawDevice<T>() where T : class;
    void SetLogicalSize(int width, int height);
    void RenderWindow();
    void Close();
    event EventHandler Created;
    event EventHandler<RenderEventArgs> Render;
    event EventHandler<ContentScaleChangedEventArgs>? ContentScaleChanged;
    event EventHandler<KeyboardEventArgs> KeyDown;
    event EventHandler<KeyboardEventArgs> KeyUp;
    event EventHandler<InputCharEventArgs> InputChar;
    event EventHandler MouseLeave;
    event EventHandler<MouseEventArgs> MouseDown;
    event EventHandler<MouseEventArgs> MouseMove;
    event EventHandler<MouseEventArgs> MouseUp;
    event EventHandler<MouseEventArgs> Click;
    event EventHandler<MouseScrollWheelEventArgs> MouseWheel;
    event EventHandler<PointerInputData> PointerDown;
    event EventHandler<PointerInputData> PointerMove;
    event EventHandler<PointerInputData> PointerUp;
    event EventHandler<PointerInputData> PointerCancel;
}

public interface IWindowManager
{
    void Add(Window window, bool isMainWindow);
    Window? TopWindow();
    void ActivateWindow(Window window);
    void CloseWindow(Window window);
}

public interface IMenuProvider : IDisposable
{
    event EventHandler? Created;
    event EventHandler<RenderEventArgs>? Render;
    event EventHandler<MouseEventArgs>? Click;
    System.Drawing.Size Size { get; set; }
    void ShowMenu(IAppWindow window, int x, int y);
    void ShowMenu(IMenuProvider parentMenu, int x, int y);
    void CloseMenu();
}

public interface IToolTipsProvider : IDisposable
{
    event EventHandler? Created;
    event EventHandler<RenderEventArgs>? Render;
    System.Drawing.Size Size { get; set; }
    void ShowTips(IAppWindow window, int x, int y);
    void ShowTips(IMenuProvider parentMenu, int x, int y);
    void CloseTips();
}
