/*
 * Tests touch and soft-keyboard input by feeding Android events into the simulated system and
 * checking what the main window records. Touch stamps each MotionEvent with a clock that grows by
 * 10 per call, so the expected times read 10, 20, 30 and so on. Received then selects, from a
 * recorded start index, only the named events and their argument objects, in the order they
 * arrived. Each test launches first and notes Window.Received.Length, so events from the launch
 * are skipped.
 */
using Android.App;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Torlerel.Events;
using Torlerel.Platform;
using Torlerel.Platform.Android.Provider;
using static Android.Views.MotionEventActions;
using Pointer = Android.Views.MotionEvent.Pointer;

namespace Torlerel.Tests;

// Input at content scale 2: physical (x, y) reaches the framework as logical (x/2, y/2).
public class InputTests : AppTestBase
{
    /// <summary>
    /// Each Touch call adds 10 before using the value, so the first event of a test is at time 10.
    /// </summary>
    private long _clock;

    /// <summary>
    /// Returns whether the platform reported the event as handled. The index is the pointer that
    /// the action applies to.
    /// </summary>
    private bool Touch(MotionEventActions action, int index, params Pointer[] pointers) =>
        AndroidSystem.Touch(MotionEvent.Obtain(_clock += 10, action, index, pointers));

    /// <summary>
    /// The defaults (pressure 1, zero size and angle) show up in the expected data as pressure 1,
    /// radii 0 and angle 0.
    /// </summary>
    private static Pointer At(int id, float x, float y, float pressure = 1, float major = 0, float minor = 0, float angle = 0) =>
        new(id, x, y, pressure, major, minor, angle);

    /// <summary>
    /// Skips events recorded before the start index, keeps those with a listed name and returns
    /// only their args, in order.
    /// </summary>
    private object[] Received(int from, params string[] names) =>
        [.. Window.Received.Skip(from).Where(e => names.Contains(e.Name)).Select(e => e.Args)];

    /// <summary>
    /// Builds the expected touch pointer with no mouse button and all three trailing flags false.
    /// </summary>
    private static PointerInputData Pointer(PointerUpdateKind kind, int id, float x, float y, float pressure, float radiusX, float radiusY, float angle, bool primary, long time) =>
        new(PointerDeviceType.Touch, kind, id, x, y, pressure, radiusX, radiusY, angle, MouseButton.None, primary, false, false, false, time);

    [Fact]
    public void TouchPointersBecomeLogicalPointerEvents()
    {
        Launch();
        var start = Window.Received.Length;
        // Physical (40, 60) becomes logical (20, 30). Major 10 and minor 6 are halved as well,
        // giving radii 5 and 3. This is pressed and primary at time 10.
        Assert.True(Touch(Down, 0, At(0, 40, 60, 0.5f, 10, 6, 0.3f)));
        // The second pointer maps to (50, 100) with radii 10 and 6. It is not primary and its time
        // is 20.
        Touch(PointerDown, 1, At(0, 40, 60), At(1, 100, 200, 0.8f, 20, 12));
        // One move event reports both pointers as Other at the same time, 30.
        Touch(Move, 0, At(0, 44, 64), At(1, 104, 204));
        // PointerUp at index 1 releases only pointer 1, at time 40. Pointer 0 stays down.
        Touch(PointerUp, 1, At(0, 44, 64), At(1, 104, 204));
        // The cancel is expected to report pointer 0 at its last known state, (22, 32) at time 30,
        // not at the event's own (0, 0) and time 50.
        Touch(Cancel, 0, At(0, 0, 0));
        // After the cancel, a fresh pointer id 2 is primary again and is timed 60.
        Touch(Down, 0, At(2, 10, 10));

        Assert.Equal([
            Pointer(PointerUpdateKind.Pressed, 0, 20, 30, 0.5f, 5, 3, 0.3f, true, 10),
            Pointer(PointerUpdateKind.Pressed, 1, 50, 100, 0.8f, 10, 6, 0, false, 20),
            Pointer(PointerUpdateKind.Other, 0, 22, 32, 1, 0, 0, 0, true, 30),
            Pointer(PointerUpdateKind.Other, 1, 52, 102, 1, 0, 0, 0, false, 30),
            Pointer(PointerUpdateKind.Released, 1, 52, 102, 1, 0, 0, 0, false, 40),
            Pointer(PointerUpdateKind.LeftCanceled, 0, 22, 32, 1, 0, 0, 0, true, 30),
            Pointer(PointerUpdateKind.Pressed, 2, 5, 5, 1, 0, 0, 0, true, 60),
        ], Received(start, "PointerDown", "PointerMove", "PointerUp", "PointerCancel"));
    }

