// Stand-in for the Android platform's GL device: GLSurfaceView runs its renderer on its own thread,
// as Android does, with a real GL context from Mesa's software GL (GLX, on a pbuffer of the surface's
// size on the X display in DISPLAY, e.g. Xvfb), and keeps the last frame's pixels for read-back.
using System.Runtime.InteropServices;
using Android.Content;
using Android.Util;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;
using SkiaSharp;

namespace Android.Opengl
{
    public class GLSurfaceView : global::Android.Views.View
    {
        public interface IRenderer
        {
            void OnSurfaceCreated(IGL10? gl, EGLConfig? config);
            void OnSurfaceChanged(IGL10? gl, int width, int height);
            void OnDrawFrame(IGL10? gl);
        }

        private readonly object _gate = new();
        private IRenderer? _renderer;
        private Thread? _thread;
        private int[] _config = [];
        private int _width, _height;
        private bool _sizeChanged, _renderRequested, _paused, _exit, _idle = true, _disposed;
        private SKBitmap? _lastFrame;

        public GLSurfaceView(Context? context) : base(context) { }
        public GLSurfaceView(Context? context, IAttributeSet? attrs) : base(context) { }

        public bool PreserveEGLContextOnPause { get; set; }

        /// <summary>
        /// The version is ignored here; the GLX context is made with no version request, whereas
        /// Android creates an OpenGL ES context of the version asked for.
        /// </summary>
        public void SetEGLContextClientVersion(int version) { }

        public void SetEGLConfigChooser(int red, int green, int blue, int alpha, int depth, int stencil) =>
            _config = [Glx.RedSize, red, Glx.GreenSize, green, Glx.BlueSize, blue, Glx.AlphaSize, alpha, Glx.DepthSize, depth, Glx.StencilSize, stencil];

        public void SetRenderer(IRenderer? renderer) => _renderer = renderer;

        public void RequestRender()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Signal(() => _renderRequested = true);
        }

        public void OnPause() => Signal(() => _paused = true);

        // As on Android, resuming asks for a frame.
        public void OnResume() => Signal(() => (_paused, _renderRequested) = (false, true));

        // Waits until the render thread has drawn every frame asked for so far.
        public void WaitIdle()
        {
            lock (_gate)
                while (!_idle && _thread is { IsAlive: true }) Monitor.Wait(_gate, 100);
        }

        // The stand-in's screencap: a copy of the last frame drawn, top row first.
        public SKBitmap? ReadLastFrame()
        {
            lock (_gate) return _lastFrame?.Copy();
        }

        internal override void OnAttached(int width, int height)
        {
            base.OnAttached(width, height);
            Signal(() => (_width, _height, _sizeChanged) = (width, height, true));
            lock (_gate)
            {
                if (_thread != null) return;
                _thread = new Thread(RenderLoop) { IsBackground = true, Name = "GLThread" };
                _thread.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            Signal(() => _exit = true);
            if (_thread != Thread.CurrentThread) _thread?.Join();
            base.Dispose(disposing);
        }

        private void Signal(Action change)
        {
            lock (_gate)
            {
                change();
                _idle = false;
                Monitor.PulseAll(_gate);
            }
        }

        private void RenderLoop()
        {
            nint display = 0, fbConfig = 0, context = 0, pbuffer = 0;
            while (true)
            {
                int width, height;
                bool changed;
                lock (_gate)
                {
                    while (!_exit && (_paused || _width <= 0 || !(_renderRequested || _sizeChanged || context == 0)))
                    {
                        if (_paused && context != 0 && !PreserveEGLContextOnPause)
                        {
                            Glx.glXMakeContextCurrent(display, 0, 0, 0);
                            Glx.glXDestroyContext(display, context);
                            context = 0;
                        }
                        _idle = true;
                        Monitor.PulseAll(_gate);
                        Monitor.Wait(_gate);
                    }
                    if (_exit) break;
                    (width, height, changed) = (_width, _height, _sizeChanged);
                    (_sizeChanged, _renderRequested) = (false, false);
                }
                try
                {
                    var created = context == 0;
                    if (created)
                    {
                        if (display == 0) (display, fbConfig) = Glx.Open(_config);
                        context = Glx.glXCreateNewContext(display, fbConfig, Glx.RgbaType, 0, 1);
                        changed = true;
                    }
                    if (changed)
                    {
                        var old = pbuffer;
                        pbuffer = Glx.glXCreatePbuffer(display, fbConfig, [Glx.PbufferWidth, width, Glx.PbufferHeight, height, 0]);
                        Glx.glXMakeContextCurrent(display, pbuffer, pbuffer, context);
                        if (old != 0) Glx.glXDestroyPbuffer(display, old);
                    }
                    // The renderer gets null GL and config objects, where Android passes real
                    // ones.
                    if (created) _renderer?.OnSurfaceCreated(null, null);
                    if (changed) _renderer?.OnSurfaceChanged(null, width, height);
                    _renderer?.OnDrawFrame(null);
                    var frame = Glx.ReadPixels(width, height);
                    lock (_gate)
                    {
                        _lastFrame?.Dispose();
                        _lastFrame = frame;
                    }
                }
                catch (Exception ex)
                {
                    // A renderer exception is only logged and the loop keeps running; on Android
                    // an uncaught exception on the GL thread ends the app.
                    Log.Error("GLThread", ex.ToString());
                }
            }
            lock (_gate)
            {
                _idle = true;
                Monitor.PulseAll(_gate);
            }
        }
    }

