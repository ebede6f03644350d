/*
 * Tests the Back key, full-screen switching, virtual menus and tooltips drawn as popup layers on a
 * window, and delivery of activity results. RecordingWindow keeps a list of shown popup layers, so
 * menu and tooltip placement can be checked without drawing. Other tests use the real main window
 * and read pixels or synthesized events produced by single-pointer touches. Back handling depends
 * on the simulated SDK level, which each launch sets.
 */
using System.Drawing;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Torlerel.Controls;
using Torlerel.Drawing;
using Torlerel.Events;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;
using static Android.Views.MotionEventActions;

namespace Torlerel.Tests;

public class WindowJobTests : AppTestBase
{
    // Records the popup layers shown on it; its host may be missing.
    private sealed class RecordingWindow(IWindowHostProvider? host) : IAppWindow
    {
        /// <summary>
        /// Layers are kept in the order they were shown. Hiding one removes it from the list.
        /// </summary>
        public readonly List<PopLayerControl> Shown = [];
        /// <summary>
        /// When the window is built with null, this returns null. The menu test relies on that to
        /// check that nothing is created.
        /// </summary>
        public IWindowHostProvider Host => host!;
        public void ShowVirtualPopup(PopLayerControl popup) => Shown.Add(popup);
        public void HideVirtualPopup(PopLayerControl popup) => Shown.Remove(popup);
    }

    private long _clock;

    /// <summary>
    /// Sends a single-pointer event with a down time of 0 and a clock that grows by 10 per call.
    /// </summary>
    private void Touch(MotionEventActions action, float x, float y) =>
        AndroidSystem.Touch(MotionEvent.Obtain(0, _clock += 10, action, x, y, 0));

    /// <summary>
    /// Renders and waits for a frame before reading, so the pixel reflects the current layers.
    /// </summary>
    private SKColor PixelAt(int x, int y)
    {
        Host.RenderWindow();
        AndroidSystem.WaitForFrames();
        using var frame = View.ReadLastFrame()!;
        return frame.GetPixel(x, y);
    }

    /// <summary>
    /// Creates a Window through dependency injection and shows it above the main window.
    /// </summary>
    private void ShowChild() => ActivatorUtilities.CreateInstance<Window>(TorlerelApp.Host!.Services).Show();

    [Fact]
    public void BackClosesTheChildWindowThenSendsTheTaskBack()
    {
        Launch();
        ShowChild();
        // The first Back closes the child window, which leaves the main window on top. The task
        // stays in front.
        Assert.True(AndroidSystem.Back());
        Assert.Same(Window, TorlerelApp.Platform!.WindowManager.TopWindow());
        Assert.False(Activity.MovedToBack);
        // With no child window left, Back is handled by moving the task to the back.
        Assert.True(AndroidSystem.Back());
        Assert.True(Activity.MovedToBack);
    }

    [Fact]
    public void BackBeforeApi33ClosesTheChildWindowThenLeavesBackToAndroid()
    {
        Launch(sdk: BuildVersionCodes.R);
        ShowChild();
        Assert.True(AndroidSystem.Back());
        Assert.Same(Window, TorlerelApp.Platform!.WindowManager.TopWindow());
        // Below API 33, the second Back is not handled and is left to Android.
        Assert.False(AndroidSystem.Back());
        Assert.False(Activity.MovedToBack);
    }

    [Fact]
    public void FullScreenUsesInsetsControllerFromApi30AndUiFlagsBefore()
    {
        Launch();
        var insets = (WindowInsetsController)Activity.Window!.InsetsController!;
        Host.SetFullScreen(true);
        Assert.Equal(WindowInsets.Type.SystemBars(), insets.HiddenTypes);
        Host.SetFullScreen(false);
        Assert.Equal(0, insets.HiddenTypes);

        // Setting SDK 29 switches full-screen to the system UI flags path.
        Build.VERSION.SdkInt = (BuildVersionCodes)29;
        var decor = Activity.Window.DecorView;
        Host.SetFullScreen(true);
        Assert.Equal((StatusBarVisibility)(SystemUiFlags.ImmersiveSticky | SystemUiFlags.Fullscreen | SystemUiFlags.HideNavigation), decor.SystemUiVisibility);
        Host.SetFullScreen(false);
        // Leaving full screen restores the same layout flags that the launch set.
        Assert.Equal((StatusBarVisibility)(SystemUiFlags.LayoutFullscreen | SystemUiFlags.LayoutStable), decor.SystemUiVisibility);
    }

    [Fact]
    public void MenuLayerSitsOnTheWindowAndSubmenuOnTheParentsWindow()
    {
        Launch();
        var window = new RecordingWindow(Host);
        var menu = new VirtualMenuProvider();
        var created = 0;
        menu.Created += (_, _) => created++;
        // A window with no host creates no menu.
        menu.ShowMenu(new RecordingWindow(null), 1, 1);
        Assert.Equal(0, created);

        menu.ShowMenu(window, 20, 40);
        // The size is set after showing. The layer picks up the transparent background, corner
        // radius 6, the location and the size.
        menu.Size = new Size(80, 60);
        var layer = window.Shown.Single();
        Assert.Equal((Color.Transparent, CornerRadius.All(6), new Point(20, 40), new Size(80, 60)), (layer.BackgroundColor, layer.CornerRadius, layer.Location, layer.Size));
        Assert.Equal(1, created);

        var submenu = new VirtualMenuProvider();
        // A submenu whose parent is a menu lands on that menu's window, giving two layers.
        submenu.ShowMenu(menu, 100, 40);
        Assert.Same(window, submenu.GetAppWindow());
        Assert.Equal(2, window.Shown.Count);

        menu.CloseMenu();
        // The second close has no effect. Only the submenu layer at (100, 40) remains, and the
        // menu's size is reset.
        menu.CloseMenu();
        Assert.Equal(new Point(100, 40), window.Shown.Single().Location);
        Assert.Equal(default, menu.Size);
    }