    [Fact]
    public void TouchIsConsumedAndDrawnWhenAHandlerThrows()
    {
        Launch();
        var frames = 0;
        // The handler throws on every pointer-down. The touch must still count as handled, and a
        // frame must still be drawn.
        Host.Render += (_, _) => frames++;
        Host.PointerDown += (_, _) => throw new InvalidOperationException("handler broke");
        Assert.True(Touch(Down, 0, At(0, 40, 60)));
        Assert.True(frames > 0);

        var logger = (AndroidLogger)TorlerelApp.Host!.Services.GetService(typeof(ITorlerelLogger))!;
        // The logger is disposed before the log is read. The expected line holds the touch tag, a
        // message and the exception type and text.
        logger.Dispose();
        Assert.Contains("[TOUCH-ANDROID] 触摸处理异常\nSystem.InvalidOperationException: handler broke", CoreTests.ReadLog());
    }

    [Fact]
    public void TapBecomesSynthesizedClickAtLogicalPoint()
    {
        Launch();
        var start = Window.Received.Length;
        Touch(Down, 0, At(0, 100, 200));
        // The finger moves 2 and 1 physical pixels, which still counts as a tap. Logical (51,
        // 100.5) arrives as 51, 100.
        Touch(Up, 0, At(0, 102, 201));

        var click = new MouseEventArgs(51, 100, MouseButton.Left, false, false, false) { IsSynthesized = true };
        // A MouseLeave follows the click. It is left out of the argument comparison below.
        Assert.Equal(["MouseMove", "MouseDown", "MouseUp", "Click", "MouseLeave"],
            Window.Received.Skip(start).Select(e => e.Name).Where(n => n.StartsWith("Mouse") || n == "Click"));
        // Move, down, up and click all carry the same synthesized left-button args at the release
        // point.
        Assert.Equal([click, click, click, click], Received(start, "MouseMove", "MouseDown", "MouseUp", "Click"));
    }

    [Fact]
    public void DragBecomesWheelAtTheGestureStart()
    {
        Launch();
        var start = Window.Received.Length;
        Touch(Down, 0, At(0, 100, 300));
        Touch(Move, 0, At(0, 90, 250));
        // No Click is expected because the finger moved.
        Touch(Up, 0, At(0, 90, 250));

        // Location (50, 150) is the logical gesture start. The deltas 10 and 50 equal the physical
        // travel from (100, 300) to (90, 250), with the sign reversed.
        Assert.Equal([
            new MouseEventArgs(50, 150, MouseButton.Left, false, false, false) { IsSynthesized = true },
            new MouseScrollWheelEventArgs(10, 50, new(50, 150)),
            EventArgs.Empty,
        ], Received(start, "MouseMove", "MouseWheel", "MouseLeave", "Click"));
    }

    [Fact]
    public void SoftKeyboardGetsTheInputTypeAndTypesIntoTheApp()
    {
        Launch();
        var keyboard = (InputMethodManager)Activity.GetSystemService(Android.Content.Context.InputMethodService)!;
        // Email maps to text class with the email-address variation, and the extract UI is
        // disabled.
        Host.ShowVirtualKeyboard(true, VirtualKeyboardType.Email);
        Assert.True(View.IsFocused);
        Assert.Equal(InputTypes.ClassText | InputTypes.TextVariationEmailAddress, keyboard.EditorInfo!.InputType);
        Assert.Equal(ImeFlags.NoExtractUi, keyboard.EditorInfo.ImeOptions);

        var start = Window.Received.Length;
        var connection = keyboard.Connection!;
        // The committed text arrives as a single InputChar "42".
        connection.CommitText(new Java.Lang.String("42"), 1);
        // One character before and one after are deleted. Each deletion gives a Backspace down and
        // up, so four key events.
        connection.DeleteSurroundingText(1, 1);
        // A gives only the char "a". Del and Back each give two Backspace events. NumpadEnter
        // gives "\n" plus one Enter key event. Tab gives "\t" plus one Tab key event.
        foreach (var code in new[] { Keycode.A, Keycode.Del, Keycode.NumpadEnter, Keycode.Back, Keycode.Tab })
        {
            connection.SendKeyEvent(new KeyEvent(KeyEventActions.Down, code));
            connection.SendKeyEvent(new KeyEvent(KeyEventActions.Up, code));
        }
        KeyboardEventArgs Key(KeyboardKey key) => new(key, KeyMod.None);
        Assert.Equal([
            new InputCharEventArgs("42"),
            Key(KeyboardKey.Backspace), Key(KeyboardKey.Backspace), Key(KeyboardKey.Backspace), Key(KeyboardKey.Backspace),
            new InputCharEventArgs("a"),
            Key(KeyboardKey.Backspace), Key(KeyboardKey.Backspace),
            new InputCharEventArgs("\n"), Key(KeyboardKey.Enter),
            Key(KeyboardKey.Backspace), Key(KeyboardKey.Backspace),
            new InputCharEventArgs("\t"), Key(KeyboardKey.Tab),
        ], Received(start, "InputChar", "KeyDown", "KeyUp"));

        Host.ShowVirtualKeyboard(false);
        // Hiding the keyboard drops the input connection.
        Assert.Null(keyboard.Connection);
        // Hiding after the surface is released is still safe.
        AndroidSystem.Destroy();
        Host.ShowVirtualKeyboard(false);
    }
}
