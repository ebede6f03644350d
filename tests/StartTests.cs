/*
 * Tests how an activity starts up, the order of work in a frame, and how the drawing surface is
 * created, paused and released, using the simulated Android system. Launch binds the activity to
 * the main window's host. Tests then drive pause, resume, rotate and destroy and check the Created
 * and ContentScaleChanged events and the pixels of the last drawn frame.
 */
using Android.App;
using Android.Views;
using SkiaSharp;
using Torlerel.Events;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;

namespace Torlerel.Tests;

public class StartTests : AppTestBase
{
    /// <summary>
    /// This subclass has no body. It is launched after ForgetApp to check that a launch fails when
    /// no app is present.
    /// </summary>
    private class ActivityWithoutAppInit : TorlerelActivity;

    [Fact]
    public void LaunchConfiguresBarsAndBindsTheActivityToTheMainWindowsHost()
    {
        Launch();
        var window = Activity.Window!;
        // The window draws behind a transparent status bar and uses a stable, full-screen layout.
        Assert.Equal(WindowManagerFlags.DrawsSystemBarBackgrounds, window.Flags);
        Assert.Equal(Android.Graphics.Color.Transparent, window.StatusBarColor);
        Assert.Equal((StatusBarVisibility)(SystemUiFlags.LayoutStable | SystemUiFlags.LayoutFullscreen), window.DecorView.SystemUiVisibility);
        // The surface view is the host's raw device. The activity is not exposed as one, and
        // binding a Context as a virtual device throws.
        Assert.Same(View, Host.GetRawDevice<SKGLSurfaceView>());
        Assert.Null(Host.GetRawDevice<Activity>());
        Assert.Single(Events("Created"));
        Assert.Throws<Exception>(() => Host.BindVirtualDevice<Android.Content.Context>(Activity));

        // Closing the main window's host finishes the activity.
        Window.Host.Close();
        Assert.True(Activity.IsFinishing);
    }

    [Fact]
    public void ActivityThatDoesNotStartTheAppFailsAtLaunch()
    {
        ForgetApp();
        Assert.Throws<InvalidOperationException>(() => AndroidSystem.Launch<ActivityWithoutAppInit>());
    }

    [Fact]
    public void FrameRunsTimersThenInvokesThenRenderAndDrawsAtContentScale()
    {
        Launch();
        var order = new List<string>();
        var invokes = (IInvokeService)TorlerelApp.Host!.Services.GetService(typeof(IInvokeService))!;
        invokes.Invoke(() => order.Add("normal"));
        invokes.Invoke(() => order.Add("critical"), critical: true);
        // A zero-delay timer runs first in the frame. The critical invoke runs before the normal
        // one even though it was queued later, and rendering comes last.
        invokes.SetTimer(TimeSpan.Zero, () => order.Add("timer"));
        Host.Render += (_, _) => order.Add("render");
        Host.RenderWindow();
        AndroidSystem.WaitForFrames();
        Assert.Equal(["timer", "critical", "normal", "render"], order);

        // The window paints a square at logical (8,30)-(48,70); at scale 2 it covers (16,60)-(96,140).
        using var frame = View.ReadLastFrame()!;
        // The default launch surface is 480 by 800 physical pixels.
        Assert.Equal((480, 800), (frame.Width, frame.Height));
        // These pixels sit one pixel inside and one pixel outside opposite corners of the scaled
        // square.
        Assert.Equal(SKColors.SteelBlue, frame.GetPixel(17, 61));
        Assert.Equal(SKColors.SteelBlue, frame.GetPixel(95, 139));
        Assert.Equal(SKColors.White, frame.GetPixel(15, 59));
        Assert.Equal(SKColors.White, frame.GetPixel(97, 141));
    }

    [Fact]
    public void NewSurfaceGenerationGetsNewGraphics()
    {
        Launch();
        var graphics = Host.Graphics;
        Host.RenderWindow();
        AndroidSystem.WaitForFrames();
        Assert.Same(graphics, Host.Graphics);
        // Because the EGL context is not kept, pause and resume build a new surface. That gives
        // new Graphics and a second Created event.
        View.PreserveEGLContextOnPause = false;
        AndroidSystem.Pause();
        AndroidSystem.Resume();
        Assert.NotSame(graphics, Host.Graphics);
        Assert.Equal(2, Events("Created").Length);
    }

    [Fact]
    public void FirstContentScaleStaysAcrossRotation()
    {
        // A 720 by 1600 screen gives content scale 3.
        Launch(720, 1600);
        Assert.Equal(new ContentScaleChangedEventArgs(3, 720, 1600), Events("ContentScaleChanged").Single());

        // After rotation the scale stays 3 and the width and height swap.
        AndroidSystem.Rotate();
        Assert.Equal(new ContentScaleChangedEventArgs(3, 1600, 720), Events("ContentScaleChanged").Last());
        using var frame = View.ReadLastFrame()!;
        Assert.Equal((1600, 720), (frame.Width, frame.Height));
        // At scale 3 the square covers (24, 90)-(144, 210), so (25, 91) is inside and (145, 211)
        // is outside.
        Assert.Equal(SKColors.SteelBlue, frame.GetPixel(25, 91));
        Assert.Equal(SKColors.White, frame.GetPixel(145, 211));
    }

    [Fact]
    public void PauseStopsFramesResumeDrawsAndDestroyReleasesTheSurface()
    {
        Launch();
        var frames = 0;
        Host.Render += (_, _) => frames++;
        AndroidSystem.Pause();
        // No frame is drawn while paused, even after an explicit render request.
        Host.RenderWindow();
        AndroidSystem.WaitForFrames();
        Assert.Equal(0, frames);
        // Resume's own request and the activity's RenderWindow may be drawn as one frame or two.
        AndroidSystem.Resume();
        Assert.InRange(frames, 1, 2);
        Assert.Single(Events("Created"));

        // After Destroy, render requests draw nothing, the raw device is gone, and Back is neither
        // handled nor moves the task back.
        AndroidSystem.Destroy();
        var drawn = frames;
        Host.RenderWindow();
        Assert.Null(Host.GetRawDevice<SKGLSurfaceView>());
        Assert.False(AndroidSystem.Back());
        Assert.False(Activity.MovedToBack);
        Assert.Equal(drawn, frames);
    }
}
