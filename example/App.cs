/*
 * Starts the framework from the activity: Program.Main registers the platform providers and the
 * main window with the service container, then runs the app. MainWindow records each event it
 * receives and paints the text of the latest one above a small blue square.
 */
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;

namespace Torlerel.Example;

// The app's activity: Android creates it, and it starts the app's Program.
public class MainActivity : TorlerelActivity
{
    protected override void OnAppInit() => Program.Main();
}

public static class Program
{
    public static void Main()
    {
        // Singletons are shared for the container's lifetime; each resolve of a transient provider
        // builds a new instance.
        TorlerelApp.Init(new TorlerelAppConfig(), services => services
            .AddSingleton<ITorlerelLogger, AndroidLogger>()
            .AddSingleton<IWindowManager, VirtualWindowManager>()
            .AddTransient<IWindowHostProvider, VirtualWindowHostProvider>()
            .AddTransient<IMenuProvider, VirtualMenuProvider>()
            .AddTransient<IToolTipsProvider, VirtualToolTipsProvider>()
            .AddSingleton<Window, MainWindow>());
        TorlerelApp.Run();
    }
}

// The main window prints every framework event it receives and shows the last one as text.
public sealed class MainWindow(IWindowHostProvider host, IWindowManager windowManager) : Window(host, windowManager)
{
    /// <summary>
    /// Both fields change together under a lock on the list, so a reader never sees a recorded
    /// event without its matching last text.
    /// </summary>
    private readonly List<(string Name, object Args)> _received = [];
    private string _last = "";

    public (string Name, object Args)[] Received
    {
        // Returns a snapshot array, so callers can enumerate it while further events keep
        // arriving.
        get { lock (_received) return [.. _received]; }
    }

    protected override void OnEvent(string name, object args)
    {
        // Any EventArgs, derived types included, prints as the bare name; any other argument
        // appends its ToString, so event n with string argument x gives "n x".
        var text = args is EventArgs ? name : $"{name} {args}";
        lock (_received)
        {
            _received.Add((name, args));
            _last = text;
        }
        Console.WriteLine(text);
    }

    protected override void OnPaint(SKCanvas canvas)
    {
        using var font = new SKFont(SKTypeface.Default, 10);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        lock (_received) canvas.DrawText(_last, 8, 20, font, paint);
        // The same paint is reused with a new colour: a 40 by 40 square at (8, 30) sits under the
        // text's baseline at y 20.
        paint.Color = SKColors.SteelBlue;
        canvas.DrawRect(8, 30, 40, 40, paint);
    }
}