    public static class GLES20
    {
        public const int GlStencilBits = 0x0D57;
        public const int GlSamples = 0x80A9;
        public const int GlFramebufferBinding = 0x8CA6;

        public static void GlGetIntegerv(int pname, int[] @params, int offset)
        {
            var value = new int[4];
            Glx.glGetIntegerv(pname, value);
            @params[offset] = value[0];
        }
    }

    internal static class Glx
    {
        internal const int RedSize = 8, GreenSize = 9, BlueSize = 10, AlphaSize = 11, DepthSize = 12, StencilSize = 13;
        internal const int DoubleBuffer = 5, DrawableType = 0x8010, PbufferBit = 4, RenderType = 0x8011, RgbaBit = 1, RgbaType = 0x8014;
        internal const int PbufferHeight = 0x8040, PbufferWidth = 0x8041;
        private const string X11 = "libX11.so.6", GL = "libGL.so.1";

        static Glx() => XInitThreads();

        [DllImport(X11)] private static extern int XInitThreads();
        [DllImport(X11)] private static extern nint XOpenDisplay(nint name);
        [DllImport(X11)] private static extern int XDefaultScreen(nint display);
        [DllImport(X11)] private static extern int XFree(nint data);
        [DllImport(GL)] private static extern nint glXChooseFBConfig(nint display, int screen, int[] attributes, out int count);
        [DllImport(GL)] internal static extern nint glXCreateNewContext(nint display, nint config, int renderType, nint share, int direct);
        [DllImport(GL)] internal static extern nint glXCreatePbuffer(nint display, nint config, int[] attributes);
        [DllImport(GL)] internal static extern void glXDestroyPbuffer(nint display, nint pbuffer);
        [DllImport(GL)] internal static extern int glXMakeContextCurrent(nint display, nint draw, nint read, nint context);
        [DllImport(GL)] internal static extern void glXDestroyContext(nint display, nint context);
        [DllImport(GL)] internal static extern void glGetIntegerv(int pname, int[] data);
        [DllImport(GL)] private static extern void glFinish();
        [DllImport(GL)] private static extern void glReadPixels(int x, int y, int width, int height, int format, int type, nint pixels);

        internal static (nint Display, nint Config) Open(int[] config)
        {
            var display = XOpenDisplay(0);
            if (display == 0) throw new InvalidOperationException("No X display: run under xvfb-run -a.");
            var configs = glXChooseFBConfig(display, XDefaultScreen(display), [DrawableType, PbufferBit, RenderType, RgbaBit, DoubleBuffer, 1, .. config, 0], out var count);
            if (configs == 0 || count == 0) throw new InvalidOperationException("No GLX pbuffer config matches the EGL config asked for.");
            var first = Marshal.ReadIntPtr(configs);
            XFree(configs);
            return (display, first);
        }

        // GL rows run bottom-up; the bitmap's run top-down.
        internal static SKBitmap ReadPixels(int width, int height)
        {
            glFinish();
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            var rowBytes = bitmap.RowBytes;
            var pixels = Marshal.AllocHGlobal(rowBytes * height);
            try
            {
                glReadPixels(0, 0, width, height, 0x1908, 0x1401, pixels);
                for (var y = 0; y < height; y++)
                    unsafe { Buffer.MemoryCopy((byte*)pixels + (height - 1 - y) * rowBytes, (byte*)bitmap.GetPixels() + y * rowBytes, rowBytes, rowBytes); }
            }
            finally { Marshal.FreeHGlobal(pixels); }
            return bitmap;
        }
    }
}
