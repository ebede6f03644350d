using System;
using Microsoft.Extensions.DependencyInjection;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// Android 应用入口 Activity 基类。
/// 覆写 <see cref="OnAppInit"/>，在其中调用应用的 Program 入口方法（如 <c>Program.Main()</c>）由 Program 统一完成 TorlerelApp 装配与启动。
/// </summary>
public abstract class TorlerelActivity : global::Android.App.Activity
{
    private SKGLSurfaceView? _glView;

    /// <summary>
    /// TorlerelApp 初始化钩子（可 override），对齐 Windows 中 <c>EnterMessageLoop()</c> 的语义。
    /// 由派生类触发应用的 Program 入口方法（如 <c>Program.Main()</c>），在其中完成 TorlerelApp 的装配与启动。
    /// </summary>
    protected virtual void OnAppInit()
    {
    }

    private Window _virtualWindow;

    protected override void OnCreate(global::Android.OS.Bundle? savedInstanceState)
    {
        // The work below runs in this order because EnsureAppInitialized needs TorlerelApp.Host set
        // by OnAppInit, and SetupVirtualWindow resolves services from that host.
        base.OnCreate(savedInstanceState);

        // 配置状态栏属性以实现沉浸式体验
        ConfigureStatusBarProperty();

        // 触发应用初始化（Program.Main 内会调用 TorlerelApp.Init + TorlerelApp.Run；Run 立即返回，非阻塞）
        OnAppInit();

        // 确认应用已正确初始化
        EnsureAppInitialized();

        // 构造窗口树
        SetupVirtualWindow();
    }

