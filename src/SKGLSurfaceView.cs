/*
 * Wraps GLSurfaceView with an OpenGL ES 2 context and installs InternalRenderer, re-exposing its
 * canvas size, GR context and surface. Painting runs from the renderer's OnPaintSurface, through
 * its base, to this view's OnPaintSurface and then the PaintSurface event. Size changes reach
 * SurfaceSizeChanged through a delegate assigned in PreInitialize. The view is also the soft
 * keyboard target: OnCreateInputConnection returns a TorlerelInputConnection that turns committed
 * text, deletions and key events into the VirtualTextInput, VirtualTextDelete, VirtualKeyDown and
 * VirtualKeyUp events.
 */
using System;

using Android.Content;
using Android.Opengl;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;


using Java.Lang;

using SkiaSharp;
using SkiaSharp.Views.Android;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// 基于 GLSurfaceView 封装的 SKSurface 视图，提供平台内部专用的硬件加速渲染
/// </summary>
public class SKGLSurfaceView : GLSurfaceView
{
    // 内部渲染器
    private SKGLSurfaceViewRenderer _renderer = null!;

    // 虚拟输入服务
    public event Action<string>? VirtualTextInput;
    public event Action? VirtualTextDelete;
    /// <summary>
    /// Carries the key code and Unicode char; for VirtualKeyDown the char is always 0, because keys
    /// with a char are raised as text instead.
    /// </summary>
    public event Action<Keycode, int>? VirtualKeyDown;
    public event Action<Keycode, int>? VirtualKeyUp;

    // 虚拟输入类型
    private InputTypes _virtualInputType = InputTypes.ClassText;

    /// <summary>
    /// Both constructors go through PreInitialize, so _renderer is set before any other member
    /// reads it.
    /// </summary>
    public SKGLSurfaceView(Context context) : base(context)
    {
        PreInitialize();
    }

    public SKGLSurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
        PreInitialize();
    }

    // 内部方法：设置虚拟输入类型（虚拟设备提供者专用）
    internal void SetVirtualInputType(InputTypes inputType)
    {
        // Only read in OnCreateInputConnection, so a connection that already exists keeps its
        // earlier input type.
        _virtualInputType = inputType;
    }

    // 虚拟按键事件处理
    public override IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs)
    {
        // Returning null gives the keyboard no connection to this view.
        if (outAttrs == null) return null;

        outAttrs.InputType = _virtualInputType;
        // NoExtractUi stops the keyboard from covering the view with its full-screen extract
        // editor, for example in landscape.
        outAttrs.ImeOptions = ImeFlags.NoExtractUi;

        // 返回一个支持全屏输入扩展的连接
        return new TorlerelInputConnection(this, true);
    }

    // 虚拟按键事件服务
    private class TorlerelInputConnection : BaseInputConnection
    {
        private readonly SKGLSurfaceView _view;

        public TorlerelInputConnection(SKGLSurfaceView view, bool fullEditor) : base(view, fullEditor)
        {
            _view = view;
        }

        public override bool CommitText(ICharSequence? text, int newCursorPosition)
        {
            // The event is raised before the base call, so listeners see the text even though the
            // base connection also updates its own editable buffer.
            if (text != null) _view.VirtualTextInput?.Invoke(text.ToString());
            return base.CommitText(text, newCursorPosition);
        }

        public override bool DeleteSurroundingText(int beforeLength, int afterLength)
        {
            // Raises one delete event per character without telling before from after; for
            // example, (2, 1) raises three events.
            var totalDelete = beforeLength + afterLength;
            for (var i = 0; i < totalDelete; i++)
            {
                _view.VirtualTextDelete?.Invoke();
            }
            return base.DeleteSurroundingText(beforeLength, afterLength);
        }

        public override bool SendKeyEvent(KeyEvent? @event)
        {
            if (@event != null)
            {
                if (@event.Action == KeyEventActions.Down)
                {
                    // Printable keys go out as text, through the same path as CommitText; keys
                    // without a char go to VirtualKeyDown.
                    if (@event.UnicodeChar != 0)
                    {
                        _view.VirtualTextInput?.Invoke(((char)@event.UnicodeChar).ToString());
                    }
                    else
                    {
                        _view.VirtualKeyDown?.Invoke(@event.KeyCode, @event.UnicodeChar);
                    }
                }
                else if(@event.Action == KeyEventActions.Up)
                {
                    // Key-up is raised for every key, including keys whose key-down was reported
                    // as text.
                    _view.VirtualKeyUp?.Invoke(@event.KeyCode, @event.UnicodeChar);
                }
            }
            return base.SendKeyEvent(@event);
        }
    }

    // 关联内部渲染器到虚拟设备系统
    internal void AssociateRendererOnVirtualSystem(IInvokeService scheduler)
    {
        _renderer.Initialize(scheduler);
    }

    // 设置全局界面缩放比例
    internal void SetGlobalUIScale(float value)
    {
        _renderer.ContentScale = value;
    }

    // 预初始化：配置 EGL 并挂接内部渲染器
    private void PreInitialize()
    {
        SetEGLContextClientVersion(2);
        // Asks for 8 bits each of red, green, blue and alpha, no depth buffer, and an 8-bit
        // stencil buffer.
        SetEGLConfigChooser(8, 8, 8, 8, 0, 8);

        // Makes the view focusable so it can take focus and receive keyboard input.
        Focusable = true;
        FocusableInTouchMode = true;

        // GLSurfaceView requires the EGL version and config to be set before SetRenderer, which is
        // why these steps run in this order.
        _renderer = new InternalRenderer(this);
        SetRenderer(_renderer);

        // 桥接：SKGLSurfaceViewRenderer.SurfaceSizeChanged -> SKGLSurfaceView.SurfaceSizeChanged
        _renderer.SurfaceSizeChanged = InvokeSurfaceSizeChanged;
    }

    // 尺寸变化事件
    public event Action<int, int>? SurfaceSizeChanged;

    // 桥接：SKGLSurfaceViewRenderer.NotifySurfaceSizeChanged() -> InvokeSurfaceSizeChanged()
    private void InvokeSurfaceSizeChanged(int width, int height) => SurfaceSizeChanged?.Invoke(width, height);

    // 设置渲染器的渲染回调
    internal void SetRenderCallbacks(Action firstRender, Action frameRender)
    {
        _renderer.SetRenderCallbacks(firstRender, frameRender);
    }

    // 视图渲染器
    private class InternalRenderer : SKGLSurfaceViewRenderer
    {
        private readonly SKGLSurfaceView _owner;
        public InternalRenderer(SKGLSurfaceView owner) => _owner = owner;

        protected override void OnPaintSurface(SKPaintGLSurfaceEventArgs e)
        {
            // The base renders first, so external handlers draw after the renderer's own work for
            // the frame.
            base.OnPaintSurface(e); // 调用父类渲染内部逻辑
            
            // 暴露给 View 使用
            _owner.OnPaintSurface(e);
        }
    }

    // 渲染后端信息
    public ISupportGpuBackendForSkia GpuBackend => _renderer;
    public SKSize CanvasSize => _renderer.CanvasSize;
    internal int SurfaceGeneration => _renderer.SurfaceGeneration;
    public GRContext GRContext => _renderer.GRContext;
    /// <summary>
    /// Null when the renderer has no current surface.
    /// </summary>
    public SKSurface? Surface => _renderer.GetSurface();

    // 外部消费事件
    public event EventHandler<SKPaintGLSurfaceEventArgs>? PaintSurface;

    // 触发外部消费事件
    protected virtual void OnPaintSurface(SKPaintGLSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);
}
