// Stand-in for the Android platform: the Mono.Android view, window, input and input-method members
// the provider calls, plus the few real Android members the launcher uses to deliver input.
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views.InputMethods;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        private sealed class WindowBinder : IBinder { }
        private IBinder? _windowToken;

        public View() { }
        public View(Context? context) => Context = context;

        public Context? Context { get; }
        public virtual int Id { get; set; }
        public virtual bool Focusable { get; set; }
        public virtual bool FocusableInTouchMode { get; set; }
        public bool IsFocused { get; private set; }
        public IBinder? WindowToken => _windowToken;
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public event EventHandler<TouchEventArgs>? Touch;

        public virtual IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs) => null;
        /// <summary>
        /// Focus here depends only on Focusable; Android also refuses it to a view that is not
        /// FocusableInTouchMode while the device is in touch mode.
        /// </summary>
        public bool RequestFocus() => IsFocused = Focusable;

        public virtual bool DispatchTouchEvent(MotionEvent? e)
        {
            // Only the Touch handlers run here; Android's View then falls back to OnTouchEvent
            // when no touch listener consumes the event.
            var args = new TouchEventArgs(false, e);
            Touch?.Invoke(this, args);
            return args.Handled;
        }

        // The system's part: the view is laid out in its window with this size.
        internal virtual void OnAttached(int width, int height) => _windowToken ??= new WindowBinder();

        public class TouchEventArgs(bool handled, MotionEvent? e) : EventArgs
        {
            public bool Handled { get; set; } = handled;
            public MotionEvent? Event => e;
        }
    }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; } = WindowManagerFlags.TranslucentStatus;
        public global::Android.Graphics.Color StatusBarColor { get; private set; }
        public View DecorView { get; } = new();
        public IWindowInsetsController? InsetsController { get; } = new WindowInsetsController();

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void SetStatusBarColor(global::Android.Graphics.Color color) => StatusBarColor = color;
    }

    public interface IWindowInsetsController
    {
        void Hide(int types);
        void Show(int types);
    }

    public sealed class WindowInsetsController : IWindowInsetsController
    {
        public int HiddenTypes { get; private set; }
        /// <summary>
        /// Only records the hidden types; Android also hides those bars on screen.
        /// </summary>
        public void Hide(int types) => HiddenTypes |= types;
        public void Show(int types) => HiddenTypes &= ~types;
    }

    public sealed class WindowInsets
    {
        public static class Type
        {
            // statusBars | navigationBars | captionBar
            public static int SystemBars() => 1 | 2 | 4;
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        TranslucentStatus = 0x04000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        HideNavigation = 0x2,
        Fullscreen = 0x4,
        LayoutStable = 0x100,
        LayoutFullscreen = 0x400,
        ImmersiveSticky = 0x1000,
    }

    [Flags]
    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

    public enum Keycode
    {
        Back = 4,
        Num0 = 7, Num9 = 16,
        A = 29, Z = 54,
        Tab = 61, Space = 62, Enter = 66, Del = 67,
        NumpadEnter = 160,
    }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public class KeyEvent(KeyEventActions action, Keycode code) : Java.Lang.Object
    {
        public KeyEventActions Action => action;
        public Keycode KeyCode => code;

        // The character Android's default (virtual) key map gives the key without modifiers.
        public int UnicodeChar => code switch
        {
            >= Keycode.A and <= Keycode.Z => 'a' + (code - Keycode.A),
            >= Keycode.Num0 and <= Keycode.Num9 => '0' + (code - Keycode.Num0),
            Keycode.Space => ' ',
            Keycode.Enter or Keycode.NumpadEnter => '\n',
            Keycode.Tab => '\t',
            _ => 0,
        };
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6 }

    public sealed class MotionEvent : Java.Lang.Object
    {
        // One finger of the event: its pointer id and what the touch screen measured.
        public sealed record Pointer(int Id, float X, float Y, float Pressure = 1f, float TouchMajor = 0f, float TouchMinor = 0f, float Orientation = 0f);

        private readonly Pointer[] _pointers;

        private MotionEvent(long eventTime, MotionEventActions action, int actionIndex, Pointer[] pointers)
        {
            EventTime = eventTime;
            ActionMasked = action;
            ActionIndex = actionIndex;
            _pointers = pointers;
        }

        /// <summary>
        /// downTime and metaState are dropped in this stub; Android keeps both on the event.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new(eventTime, action, 0, [new Pointer(0, x, y)]);

        public static MotionEvent Obtain(long eventTime, MotionEventActions action, int actionIndex, params Pointer[] pointers) =>
            new(eventTime, action, actionIndex, pointers);

        public MotionEventActions ActionMasked { get; }
        public int ActionIndex { get; }
        public int PointerCount => _pointers.Length;
        public long EventTime { get; }
        public float GetX() => GetX(0);
        public float GetY() => GetY(0);
        public float GetX(int index) => _pointers[index].X;
        public float GetY(int index) => _pointers[index].Y;
        public int GetPointerId(int index) => _pointers[index].Id;
        public float GetPressure(int index) => _pointers[index].Pressure;
        public float GetTouchMajor(int index) => _pointers[index].TouchMajor;
        public float GetTouchMinor(int index) => _pointers[index].TouchMinor;
        public float GetOrientation(int index) => _pointers[index].Orientation;
    }

    public class GestureDetector(Context? context, GestureDetector.IOnGestureListener listener) : Java.Lang.Object
    {
        // Movement within this many pixels of the down point still counts as a tap.
        private const float TouchSlop = 8f;
        private MotionEvent? _down;
        private float _lastX, _lastY;
        private bool _scrolling;

        public interface IOnGestureListener
        {
            bool OnScroll(MotionEvent? e1, MotionEvent e2, float distanceX, float distanceY);
        }

        public interface IOnDoubleTapListener
        {
            bool OnSingleTapConfirmed(MotionEvent e);
            bool OnDoubleTap(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
        {
            public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
            public virtual bool OnDoubleTap(MotionEvent e) => false;
            public virtual bool OnScroll(MotionEvent? e1, MotionEvent e2, float distanceX, float distanceY) => false;
        }

        public bool OnTouchEvent(MotionEvent ev)
        {
            switch (ev.ActionMasked)
            {
                case MotionEventActions.Down:
                    (_down, _lastX, _lastY, _scrolling) = (ev, ev.GetX(), ev.GetY(), false);
                    return true;
                case MotionEventActions.Move when _down != null:
                    float x = ev.GetX(), y = ev.GetY();
                    _scrolling |= Math.Abs(x - _down.GetX()) > TouchSlop || Math.Abs(y - _down.GetY()) > TouchSlop;
                    if (!_scrolling) return false;
                    var handled = listener.OnScroll(_down, ev, _lastX - x, _lastY - y);
                    (_lastX, _lastY) = (x, y);
                    return handled;
                case MotionEventActions.Up when _down != null:
                    // Confirmed at once on release, with no double tap; Android waits out the
                    // double-tap timeout first and reports a second quick tap as OnDoubleTap.
                    var tap = !_scrolling && listener is IOnDoubleTapListener taps && taps.OnSingleTapConfirmed(ev);
                    _down = null;
                    return tap;
                case MotionEventActions.Cancel:
                    _down = null;
                    return false;
            }
            return false;
        }
    }
}

namespace Android.Views.InputMethods
{
    public interface IInputConnection
    {
        bool CommitText(Java.Lang.ICharSequence? text, int newCursorPosition);
        bool DeleteSurroundingText(int beforeLength, int afterLength);
        bool SendKeyEvent(global::Android.Views.KeyEvent? e);
    }

    [Flags]
    public enum ImeFlags { None = 0, NoExtractUi = 0x10000000 }

    public enum ShowFlags { Implicit = 1, Forced = 2 }

    public enum HideSoftInputFlags { None = 0 }

    public class EditorInfo : Java.Lang.Object
    {
        public InputTypes InputType { get; set; }
        public ImeFlags ImeOptions { get; set; }
    }

    public class BaseInputConnection(global::Android.Views.View targetView, bool fullEditor) : Java.Lang.Object, IInputConnection
    {
        /// <summary>
        /// These do nothing but report success; Android's version edits its text or passes the key
        /// to the view's window.
        /// </summary>
        public virtual bool CommitText(Java.Lang.ICharSequence? text, int newCursorPosition) => true;
        public virtual bool DeleteSurroundingText(int beforeLength, int afterLength) => true;
        public virtual bool SendKeyEvent(global::Android.Views.KeyEvent? e) => true;
    }

    public class InputMethodManager : Java.Lang.Object
    {
        // The soft keyboard's side: the connection it types through while it is shown.
        public IInputConnection? Connection { get; private set; }
        public EditorInfo? EditorInfo { get; private set; }

        public void RestartInput(global::Android.Views.View? view) => Connect(view);

        /// <summary>
        /// Any view is connected here; Android only serves the view that has input focus.
        /// </summary>
        public bool ShowSoftInput(global::Android.Views.View? view, ShowFlags flags) => Connect(view);

        /// <summary>
        /// The window token is ignored here; Android hides the keyboard only if the token matches
        /// the window of the view it serves.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder? windowToken, HideSoftInputFlags flags)
        {
            var shown = Connection != null;
            (Connection, EditorInfo) = (null, null);
            return shown;
        }

        private bool Connect(global::Android.Views.View? view)
        {
            EditorInfo = new EditorInfo();
            Connection = view?.OnCreateInputConnection(EditorInfo);
            return Connection != null;
        }
    }
}