    /// <summary>
    /// Android 沉浸式体验属性：
    /// 1) API 21+ 透明化状态栏背景（需自行清除 FLAG_TRANSLUCENT_STATUS）；
    /// 2) API 19+ UI 布局延伸至状态栏下方（SYSTEM_UI_FLAG_LAYOUT_STABLE | SYSTEM_UI_FLAG_LAYOUT_FULLSCREEN）。
    /// </summary>
    private void ConfigureStatusBarProperty()
    {
        var window = Window;
        if (window == null) return;

        // 1) @API 21+：透明化状态栏背景
        if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Lollipop)
        {
            // The translucent flag must be cleared, or the transparent color set below has no
            // effect.
            window.ClearFlags(global::Android.Views.WindowManagerFlags.TranslucentStatus);
            window.AddFlags(global::Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
            window.SetStatusBarColor(global::Android.Graphics.Color.Transparent);
        }

        // 2) @API 19+：UI 布局延伸至状态栏下方（沉浸式基础）
        if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Kitkat && window.DecorView != null)
        {
            // LayoutStable keeps insets constant while bars show or hide; LayoutFullscreen draws
            // content under the status bar.
            window.DecorView.SystemUiVisibility =
                (global::Android.Views.StatusBarVisibility)(global::Android.Views.SystemUiFlags.LayoutStable |
                global::Android.Views.SystemUiFlags.LayoutFullscreen);
        }
    }

    /// <summary>
    /// 确保应用已正确初始化（由 <see cref="OnAppInit"/> 触发的 Program.Main 完成初始化）。
    /// </summary>
    private static void EnsureAppInitialized()
    {
        // This throws from OnCreate, so a derived class that forgets to start the app crashes at
        // launch with this message.
        if (TorlerelApp.Host == null)
            throw new InvalidOperationException($"{nameof(TorlerelActivity)} 派生类必须重写 {nameof(OnAppInit)}()，并在其中调用应用的 Program 入口方法（如 Program.Main()），由 Program 完成 TorlerelApp 的装配与启动。");
    }

    /// <summary>
    /// 获取子类中注册的服务，构造 <see cref="Window"/> 并绑定 Activity 为虚拟设备。
    /// </summary>
    private void SetupVirtualWindow()
    {
        // 从应用的 Program 中构造的主窗体服务获取主窗体
        _virtualWindow = TorlerelApp.Host.Services.GetRequiredService<Window>();

        // 将 Activity 绑定为虚拟设备（窗体系统层面）
        _virtualWindow.Host.BindVirtualDevice<global::Android.App.Activity>(this);

        // 获取视图层的 SKGLSurfaceView（供 Activity 生命周期方法操作）
        _glView = _virtualWindow.Host.GetRawDevice<SKGLSurfaceView>();

        // API 33+ (Android 13) 使用 OnBackInvokedCallback 替代 OnKeyDown
        if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Tiramisu)
        {
            // Kept in a field so OnDestroy can unregister the same instance and OnKeyDown can tell
            // that the gesture path is active.
            _backCallback = new TorlerelBackInvokedCallback(this);
            OnBackInvokedDispatcher.RegisterOnBackInvokedCallback(
                global::Android.Window.IOnBackInvokedDispatcher.PriorityDefault,
                _backCallback);
        }
    }

    // ---- 屏幕/窗体方向监听 → 平台层 ViewportSnapshot ----

    public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
    {
        base.OnConfigurationChanged(newConfig);

        // The direct cast throws if the host is of another type, unlike the pattern checks in
        // OnResume and OnDestroy.
        var virtualHost = (VirtualWindowHostProvider)_virtualWindow.Host;
        // 刷新视口快照（SurfaceSize / ContentScale / IsPortrait）
        virtualHost.HandleDisplayMetricsChanged();
    }

    // ---- Activity 系统返回值回调 ----

    protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        AndroidActivityResultBridge.HandleActivityResult(requestCode, resultCode, data);
    }

    // ---- Activity 生命周期 ----

    protected override void OnPause()
    {
        base.OnPause();
        // GLSurfaceView must be told about pause and resume so its render thread and EGL context
        // follow the Activity.
        _glView?.OnPause();
    }

    protected override void OnResume()
    {
        base.OnResume();
        _glView?.OnResume();

        // 返回前台后主动刷新一帧
        if (_virtualWindow?.Host is VirtualWindowHostProvider virtualHost)
            virtualHost.RenderWindow();
    }

    // 处理 Keyboard Key Down 和 Back Key 事件
    //
    // 兼容性说明：API 33+ (Android 13) 默认启用 Predictive Back Gesture，
    // OnKeyDown 中的 KeyCode.Back 在该模式下不再可靠触发，需使用 OnBackInvokedCallback。
    // 因此这里仅在旧版系统上处理 Back 事件，新系统由 _backCallback 负责。
    public override bool OnKeyDown(global::Android.Views.Keycode keyCode, global::Android.Views.KeyEvent? e)
    {
        // 已注册 OnBackInvokedCallback（API 33+）时由其处理 Back
        if (keyCode == global::Android.Views.Keycode.Back && _backCallback != null)
            return base.OnKeyDown(keyCode, e);

        // 旧版系统（API < 33）上，尝试关闭最上层子窗口
        if (keyCode == global::Android.Views.Keycode.Back && TryCloseTopChildWindow())
            return true;

        // With no child window open, the default handling of Back applies here.
        return base.OnKeyDown(keyCode, e);
    }

    protected override void OnDestroy()
    {
        // 注销 OnBackInvokedCallback（API 33+）
        if (_backCallback is not null && global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Tiramisu)
        {
            // Unregistered before teardown, so the dispatcher does not keep calling into a
            // destroyed Activity.
            OnBackInvokedDispatcher.UnregisterOnBackInvokedCallback(_backCallback);
            _backCallback = null;
        }

        // 释放视图层的 GL 资源
        _glView?.Dispose();
        _glView = null;

        (_virtualWindow?.Host as VirtualWindowHostProvider)?.ReleaseSurface();

        base.OnDestroy();
    }

    /// <summary>
    /// 尝试关闭最上层子窗口，返回 true 表示已消费 Back 事件。
    /// 使用同步 Close()。
    /// </summary>
    private bool TryCloseTopChildWindow()
    {
        var topWindow = TorlerelApp.Platform?.WindowManager.TopWindow();
        // The main window is never closed by Back; HandleBackInvoked sends the task to the
        // background instead.
        if (topWindow is not null && topWindow != TorlerelApp.MainWindow)
        {
            topWindow.Close();
            return true;
        }
        return false;
    }

    /// <summary>
    /// 处理 API 33+ 的返回手势：优先关闭最上层子窗口，否则将应用任务移至后台。
    /// </summary>
    private void HandleBackInvoked()
    {
        if (!TryCloseTopChildWindow())
            MoveTaskToBack(true);
    }

    /// <summary>
    /// Android 13+ (API 33) OnBackInvokedCallback，替代已废弃的 OnKeyDown + KeyCode.Back。
    /// </summary>
    private sealed class TorlerelBackInvokedCallback : Java.Lang.Object, global::Android.Window.IOnBackInvokedCallback
    {
        private readonly TorlerelActivity _activity;

        public TorlerelBackInvokedCallback(TorlerelActivity activity)
        {
            _activity = activity;
        }

        public void OnBackInvoked()
        {
            _activity.HandleBackInvoked();
        }
    }

    private TorlerelBackInvokedCallback? _backCallback;
}
