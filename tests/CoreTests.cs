/*
 * Checks provider pieces one at a time: each test builds a VirtualWindowManager or a
 * VirtualWindowHostProvider by hand from a default TorlerelAppConfig, a new InvokeService and a
 * SkiaBackend. The tests cover the window stack, its render handler, the offscreen backend,
 * content-scale reporting and the Android logger's filtering and flush.
 */
using SkiaSharp;
using Torlerel.Events;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;

namespace Torlerel.Tests;

// Jobs that need neither the GL device nor the start.
public class CoreTests
{
    private static VirtualWindowHostProvider NewHost(VirtualWindowManager manager) =>
        new(new TorlerelAppConfig(), manager, new InvokeService(), new SkiaBackend());

    private static Window NewWindow(VirtualWindowManager manager) => new(NewHost(manager), manager);

    [Fact]
    public void WindowStackKeepsMainWindowBelowAndEachWindowOnce()
    {
        var manager = new VirtualWindowManager();
        Assert.Null(manager.TopWindow());
        Window main = NewWindow(manager), first = NewWindow(manager), second = NewWindow(manager);

        manager.Add(first, false);
        manager.Add(main, true);
        // Adding first again keeps a single entry and leaves it on top even though main was added
        // later, because the main window stays at the bottom.
        manager.Add(first, false);
        Assert.Same(first, manager.TopWindow());

        // second was never added; activating it still puts it on top.
        manager.ActivateWindow(second);
        Assert.Same(second, manager.TopWindow());
        manager.ActivateWindow(first);
        Assert.Same(first, manager.TopWindow());

        manager.CloseWindow(first);
        Assert.Same(second, manager.TopWindow());
        manager.Delete(second);
        Assert.Same(main, manager.TopWindow());
        manager.CloseWindow(main);
        Assert.Null(manager.TopWindow());
    }

    [Fact]
    public void WindowStackRendersThroughTheHostsHandler()
    {
        var manager = new VirtualWindowManager();
        // RenderWindow with no handler set must not throw; after the handler is set, the later
        // request and the frame pass together must call it twice.
        manager.RenderWindow();
        var frames = 0;
        manager.SetFrameRenderHandler(() => frames++);
        manager.RenderWindow();
        manager.ProcessFrameEvents();
        Assert.Equal(2, frames);
    }

    [Fact]
    public void OffscreenBackendBeforeAnyDeviceDrawsOnCpuSurfaces()
    {
        var host = NewHost(new VirtualWindowManager());
        var backend = host.GpuBackend;
        // Before any GL device exists the backend has no GRContext, so offscreen surfaces are CPU
        // raster ones.
        Assert.Null(backend.GetGRContext());

        using var surface = backend.CreateOffScreenSurface(30, 20)!;
        surface.Canvas.Clear(SKColors.Red);
        using var pixels = surface.PeekPixels();
        Assert.Equal((30, 20, SKColorType.Rgba8888), (pixels.Width, pixels.Height, pixels.ColorType));
        Assert.Equal(SKColors.Red, pixels.GetPixelColor(29, 19));

        // A zero or negative side throws instead of returning null.
        Assert.Throws<ArgumentOutOfRangeException>(() => backend.CreateOffScreenSurface(0, 20));
        Assert.Throws<ArgumentOutOfRangeException>(() => backend.CreateOffScreenSurface(30, -1));
    }

    [Fact]
    public void FirstScaleWaitsForLogicalSizeAndIgnoresNonPositiveValues()
    {
        var host = NewHost(new VirtualWindowManager());
        var reported = new List<ContentScaleChangedEventArgs>();
        host.ContentScaleChanged += (_, e) => reported.Add(e);
        // A physical size given before any logical size reports nothing, and setting the logical
        // size afterwards does not report either; a zero width and a zero scale are then ignored.
        host.HandlePhysicalSizeChanged(300, 500);
        host.SetLogicalSize(240, 400);
        host.HandlePhysicalSizeChanged(0, 500);
        host.SetContentScale(0);
        Assert.Empty(reported);

        // min(300/240, 500/400) = 1.25 is raised to 2.
        host.HandlePhysicalSizeChanged(300, 500);
        // An explicit scale is reported as given and keeps the last physical size of 300 by 500.
        host.SetContentScale(1.5f);
        Assert.Equal([new(2, 300, 500), new(1.5f, 300, 500)], reported);
    }

    [Fact]
    public void LoggerWritesDailyFileFromMinLevelAndFlushesOnDispose()
    {
        var mark = Guid.NewGuid().ToString("N");
        var logger = new AndroidLogger(new TorlerelAppConfig { FileLogMinLevel = TorlerelLogLevel.Info });
        ITorlerelLogger log = logger;

        log.Debug(TorlerelLogModule.Platforms, $"{mark} debug");
        log.Info(TorlerelLogModule.Platforms, $"{mark} info");
        log.Error(TorlerelLogModule.Platforms, $"{mark} error", new InvalidOperationException("broken pipe"));
        // Nothing is in the file before Dispose, so lines are held back until the flush.
        Assert.DoesNotContain(mark, ReadLog());

        logger.Dispose();
        var text = ReadLog();
        Assert.DoesNotContain($"{mark} debug", text);
        Assert.Contains($"[INFO][Platforms] {mark} info", text);
        // The exception follows on the next line, starting with its full type name and message.
        Assert.Contains($"[ERROR][Platforms] {mark} error\nSystem.InvalidOperationException: broken pipe", text);
    }

    // The day's log file in the stand-in's files folder, read while a logger may still hold it open.
    internal static string ReadLog()
    {
        var file = Path.Combine(Android.App.Application.Context.FilesDir!.AbsolutePath, "logs", $"Torlerel_{DateTime.Now:yyyyMMdd}.log");
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
