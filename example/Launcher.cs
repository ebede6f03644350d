using Android.App;
using Android.Opengl;
using Android.Views;
using Android.Views.InputMethods;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;

namespace Torlerel.Example;

// Plays Android's part: launches MainActivity through the Android stand-in, then takes one command a
// line from standard input. Coordinates of tap and swipe are physical pixels; those of menu and tip
// are logical, as the framework's calls take them.
public static class Launcher
{
    /// <summary>
    /// Event time in milliseconds; each touch adds 16, so every motion event is strictly later than
    /// the one before.
    /// </summary>
    private static long _clock;

    public static void Main()
    {
        var activity = AndroidSystem.Launch<MainActivity>();
        Console.WriteLine("launched MainActivity");
        while (Console.ReadLine() is { } line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            // A failing command is printed and the loop goes on. Causes include a missing word, a
            // number float.Parse rejects under the current culture, or an unknown key name.
            try { Run(activity, words, line); }
            catch (Exception ex) { Console.WriteLine($"error: {ex.Message}"); }
        }
        // Disposing the container disposes the disposable singletons it built.
        AndroidSystem.Destroy();
        (TorlerelApp.Host?.Services as IDisposable)?.Dispose();
    }

    private static void Run(Activity activity, string[] words, string line)
    {
        // The cast holds because App.cs registers VirtualWindowHostProvider as the host provider.
        var window = TorlerelApp.MainWindow!;
        var host = (VirtualWindowHostProvider)window.Host;
        var services = TorlerelApp.Host!.Services;
        var keyboard = (InputMethodManager)activity.GetSystemService(Android.Content.Context.InputMethodService)!;
        // Parses the word again on each call; the index must exist or the command fails.
        float Arg(int i) => float.Parse(words[i]);
        switch (words[0])
        {
            case "tap":
                Touch(MotionEventActions.Down, Arg(1), Arg(2));
                Touch(MotionEventActions.Up, Arg(1), Arg(2));
                break;
            case "swipe":
                Touch(MotionEventActions.Down, Arg(1), Arg(2));
                // Four moves at quarter steps: swipe 0 0 100 200 moves to (25,50), (50,100),
                // (75,150) and (100,200), then lifts at (100,200).
                for (var step = 1; step <= 4; step++)
                    Touch(MotionEventActions.Move, Arg(1) + (Arg(3) - Arg(1)) * step / 4, Arg(2) + (Arg(4) - Arg(2)) * step / 4);
                Touch(MotionEventActions.Up, Arg(3), Arg(4));
                break;
            case "text":
                // Takes the raw line after the command word and one space, so inner spaces
                // survive: "text hello world" commits "hello world".
                Type(keyboard, c => c.CommitText(new Java.Lang.String(line[(line.IndexOf("text") + 5)..]), 1));
                break;
            case "key":
                // Key names match Keycode members case-insensitively; a key press is sent as a
                // Down event followed by an Up event.
                var code = Enum.Parse<Keycode>(words[1] == "DEL" ? "Del" : words[1], ignoreCase: true);
                Type(keyboard, c => c.SendKeyEvent(new KeyEvent(KeyEventActions.Down, code)));
                Type(keyboard, c => c.SendKeyEvent(new KeyEvent(KeyEventActions.Up, code)));
                break;
            case "keyboard":
                // The second word must be "show" to show; any other word hides. An optional third
                // word picks the keyboard type, Text by default.
                var type = words.Length > 2 ? Enum.Parse<VirtualKeyboardType>(words[2], ignoreCase: true) : VirtualKeyboardType.Text;
                host.ShowVirtualKeyboard(words[1] == "show", type);
                Console.WriteLine(keyboard.EditorInfo is { } info ? $"keyboard shown: {info.InputType}, {info.ImeOptions}" : "keyboard hidden");
                break;
            case "rotate":
                AndroidSystem.Rotate();
                break;
            case "back":
                var handled = AndroidSystem.Back();
                Console.WriteLine($"back {(handled ? "handled" : "left to Android")}; top window is the main window: {TorlerelApp.Platform!.WindowManager.TopWindow() == window}; task moved to back: {activity.MovedToBack}");
                break;
            case "pause":
                AndroidSystem.Pause();
                break;
            case "resume":
                AndroidSystem.Resume();
                break;
            case "fullscreen":
                host.SetFullScreen(words[1] == "on");
                Console.WriteLine($"system bars hidden: {((WindowInsetsController)activity.Window!.InsetsController!).HiddenTypes != 0}");
                break;
            case "menu":
                // The provider is transient, so each menu command gets a fresh one. Handlers are
                // attached before ShowMenu so its Created event is seen. Coordinates are truncated
                // to int, so 10.7 becomes 10.
                var menu = services.GetRequiredService<IMenuProvider>();
                menu.Created += (_, _) => Console.WriteLine("menu Created");
                menu.Click += (_, e) => Console.WriteLine($"menu Click {e}");
                menu.Render += (_, e) => Fill(e.Graphics.Canvas, menu.Size, SKColors.Orange);
                menu.ShowMenu(window, (int)Arg(1), (int)Arg(2));
                menu.Size = new System.Drawing.Size(80, 60);
                break;
            case "tip":
                var tips = services.GetRequiredService<IToolTipsProvider>();
                tips.Created += (_, _) => Console.WriteLine("tip Created");
                tips.Render += (_, e) => Fill(e.Graphics.Canvas, tips.Size, SKColors.Khaki);
                tips.ShowTips(window, (int)Arg(1), (int)Arg(2));
                tips.Size = new System.Drawing.Size(60, 20);
                break;
            case "child":
                // Builds a plain Window, not the registered MainWindow, resolving its constructor
                // arguments from the container.
                ActivatorUtilities.CreateInstance<Window>(services).Show();
                Console.WriteLine($"child shown; top window is the main window: {TorlerelApp.Platform!.WindowManager.TopWindow() == window}");
                break;
            case "screencap":
                // Writes a copy of the last drawn frame as PNG at quality 100; File.Create
                // overwrites an existing file.
                using (var frame = ((GLSurfaceView)activity.ContentView!).ReadLastFrame()!)
                using (var file = File.Create(words[1]))
                    frame.Encode(file, SKEncodedImageFormat.Png, 100);
                Console.WriteLine($"screencap {words[1]}");
                break;
            default:
                Console.WriteLine($"unknown command: {words[0]}");
                break;
        }
        // Runs after every command, unknown ones included, so printed state and screencaps follow
        // a fresh frame.
        host.RenderWindow();
        AndroidSystem.WaitForFrames();
    }

    /// <summary>
    /// Down time is fixed at 0 and meta state is 0; only the event time advances.
    /// </summary>
    private static void Touch(MotionEventActions action, float x, float y) =>
        AndroidSystem.Touch(MotionEvent.Obtain(0, _clock += 16, action, x, y, 0));

    private static void Type(InputMethodManager keyboard, Action<IInputConnection> type)
    {
        // Without an input connection, nothing is sent and the command only prints a notice.
        if (keyboard.Connection is { } connection) type(connection);
        else Console.WriteLine("no keyboard shown");
    }

    private static void Fill(SKCanvas? canvas, System.Drawing.Size size, SKColor color)
    {
        using var paint = new SKPaint { Color = color };
        // A null canvas draws nothing.
        canvas?.DrawRect(0, 0, size.Width, size.Height, paint);
    }
}
