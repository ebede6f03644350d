/*
 * Hosts a framework window inside an Android Activity. Binding an Activity creates an
 * SKGLSurfaceView and wires its callbacks: each frame makes sure graphics exist for the current
 * surface generation, drains the invoke service's queues and then raises Render. Touch coordinates
 * are divided by a content scale into logical units and raised as pointer events. A gesture
 * detector also turns taps and scrolls into synthesized mouse events. The scale is fixed once,
 * from the physical and logical sizes, and kept across later size changes. Soft keyboard input
 * becomes InputChar or key events, and most desktop window members return fixed values.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Microsoft.Extensions.DependencyInjection;
using Torlerel.Drawing;
using Torlerel.Events;
using SkiaSharp;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Torlerel.Platform.Android.Provider;
public class VirtualWindowHostProvider : IWindowHostProvider, IDisposable
{
    /// <summary>
    /// Surface generation the current graphics were built for; -1 means none, so the next
    /// OnGraphicsCreate always builds new graphics.
    /// </summary>
    private int lastContext = -1;
    private GpuBackendType usedGpuBackend=GpuBackendType.Cpu;
    private ISupportGpuBackendForSkia gpuBackend;
    private Graphics graphics;
    /// <summary>
    /// Volatile so a write from a failing render request or from ReleaseSurface is seen by later
    /// RequestRender calls on other threads without a lock.
    /// </summary>
    private volatile bool destroying = false;
    /// <summary>
    /// Rebuilt together with graphics in OnGraphicsCreate and reused by every Render call until the
    /// surface generation changes.
    /// </summary>
    private RenderEventArgs renderEventArgs;
    public WindowProvider Provider => WindowProvider.Android;
    /// <summary>
    /// Only Cpu and OffScreen are listed, so the constructor check turns a configured OpenGL back
    /// into Cpu.
    /// </summary>
    public GpuBackendType[] SupportGpuBackend =>
    [
        GpuBackendType.Cpu,
        GpuBackendType.OffScreen
    ];
    public GpuBackendType UsedGpuBackend
    {
        get => usedGpuBackend;
        private set => usedGpuBackend = value;
    }
    public ISupportGpuBackendForSkia GpuBackend
    {
        // Falls back to a lazily created in-memory off-screen backend until BindVirtualDevice
        // installs the surface view's backend.
        get => gpuBackend ??= new MemoryOffScreenBackend();
        private set => gpuBackend = value;
    }
    public Graphics Graphics => graphics;
    public nint Handle => nint.Zero;
    public nint Win32Handle => nint.Zero;
    public bool WindowClosed { get; private set; } = false;
    public bool IsMaximized => true;
    public WindowState WindowState { get; set; }
    public WindowBorderStyle BorderStyle { get; set; }
    public ControlBoxStyle ControlBoxStyle { get; set; }
    public bool ShowIcon { get; set; }
    public System.Drawing.Size Size { get; set; }
    /// <summary>
    /// Scales the logical Size by DpiScale and rounds; for example, 360x640 at density 3 gives
    /// 1080x1920.
    /// </summary>
    public System.Drawing.Size PixelSize => new((int)float.Round(Size.Width * DpiScale), (int)float.Round(Size.Height * DpiScale));
    public int Width => Size.Width;
    public int Height => Size.Height;
    public System.Drawing.Point Location { get; set; }
    public int Left => 0;
    public int Top => 0;
    public string Text { get; set; }
    public bool Enabled { get; set; }
    public bool Visible { get; set; }
    public bool Focused => true;
    public event EventHandler Created;
    public event EventHandler CloseRequested;
    public event EventHandler OnClose;
    public event EventHandler GotFocus;
    public event EventHandler LostFocus;
    public event EventHandler BeginResize;
    public event EventHandler Resizeing;
    public event EventHandler EndResize;
    public event EventHandler Moved;
    public event EventHandler<RenderEventArgs> Render;
    public event EventHandler<KeyboardEventArgs> KeyDown;
    public event EventHandler<KeyboardEventArgs> KeyUp;
    public event EventHandler<InputCharEventArgs> InputChar;
    public event EventHandler MouseEnter;
    public event EventHandler MouseLeave;
    public event EventHandler<MouseEventArgs> MouseDown;
    public event EventHandler<MouseEventArgs> MouseMove;
    public event EventHandler<MouseEventArgs> MouseHover;
    public event EventHandler<MouseEventArgs> MouseUp;
    public event EventHandler<MouseScrollWheelEventArgs> MouseWheel;
    public event EventHandler<MouseEventArgs> Click;
    public event EventHandler<MouseEventArgs> DoubleClick;
    public event EventHandler<PointerInputData> PointerDown;
    public event EventHandler<PointerInputData> PointerMove;
    public event EventHandler<PointerInputData> PointerUp;
    public event EventHandler<PointerInputData> PointerCancel;
    /// <summary>
    /// Last known state of each touch point, keyed by Android pointer id, kept so a Cancel can
    /// report every pointer that is still down.
    /// </summary>
    private readonly Dictionary<int, PointerPoint> _pointers = [];

    private readonly TorlerelAppConfig config;
    private readonly IBackend backend;
    private readonly IWindowManager windowManager;
    private readonly IInvokeService invokeService;
    private ITorlerelLogger _logger;
    private Activity androidWindow;
    private SKGLSurfaceView androidSurfaceView;

    public VirtualWindowHostProvider(TorlerelAppConfig config, IWindowManager windowManager, IInvokeService invokeService, IBackend backend)
    {
        this.config = config;
        this.windowManager = windowManager;
        this.invokeService = invokeService;
        this.backend = backend;

        // 验证创建配置
        UsedGpuBackend = GpuBackendType.Cpu;
        // Only Cpu and OpenGL are taken from the config and any other value becomes Cpu; OpenGL is
        // then reset by the support check below.
        switch (config.GpuBackend)
        {
            case GpuBackendType.Cpu:
                UsedGpuBackend = GpuBackendType.Cpu;
                break;
            case GpuBackendType.OpenGL:
                UsedGpuBackend = GpuBackendType.OpenGL;
                break;
            default:
                UsedGpuBackend = GpuBackendType.Cpu;
                break;
        }

        if (!SupportGpuBackend.Contains(UsedGpuBackend))
        {
            UsedGpuBackend = GpuBackendType.Cpu;
        }
        // The logger is optional; any failure to resolve it leaves null, which is why every log
        // call uses the null-conditional operator.
        try { _logger = TorlerelApp.Host.Services.GetRequiredService<ITorlerelLogger>(); }
        catch { _logger = null; }
    }

    internal Activity AndroidActivity => androidWindow;

    public void BindVirtualDevice<T>(T device)
    {
        // The type argument must be exactly Activity, so a call made with an Activity subclass as
        // T is rejected; the unchecked Unsafe.As cast below relies on this check.
        if (typeof(T) != typeof(Activity))
        {
            throw new Exception("On the Android platform, devices only support the android.app.Activity type.");
        }
        else
        {
            this.androidWindow = Unsafe.As<Activity>(device) ??
                                throw new Exception("decive is null");
            // Each bind makes a new surface view and clears destroying, so render requests work
            // again after an earlier ReleaseSurface.
            androidSurfaceView = new SKGLSurfaceView(androidWindow);
            androidSurfaceView.AssociateRendererOnVirtualSystem(invokeService);
            destroying = false;
            GpuBackend = androidSurfaceView.GpuBackend;
            // The first callback runs when the surface is created and raises Created once graphics
            // exist. The second runs per frame: it makes sure graphics exist, then processes
            // timers, critical invokes and normal invokes in that order before Render, so the
            // frame draws the work they queued.
            androidSurfaceView.SetRenderCallbacks(() =>
            {
                OnGraphicsCreate();
                Created?.Invoke(this, EventArgs.Empty);
            }, () =>
            {
                OnGraphicsCreate();
                invokeService.BeginFrame();
                invokeService.ProcessTimers();
                invokeService.ProcessCriticalInvokes();
                invokeService.ProcessNormalInvokes();
                Render?.Invoke(this, renderEventArgs);
            });
            // Lets the virtual window manager ask for frames through the same guarded
            // RequestRender path.
            if (windowManager is VirtualWindowManager vWin)
            {
                vWin.SetFrameRenderHandler(RequestRender);
            }
            androidSurfaceView.PreserveEGLContextOnPause = true;
            androidWindow.SetContentView(androidSurfaceView);
            var gestureDetector = new GestureDetector(androidWindow, new MyGestureListener(this));
            // Density is the ratio of physical pixels to density-independent pixels and feeds
            // PixelSize; the physical size starts from the display metrics until the surface
            // reports its own size.
            DpiScale = androidWindow.Resources.DisplayMetrics.Density;
            PhysicalWidth  = androidWindow.Resources.DisplayMetrics.WidthPixels;
            PhysicalHeight = androidWindow.Resources.DisplayMetrics.HeightPixels;
            androidSurfaceView.SurfaceSizeChanged += HandlePhysicalSizeChanged;
            // HandleTouchEvent runs before the gesture detector, so pointer events come before any
            // synthesized click or scroll. Errors are logged rather than thrown. The event is
            // always marked handled and a frame requested, even when handling failed.
            androidSurfaceView.Touch += (s, e) =>
            {
                try
                {
                    HandleTouchEvent(e.Event);
                    gestureDetector.OnTouchEvent(e.Event);
                }
                catch (System.Exception ex)
                {
                    _logger?.Error(TorlerelLogModule.Platforms, "[TOUCH-ANDROID] 触摸处理异常", ex);
                }
                e.Handled = true;
                RequestRender();
            };
            androidSurfaceView.VirtualTextInput += HandleVirtualTextInput;
            androidSurfaceView.VirtualTextDelete += HandleVirtualTextDelete;
            androidSurfaceView.VirtualKeyDown += (code, unicode) => HandleAndroidKeyEvent(code, unicode, true);
            androidSurfaceView.VirtualKeyUp += (code, unicode) => HandleAndroidKeyEvent(code, unicode, false);
        }
    }
    /// <summary>
    /// Rebuilds graphics only when the surface generation changed. For example, with graphics built
    /// at generation 3, a frame at generation 3 returns early, while a recreated surface at
    /// generation 4 gets new graphics and new render args. Without a surface view the generation
    /// reads as 0.
    /// </summary>
    void OnGraphicsCreate()
    {
        var id = androidSurfaceView?.SurfaceGeneration ?? 0;
        if (graphics != null && lastContext == id) return;

        graphics = new Graphics(backend.CreateGraphics(GpuBackend));
        lastContext = androidSurfaceView?.SurfaceGeneration ?? id;
        renderEventArgs = new RenderEventArgs(graphics);
    }

    /// <summary>
    /// Copies the surface view into a local so that ReleaseSurface nulling the field during the
    /// call cannot cause a null dereference. A disposed view sets destroying, so later requests
    /// stop at the guard instead of throwing again.
    /// </summary>
    private void RequestRender()
    {
        var sv = androidSurfaceView;
        if (sv == null || destroying) return;
        try { sv.RequestRender(); }
        catch (ObjectDisposedException) { destroying = true; }
        catch (System.Exception ex) { _logger?.Error(TorlerelLogModule.Platforms, "[ANDROID-FRAME] 请求渲染失败", ex); }
    }
    /// <summary>
    /// Sets destroying first so that concurrent RequestRender calls return early. Resetting
    /// lastContext to -1 forces fresh graphics after the next bind.
    /// </summary>
    internal void ReleaseSurface()
    {
        destroying = true;
        androidSurfaceView = null;
        graphics = null;
        renderEventArgs = null;
        lastContext = -1;
    }
    /// <summary>
    /// Runs on the Activity's UI thread. Android R and later hide or show the system bars through
    /// the insets controller, KitKat up to R uses the older SystemUiVisibility flags, and older
    /// versions do nothing. Errors are logged only.
    /// </summary>
    public void SetFullScreen(bool fullScreen)
    {
        var activity = androidWindow;
        if (activity?.Window == null) return;
        activity.RunOnUiThread(() =>
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
                {
                    var controller = activity.Window?.InsetsController;
                    if (controller == null) return;
                    var types = WindowInsets.Type.SystemBars();
                    if (fullScreen) controller.Hide(types);
                    else controller.Show(types);
                }
                else if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                {
                    var decor = activity.Window?.DecorView;
                    if (decor == null) return;
                    if (fullScreen)
                    {
                        // Immersive sticky mode lets a swipe reveal the bars for a short time
                        // without leaving full screen; leaving full screen keeps the layout flags
                        // so the content stays laid out behind the bars.
                        decor.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.ImmersiveSticky | SystemUiFlags.Fullscreen | SystemUiFlags.HideNavigation);
                    }
                    else
                    {
                        decor.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LayoutFullscreen | SystemUiFlags.LayoutStable);
                    }
                }
            }
            catch (System.Exception ex) { _logger?.Error(TorlerelLogModule.Platforms, "[ANDROID-FULLSCREEN] 切换全屏失败", ex); }
        });
    }
    public float DpiScale { get; private set; } = 1.0f;
    /// <summary>
    /// Divisor for every touch coordinate; it stays 1 until a scale is fixed.
    /// </summary>
    private float explicitContentScale = 1f;
    /// <summary>
    /// Once set, the scale is never recomputed from sizes, so rotations keep it.
    /// </summary>
    private bool hasExplicitScale;
    /// <summary>
    /// Zero until SetLogicalSize runs; while it is zero, fixing the scale automatically is
    /// postponed.
    /// </summary>
    private int logicalWidth;
    private int logicalHeight;
    public int PhysicalWidth { get; private set; }
    public int PhysicalHeight { get; private set; }

    /// <summary>
    /// Non-positive scales are ignored. A valid scale overrides any automatic one and is announced
    /// together with the current physical size.
    /// </summary>
    public void SetContentScale(float scale)
    {
        if (scale <= 0) return;
        AdoptExplicitScale(scale);
        ContentScaleChanged?.Invoke(this, new ContentScaleChangedEventArgs(scale, PhysicalWidth, PhysicalHeight));
        RequestRender();
        _logger?.Warn(TorlerelLogModule.Platforms, $"[SCALE-ROTATION] SetContentScale 人工变更 scale={scale:F3} phys=({PhysicalWidth},{PhysicalHeight})");
    }

    /// <summary>
    /// Fixes the scale and passes it to the surface view so that drawing and touch division use the
    /// same factor.
    /// </summary>
    private void AdoptExplicitScale(float scale)
    {
        if (scale <= 0) return;
        explicitContentScale = scale;
        hasExplicitScale = true;     // 缩放倍数已定值，之后不再随控件更新/旋转大小
        androidSurfaceView?.SetGlobalUIScale(scale);
    }

    /// <summary>
    /// If the canvas already has a size, the physical-size logic runs again now, so the first scale
    /// can be fixed without waiting for the next surface size change.
    /// </summary>
    public void SetLogicalSize(int width, int height)
    {
        logicalWidth = width;
        logicalHeight = height;
        _logger?.Info(TorlerelLogModule.Platforms, $"[SCALE] SetLogicalSize=({width},{height}) canvas=({androidSurfaceView?.CanvasSize.Width},{androidSurfaceView?.CanvasSize.Height})");
        if (androidSurfaceView != null && androidSurfaceView.CanvasSize.Width > 0 && androidSurfaceView.CanvasSize.Height > 0)
            HandlePhysicalSizeChanged((int)androidSurfaceView.CanvasSize.Width, (int)androidSurfaceView.CanvasSize.Height);
    }
    public event EventHandler<ContentScaleChangedEventArgs>? ContentScaleChanged;

    /// <summary>
    /// Stores the physical size and requests a frame. It then either fixes the first scale or
    /// announces the kept scale with the new size so the window can adapt. Non-positive sizes are
    /// ignored.
    /// </summary>
    public void HandlePhysicalSizeChanged(int physW, int physH)
    {
        if (physW <= 0 || physH <= 0) return;
        this.PhysicalWidth = physW;
        this.PhysicalHeight = physH;
        RequestRender();

        if (!hasExplicitScale)
        {
            // 缩放倍数未定值（首次）：尚无逻辑尺寸则推迟到 SetLogicalSize，否则按 min(phys/logical) 定值
            if (logicalWidth <= 0 || logicalHeight <= 0)
            {
                _logger?.Warn(TorlerelLogModule.Platforms, $"[SCALE-ROTATION] 缩放倍数未定值且逻辑尺寸未就绪（{logicalWidth}×{logicalHeight}），等待 SetLogicalSize 后定值");
                return;
            }
            // The scale is the smaller of the two axis ratios, with a floor of 2. For example,
            // physical 1080x2340 with logical 400x800 gives 2.7 and 2.925, so 2.7. Logical
            // 800x1200 gives 1.35 and 1.95, so 1.35, which is raised to 2.
            var autoScale = (float)physW / logicalWidth;
            var autoScaleH = (float)physH / logicalHeight;
            var computed = float.Min(autoScale, autoScaleH);
            var initialScale = float.Max(2f, computed);
            AdoptExplicitScale(initialScale);
            _logger?.Warn(TorlerelLogModule.Platforms, $"[SCALE-ROTATION] 首次定值 scale={initialScale:F3}（启动时确定，旋转后保持）phys=({physW},{physH}) logical=({logicalWidth},{logicalHeight})");
            ContentScaleChanged?.Invoke(this, new ContentScaleChangedEventArgs(initialScale, physW, physH));
        }
        else
        {
            _logger?.Warn(TorlerelLogModule.Platforms, $"[SCALE-ROTATION] 旋转：scale 保持 {explicitContentScale:F3}（不重算）phys=({physW},{physH})，通知 Window 适配");
            ContentScaleChanged?.Invoke(this, new ContentScaleChangedEventArgs(explicitContentScale, physW, physH));
        }
    }

    /// <summary>
    /// Uses the display metrics rather than the canvas size and ignores missing or non-positive
    /// metrics.
    /// </summary>
    public void HandleDisplayMetricsChanged()
    {
        var metrics = androidWindow?.Resources?.DisplayMetrics;
        if (metrics == null || metrics.WidthPixels <= 0 || metrics.HeightPixels <= 0) return;
        _logger?.Warn(TorlerelLogModule.Platforms, $"[SCALE-ROTATION] HandleDisplayMetricsChanged display=({metrics.WidthPixels},{metrics.HeightPixels})");
        HandlePhysicalSizeChanged(metrics.WidthPixels, metrics.HeightPixels);
    }

    public event EventHandler OnWindowStateChanged;
    public event EventHandler<ChromeZoneChangedEventArgs>? ChromeZoneChanged;
    public event EventHandler OnBeginDragDrop;
    public event EventHandler<DragDropEventArgs> OnDragDropPosition;
    public event EventHandler<DragDropEventArgs> OnDragDropComplete;

    public void SetChromeHitResolver(Func<int, int, ChromeHitInfo> resolver)
    {
    }

    /// <summary>
    /// Forwards confirmed single taps and scrolls to the provider; double taps only get the base
    /// behaviour.
    /// </summary>
    private class MyGestureListener(VirtualWindowHostProvider provider) : GestureDetector.SimpleOnGestureListener
    {
        public override bool OnSingleTapConfirmed(MotionEvent? e)
        {
            // Raw physical pixel coordinates are truncated to int; PreClick converts them to
            // logical units.
            provider.PreClick((int)e.GetX(), (int)e.GetY());
            return base.OnSingleTapConfirmed(e);
        }

        public override bool OnDoubleTap(MotionEvent? e)
        {
            return base.OnDoubleTap(e);
        }
        public override bool OnScroll(MotionEvent? e1, MotionEvent? e2, float distanceX, float distanceY)
        {
            // Passes the start point of the gesture (e1) and the scroll distance since the last
            // callback, still in physical pixels.
            provider.PreScroll(e1.GetX(), e1.GetY(), distanceX, distanceY);
            return base.OnScroll(e1, e2, distanceX, distanceY);
        }
    }

    /// <summary>
    /// Raises a full synthesized sequence, move then down, up, click and leave, so controls that
    /// only handle mouse input still see a complete tap. For example, physical (540,900) at scale
    /// 2.7 gives logical (200,333).
    /// </summary>
    internal void PreClick(int physicalX, int physicalY)
    {
        _logger?.Info(TorlerelLogModule.Platforms, $"[TOUCH-SYNTH] PreClick synthesized physical=({physicalX:F0},{physicalY:F0})");
        // 触摸事件坐标除以explicitContentScale，量纲才与App.Window.Size一致
        var logX = (int)(physicalX / explicitContentScale);
        var logY = (int)(physicalY / explicitContentScale);
        var args = new MouseEventArgs(logX, logY, MouseButton.Left, false, false, false) { IsSynthesized = true };
        MouseMove?.Invoke(this, args);
        MouseDown?.Invoke(this, args);
        MouseUp?.Invoke(this, args);
        Click?.Invoke(this, args);
        MouseLeave?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// ActionMasked removes the pointer index from the action, which is read through ActionIndex
    /// instead. Position and touch axes are divided by the scale; pressure and orientation are
    /// passed unchanged.
    /// </summary>
    private void HandleTouchEvent(MotionEvent e)
    {
        var action = e.ActionMasked;
        var scale = explicitContentScale;
        switch (action)
        {
            case MotionEventActions.Down:
            case MotionEventActions.PointerDown:
                {
                    var idx = e.ActionIndex;
                    var pId = e.GetPointerId(idx);
                    var x = e.GetX(idx) / scale;
                    var y = e.GetY(idx) / scale;
                    var ts = e.EventTime;
                    // A pointer is primary only if no other pointer was being tracked when it went
                    // down.
                    var isPrimary = _pointers.Count == 0;
                    _pointers[pId] = new PointerPoint(pId, PointerDeviceType.Touch, x, y,
                        MouseButton.None, e.GetPressure(idx),
                        e.GetTouchMajor(idx) / scale, e.GetTouchMinor(idx) / scale, e.GetOrientation(idx),
                        isPrimary, ts);
                    PointerDown?.Invoke(this, new PointerInputData(PointerDeviceType.Touch, PointerUpdateKind.Pressed,
                        pId, x, y, e.GetPressure(idx), e.GetTouchMajor(idx) / scale, e.GetTouchMinor(idx) / scale,
                        e.GetOrientation(idx), MouseButton.None, isPrimary, false, false, false, ts));
                    break;
                }
            case MotionEventActions.Move:
                {
                    // One Move event carries every active pointer, so each one is updated and
                    // reported; here the primary flag comes from index 0, not from the stored
                    // value.
                    for (int i = 0; i < e.PointerCount; i++)
                    {
                        var pId = e.GetPointerId(i);
                        var x = e.GetX(i) / scale;
                        var y = e.GetY(i) / scale;
                        var ts = e.EventTime;
                        _pointers[pId] = new PointerPoint(pId, PointerDeviceType.Touch, x, y,
                            MouseButton.None, e.GetPressure(i),
                            e.GetTouchMajor(i) / scale, e.GetTouchMinor(i) / scale, e.GetOrientation(i), i == 0, ts);
                        PointerMove?.Invoke(this, new PointerInputData(PointerDeviceType.Touch, PointerUpdateKind.Other,
                            pId, x, y, e.GetPressure(i), e.GetTouchMajor(i) / scale, e.GetTouchMinor(i) / scale,
                            e.GetOrientation(i),
                            MouseButton.None, i == 0, false, false, false, ts));
                    }
                    break;
                }
            case MotionEventActions.Up:
            case MotionEventActions.PointerUp:
                {
                    var idx = e.ActionIndex;
                    var pId = e.GetPointerId(idx);
                    var x = e.GetX(idx) / scale;
                    var y = e.GetY(idx) / scale;
                    _logger?.Info(TorlerelLogModule.Platforms, $"[TOUCH-ANDROID] Up pointer={pId} physical=({e.GetX(idx):F0},{e.GetY(idx):F0}) logical=({x:F1},{y:F1})");
                    var ts = e.EventTime;
                    // The pointer is removed before PointerUp is raised, and the Up event always
                    // reports the pointer as not primary.
                    _pointers.Remove(pId);
                    PointerUp?.Invoke(this, new PointerInputData(PointerDeviceType.Touch, PointerUpdateKind.Released,
                        pId, x, y, e.GetPressure(idx), e.GetTouchMajor(idx) / scale, e.GetTouchMinor(idx) / scale,
                        e.GetOrientation(idx), MouseButton.None,
                        false, false, false, false, ts));
                    break;
                }
            case MotionEventActions.Cancel:
                {
                    // Reports every tracked pointer with its last stored values, since a cancel
                    // has no usable position, and then empties the table.
                    foreach (var kv in _pointers)
                    {
                        var p = kv.Value;
                        PointerCancel?.Invoke(this, new PointerInputData(
                            PointerDeviceType.Touch, PointerUpdateKind.LeftCanceled, p.PointerId,
                            p.ClientX, p.ClientY, p.Pressure, p.RadiusX, p.RadiusY, p.RotationAngle,
                            MouseButton.None, p.IsPrimary, false, false, false, p.Timestamp));
                    }
                    _pointers.Clear();
                    break;
                }
        }
    }
    /// <summary>
    /// The input type is set and focus requested before RestartInput, so the input method reads the
    /// new type; ShowSoftInput needs the view to have focus. Hiding uses the view's window token.
    /// </summary>
    public void ShowVirtualKeyboard(bool show, VirtualKeyboardType type = VirtualKeyboardType.Text)
    {
        if (androidWindow == null) return;
        var imm = (InputMethodManager?)androidWindow.GetSystemService(Context.InputMethodService);
        if (imm == null) return;
        if (show)
        {
            androidSurfaceView?.SetVirtualInputType(GetVirtualInputTypes(type));
            androidSurfaceView?.RequestFocus();
            imm.RestartInput(androidSurfaceView);
            imm.ShowSoftInput(androidSurfaceView, ShowFlags.Implicit);
        }
        else
        {
            imm.HideSoftInputFromWindow(androidSurfaceView?.WindowToken, HideSoftInputFlags.None);
        }
    }
    /// <summary>
    /// Any keyboard type not listed here falls back to plain text input.
    /// </summary>
    private InputTypes GetVirtualInputTypes(VirtualKeyboardType type) => type switch
    {
        VirtualKeyboardType.Number => InputTypes.ClassNumber,
        VirtualKeyboardType.Decimal => InputTypes.ClassNumber | InputTypes.NumberFlagDecimal,
        VirtualKeyboardType.Phone => InputTypes.ClassPhone,
        VirtualKeyboardType.Email => InputTypes.ClassText | InputTypes.TextVariationEmailAddress,
        VirtualKeyboardType.Url => InputTypes.ClassText | InputTypes.TextVariationUri,
        VirtualKeyboardType.DateTime => InputTypes.ClassDatetime,
        _ => InputTypes.ClassText
    };
    private void HandleVirtualTextInput(string text)
    {
        InputChar?.Invoke(this, new InputCharEventArgs(text));
        RequestRender();
    }
    /// <summary>
    /// A delete from the input method becomes a Backspace key down and up that share one args
    /// instance.
    /// </summary>
    private void HandleVirtualTextDelete()
    {
        var args = new KeyboardEventArgs(KeyboardKey.Backspace, KeyMod.None);
        KeyDown?.Invoke(this, args);
        KeyUp?.Invoke(this, args);
        RequestRender();
    }
    /// <summary>
    /// Key codes that don't map are dropped without requesting a frame.
    /// </summary>
    private void HandleAndroidKeyEvent(Keycode code, int unicode, bool isDown)
    {
        if (!TryMapAndroidKey(code, out var key))
        {
            return;
        }
        var args = new KeyboardEventArgs(key, KeyMod.None);
        if (isDown)
        {
            KeyDown?.Invoke(this, args);
        }
        else
        {
            KeyUp?.Invoke(this, args);
        }
        RequestRender();
    }
    /// <summary>
    /// Only Enter, numpad Enter, Del, Back and Tab map; Back is treated as Backspace.
    /// </summary>
    private bool TryMapAndroidKey(Keycode code, out KeyboardKey key)
    {
        key = code switch
        {
            Keycode.Enter or Keycode.NumpadEnter => KeyboardKey.Enter,
            Keycode.Del or Keycode.Back => KeyboardKey.Backspace,
            Keycode.Tab => KeyboardKey.Tab,
            _ => KeyboardKey.None
        };
        return key != KeyboardKey.None;
    }

    /// <summary>
    /// Only the position is divided by the scale; the scroll distances reach MouseWheel in physical
    /// pixels. The order is move, then wheel, then leave.
    /// </summary>
    internal void PreScroll(float physX, float physY, float contentDistX, float contentDistY)
    {
        _logger?.Info(TorlerelLogModule.Platforms, $"[TOUCH-SYNTH] PreScroll synthesized physical=({physX:F0},{physY:F0}) dist=({contentDistX:F0},{contentDistY:F0})");

        physX = physX / explicitContentScale;
        physY = physY / explicitContentScale;
        var move = new MouseEventArgs(physX, physY, MouseButton.Left, false, false, false) { IsSynthesized = true };
        MouseMove?.Invoke(this, move);
        var wheel = new MouseScrollWheelEventArgs(contentDistX, contentDistY, new PointF(physX, physY));
        MouseWheel?.Invoke(this, wheel);
        MouseLeave?.Invoke(this, EventArgs.Empty);
    }

    public void OnCliek(int x, int y)
    {
    }

    public void CreateGraphics()
    {
    }

    /// <summary>
    /// Returns the surface view only when T is exactly SKGLSurfaceView and one is bound; otherwise
    /// it returns null.
    /// </summary>
    public T GetRawDevice<T>() where T : class
    {
        if (typeof(T) != typeof(SKGLSurfaceView)) return null;
        if (androidSurfaceView == null) return null;
        return Unsafe.As<T>(androidSurfaceView);
    }

    public void CreateInstance(string title, System.Drawing.Point location, System.Drawing.Size size, System.Drawing.Size minSize)
    {
    }
    /// <summary>
    /// Finishing the Activity ends the host screen; surface state is released separately through
    /// ReleaseSurface or Dispose.
    /// </summary>
    public void Close()
    {
        androidWindow?.Finish();
    }

    public void CreateNotifyIcon(Image image, string title)
    {

    }
    public void CreateNotifyIcon(byte[] imagePixelsData, int imgW, int imgH, string title)
    {

    }
    /// <summary>
    /// Clears the surface, graphics and frame state and stops further render requests.
    /// </summary>
    public void Dispose()
    {
        ReleaseSurface();
    }

    public void Focus()
    {
    }

    public void Hide()
    {
    }

    public object Invoke(Delegate d, params object[] args)
    {
        return null;
    }

    /// <summary>
    /// The window always sits at 0,0 and fills the screen, so mouse and screen coordinates are the
    /// same.
    /// </summary>
    public PointF MousePointToScreenPoint(PointF mousePos)
    {
        return mousePos;
    }

    /// <summary>
    /// Goes through the guarded path, so it does nothing before binding or once the surface is
    /// being destroyed.
    /// </summary>
    public void RenderWindow()
    {
        RequestRender();
    }

    public void SetClipboardData(string mime)
    {
    }

    public void SetCursor(MouseCursor? cursorShape)
    {
    }

    public void SetMaximumSize(System.Drawing.Size maximumSize)
    {
    }

    public void SetMinimumSize(System.Drawing.Size minSize)
    {
    }

    public void SetPreeditCursorPos(System.Drawing.Rectangle inputArea, int cursor, bool isMultiline = false)
    {
    }

    public ThemeMode GetSystemThemeMode()
    {
        return ThemeMode.Light;
    }

    public void SetWindowIcon(Image image)
    {
    }
    public void SetWindowIcon(byte[] imagePixelsData, int imgW, int imgH)
    {
    }

    public void Show()
    {
    }

    public void Show(IAppWindow owen)
    {
    }

    public void ShowDialog()
    {
    }

    public void ShowDialog(IAppWindow owen)
    {
    }
}