    [Fact]
    public void MenuTakesInputInsideItAndTheWindowOutside()
    {
        Launch();
        var menu = (VirtualMenuProvider)TorlerelApp.Host!.Services.GetRequiredService<IMenuProvider>();
        var received = new List<object>();
        menu.MouseEnter += (_, _) => received.Add("enter");
        menu.MouseLeave += (_, _) => received.Add("leave");
        menu.MouseMove += (_, e) => received.Add(e);
        menu.Click += (_, e) => received.Add(e);
        menu.PointerMove += (_, e) => received.Add(e);
        menu.PointerUp += (_, e) => received.Add(e);
        menu.Render += (_, e) => e.Graphics.Canvas!.Clear(SKColors.Red);
        menu.ShowMenu(Window, 20, 40);
        menu.Size = new Size(80, 60);
        // The menu spans logical (20, 40)-(100, 100), which is physical (40, 80)-(200, 200). So
        // (190, 190) is red.
        Assert.Equal(SKColors.Red, PixelAt(190, 190));

        var start = Window.Received.Length;
        // Physical (60, 100) and (60, 104) fall inside the menu. The expected coordinates are the
        // window-logical values (30, 52), not positions relative to the menu.
        Touch(Down, 60, 100);
        Touch(Move, 60, 104);
        Touch(Up, 60, 104);
        // Physical (300, 600), logical (150, 300), is outside the menu, so the tap becomes a Click
        // on the window.
        Touch(Down, 300, 600);
        Touch(Up, 300, 600);
        PointerInputData Moved(PointerUpdateKind kind, bool primary, long time) =>
            new(PointerDeviceType.Touch, kind, 0, 30, 52, 1, 0, 0, 0, MouseButton.None, primary, false, false, false, time);
        var tap = new MouseEventArgs(30, 52, MouseButton.Left, false, false, false) { IsSynthesized = true };
        // The release is expected with primary false. Both the move and the click carry the last
        // position.
        Assert.Equal([Moved(PointerUpdateKind.Other, true, 20), Moved(PointerUpdateKind.Released, false, 30), "enter", tap, tap, "leave"], received);
        Assert.Equal(new MouseEventArgs(150, 300, MouseButton.Left, false, false, false) { IsSynthesized = true },
            Window.Received.Skip(start).Single(e => e.Name == "Click").Args);

        menu.CloseMenu();
        Assert.Equal(SKColors.White, PixelAt(190, 190));
    }

    [Fact]
    public void TooltipShowsOnWindowOrParentMenusWindowUntilClosed()
    {
        Launch();
        var menu = new VirtualMenuProvider();
        var window = new RecordingWindow(Host);
        menu.ShowMenu(window, 20, 40);
        var tips = new VirtualToolTipsProvider();
        var created = 0;
        tips.Created += (_, _) => created++;
        // A tooltip whose parent is a menu is placed on the menu's window, with a transparent
        // background and radius 6.
        tips.ShowTips(menu, 30, 60);
        Assert.Equal((new Point(30, 60), Color.Transparent, CornerRadius.All(6)), (window.Shown[^1].Location, window.Shown[^1].BackgroundColor, window.Shown[^1].CornerRadius));
        tips.ShowTips(menu, 40, 70);
        // Closing leaves only the menu layer, even though the tooltip was shown twice.
        tips.CloseTips();
        Assert.Single(window.Shown);

        var renders = 0;
        tips.Render += (_, _) => renders++;
        tips.ShowTips(Window, 30, 60);
        tips.Size = new Size(60, 20);
        PixelAt(0, 0);
        Assert.True(renders > 0);
        // Created reached 3, one for each ShowTips call in this test.
        Assert.Equal(3, created);
        tips.HideTips();
        tips.CloseTips();
        var before = renders;
        PixelAt(0, 0);
        // Once hidden and closed, the tooltip's Render is no longer raised.
        Assert.Equal(before, renders);
    }

    [Fact]
    public void ActivityResultReachesItsWaitingReceiverOnce()
    {
        Launch();
        var received = new List<(Result, Intent?)>();
        AndroidActivityResultBridge.WaitForResult(7, (result, data) => received.Add((result, data)));
        var intent = new Intent();
        // No receiver waits on code 8, so this result is dropped.
        AndroidSystem.DeliverResult(8, Result.Ok, null);
        AndroidSystem.DeliverResult(7, Result.Ok, intent);
        // The receiver for code 7 got its first result. This second delivery is not passed on to
        // it.
        AndroidSystem.DeliverResult(7, Result.Canceled, null);
        Assert.Equal([(Result.Ok, intent)], received);
    }
}
