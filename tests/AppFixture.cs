using System.Reflection;
using Android.App;
using Android.OS;
using Torlerel.Example;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torlerel.Tests;

// Each test launches MainActivity afresh through the Android stand-in and destroys it afterwards.
public abstract class AppTestBase : IDisposable
{
    protected MainActivity Activity = null!;
    protected MainWindow Window => (MainWindow)TorlerelApp.MainWindow!;
    protected VirtualWindowHostProvider Host => (VirtualWindowHostProvider)Window.Host;
    protected SKGLSurfaceView View => (SKGLSurfaceView)Activity.ContentView!;

    protected MainActivity Launch(int width = 480, int height = 800, BuildVersionCodes sdk = BuildVersionCodes.UpsideDownCake)
    {
        var metrics = Application.Context.Resources.DisplayMetrics!;
        (metrics.WidthPixels, metrics.HeightPixels) = (width, height);
        Build.VERSION.SdkInt = sdk;
        return Activity = AndroidSystem.Launch<MainActivity>();
    }

    /// <summary>
    /// Clears TorlerelApp.Host through reflection, since its setter is private, so TorlerelApp.Run
    /// throws again as if Init had never been called.
    /// </summary>
    protected static void ForgetApp() =>
        typeof(TorlerelApp).GetProperty(nameof(TorlerelApp.Host))!.SetValue(null, null);

    protected object[] Events(string name) => [.. Window.Received.Where(e => e.Name == name).Select(e => e.Args)];

    public void Dispose()
    {
        if (AndroidSystem.Current != null) AndroidSystem.Destroy();
        GC.SuppressFinalize(this);
    }
}
