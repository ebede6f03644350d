/*
 * Renders through Skia on a GL surface. On each frame it lazily builds a Skia GL context and a
 * surface wrapping the currently bound framebuffer, then runs the render callbacks on a canvas
 * scaled by ContentScale. Size changes go out through the scheduler given to Initialize. The GL
 * view calls it in order: surface created, surface changed, then frames. A new surface discards
 * all GL-bound objects and bumps a generation counter, so the first-render callback runs again.
 */
using System;

using Android.Opengl;

using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;

using SkiaSharp;
using SkiaSharp.Views.Android;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// SKGLSurfaceView 的 GL 渲染器，同时作为该 GL 表面的 Skia GPU 后端。
/// 运行在 GLSurfaceView 的渲染线程上。
/// </summary>
public abstract class SKGLSurfaceViewRenderer : Java.Lang.Object, GLSurfaceView.IRenderer, ISupportGpuBackendForSkia
{
    /// <summary>
    /// Null until Initialize; until then size changes are not reported.
    /// </summary>
    private IInvokeService? _scheduler;
    private Action? _firstRender;
    private Action? _frameRender;
    /// <summary>
    /// Starts at -1 so it never equals any generation; the first frame therefore always runs the
    /// first-render callback.
    /// </summary>
    private int _firstRenderedGeneration = -1;
    private GRGlInterface? _glInterface;
    private GRContext? _context;
    private GRBackendRenderTarget? _renderTarget;
    private SKSurface? _surface;

    // 画布像素尺寸
    public SKSize CanvasSize { get; private set; }

    // 每次新建 GL 表面递增
    internal int SurfaceGeneration { get; private set; }

    /// <summary>
    /// Yields null, despite its type, before the first OnDrawFrame and after each OnSurfaceCreated.
    /// </summary>
    public GRContext GRContext => _context!;

    // 逻辑单位到像素的缩放
    public float ContentScale { get; set; } = 1f;

    // 由 NotifySurfaceSizeChanged() 触发
    public Action<int, int>? SurfaceSizeChanged { get; set; }

    public void Initialize(IInvokeService scheduler) => _scheduler = scheduler;

    public void SetRenderCallbacks(Action firstRender, Action frameRender)
    {
        _firstRender = firstRender;
        _frameRender = frameRender;
    }

    public void OnSurfaceCreated(IGL10? gl, EGLConfig? config)
    {
        // A new surface comes with a new GL context: everything made on the old one is dropped.
        FreeSurface();
        // The surface and render target are freed first because they were built on this context;
        // the context is then abandoned and disposed, and the next frame builds a new one.
        _context?.AbandonContext(true);
        _context?.Dispose();
        _context = null;
        _glInterface?.Dispose();
        _glInterface = null;
        // A changed generation makes OnPaintSurface run the first-render callback again.
        SurfaceGeneration++;
    }

    public void OnSurfaceChanged(IGL10? gl, int width, int height)
    {
        CanvasSize = new SKSize(width, height);
        NotifySurfaceSizeChanged();
    }

    public void OnDrawFrame(IGL10? gl)
    {
        // Created on the render thread inside a frame, when the view's GL context is current.
        if (_context == null)
        {
            _glInterface = GRGlInterface.Create();
            _context = GRContext.CreateGl(_glInterface);
        }

        var width = (int)CanvasSize.Width;
        var height = (int)CanvasSize.Height;
        // Rebuilt when the size differs. After a rotation from 480x800 to 800x480, the width check
        // fails and a new target is made.
        if (_renderTarget == null || _surface == null || _renderTarget.Width != width || _renderTarget.Height != height)
        {
            FreeSurface();
            var value = new int[1];
            // Reads the framebuffer, stencil bits and sample count of the current GL config, so
            // Skia's render target matches what the view actually allocated.
            GLES20.GlGetIntegerv(GLES20.GlFramebufferBinding, value, 0);
            var framebuffer = value[0];
            GLES20.GlGetIntegerv(GLES20.GlStencilBits, value, 0);
            var stencil = value[0];
            GLES20.GlGetIntegerv(GLES20.GlSamples, value, 0);
            var samples = value[0];
            var framebufferInfo = new GRGlFramebufferInfo((uint)framebuffer, ColorType.ToGlSizedFormat());
            _renderTarget = new GRBackendRenderTarget(width, height, samples, stencil, framebufferInfo);
            _surface = SKSurface.Create(_context, _renderTarget, SurfaceOrigin, ColorType);
        }
        // SKSurface.Create can return null; that frame is then skipped.
        if (_surface == null) return;

        var canvas = _surface.Canvas;
        // Save and Restore confine the scale to this frame. Without them the persistent surface's
        // matrix would compound: 2, then 4, then 8. With ContentScale 2, a 10-unit rect covers 20
        // pixels.
        canvas.Save();
        canvas.Scale(ContentScale);
        OnPaintSurface(new SKPaintGLSurfaceEventArgs(_surface, _renderTarget));
        canvas.Restore();
        // Pushes Skia's pending GL work before the frame ends.
        _surface.Flush();
    }

    /// <summary>
    /// The first render callback runs once for each surface generation, before the frame callback;
    /// the frame callback runs on every frame.
    /// </summary>
    protected virtual void OnPaintSurface(SKPaintGLSurfaceEventArgs e)
    {
        if (_firstRenderedGeneration != SurfaceGeneration)
        {
            _firstRenderedGeneration = SurfaceGeneration;
            _firstRender?.Invoke();
        }
        _frameRender?.Invoke();
    }

    // The size goes out as a critical invoke, so it is handled in the frame's critical-invoke step.
    private void NotifySurfaceSizeChanged()
    {
        var width = (int)CanvasSize.Width;
        var height = (int)CanvasSize.Height;
        // Width and height are copied to locals, so the queued report keeps this size even if
        // CanvasSize changes before it runs.
        _scheduler?.Invoke(() => SurfaceSizeChanged?.Invoke(width, height), critical: true);
    }

    private void FreeSurface()
    {
        _surface?.Dispose();
        _surface = null;
        _renderTarget?.Dispose();
        _renderTarget = null;
    }

    #region ISupportGpuBackendForSkia
    public string BackendName => "OpenGL";

    public bool SupportsMultiThreadedRendering => false;

    public bool IsSupported() => true;

    public SKColorType ColorType => SKColorType.Rgba8888;

    public SKColorSpace ColorSpace => SKColorSpace.CreateSrgb();

    /// <summary>
    /// Matches GL's framebuffer origin at the bottom-left.
    /// </summary>
    public GRSurfaceOrigin SurfaceOrigin => GRSurfaceOrigin.BottomLeft;

    public void BeforeRender()
    {
    }

    public void AfterRender()
    {
    }

    public GRContext? GetGRContext() => _context;

    public SKSurface? GetSurface() => _surface;

    public SKSurface? CreateOffScreenSurface(int width, int height)
    {
        // Both sizes must be positive. The result is null until a GL context exists; otherwise it
        // is an unbudgeted GPU surface in the same colour type and sRGB space.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        return _context == null ? null : SKSurface.Create(_context, false, new SKImageInfo(width, height, ColorType, SKAlphaType.Premul, ColorSpace));
    }

    public void OffScreenSurface_MakeCurrent()
    {
    }
    #endregion
}
