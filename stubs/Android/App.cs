// Stand-in for the Android platform: the Mono.Android app, content, OS, graphics, util and text
// members the provider calls. The state that Android would show on screen is kept, so callers can see it.
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Window;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public static class Application
    {
        public static Context Context { get; } = new();
    }

    public class Activity : Context
    {
        public global::Android.Views.Window? Window { get; } = new();
        public IOnBackInvokedDispatcher OnBackInvokedDispatcher { get; } = new BackDispatcher();
        public View? ContentView { get; private set; }
        public bool IsFinishing { get; private set; }
        public bool MovedToBack { get; private set; }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
        protected virtual void OnPause() { }
        protected virtual void OnResume() { }
        protected virtual void OnDestroy() { }
        // Not handled here: Android's default handling of the key applies.
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent? e) => false;

        /// <summary>
        /// Only sets MovedToBack, unlike Android, which moves the task behind other tasks.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot) => MovedToBack = true;
        /// <summary>
        /// Runs the action at once on the calling thread; Android posts it to the UI thread when
        /// the caller is on another thread.
        /// </summary>
        public void RunOnUiThread(Action action) => action();
        /// <summary>
        /// Only sets IsFinishing; on Android the activity then goes on to be paused and destroyed.
        /// </summary>
        public void Finish() => IsFinishing = true;

        public void SetContentView(View? view)
        {
            ContentView = view;
            var metrics = Resources.DisplayMetrics!;
            view?.OnAttached(metrics.WidthPixels, metrics.HeightPixels);
        }

        internal void PerformCreate() => OnCreate(null);
        internal void PerformPause() => OnPause();
        internal void PerformResume() => OnResume();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent? data) => OnActivityResult(requestCode, resultCode, data);
    }

    internal sealed class BackDispatcher : IOnBackInvokedDispatcher
    {
        internal readonly List<IOnBackInvokedCallback> Callbacks = [];
        /// <summary>
        /// The priority is ignored and the last registered callback wins, whereas Android orders
        /// callbacks by priority.
        /// </summary>
        public void RegisterOnBackInvokedCallback(int priority, IOnBackInvokedCallback callback) => Callbacks.Add(callback);
        public void UnregisterOnBackInvokedCallback(IOnBackInvokedCallback callback) => Callbacks.Remove(callback);
    }
}

namespace Android.Window
{
    public interface IOnBackInvokedDispatcher
    {
        const int PriorityDefault = 0;
        void RegisterOnBackInvokedCallback(int priority, IOnBackInvokedCallback callback);
        void UnregisterOnBackInvokedCallback(IOnBackInvokedCallback callback);
    }

    public interface IOnBackInvokedCallback
    {
        void OnBackInvoked();
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        private static readonly Resources SystemResources = new();
        private static readonly InputMethodManager InputMethods = new();

        public Java.IO.File? FilesDir => new(Path.Combine(Path.GetTempPath(), "android-stand-in", "files"));
        public Resources Resources => SystemResources;
        /// <summary>
        /// Any name other than the input method service gives null here, unlike Android, which
        /// provides many system services.
        /// </summary>
        public Java.Lang.Object? GetSystemService(string name) => name == InputMethodService ? InputMethods : null;
    }

    public class Intent : Java.Lang.Object { }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object { }

    public class Resources : Java.Lang.Object
    {
        public global::Android.Util.DisplayMetrics? DisplayMetrics { get; set; } = new();
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21, R = 30, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
        }
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(int Argb)
    {
        public static Color Transparent => new(0);
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 2f;
        public int WidthPixels { get; set; } = 480;
        public int HeightPixels { get; set; } = 800;
    }

    public static class Log
    {
        public static int Verbose(string tag, string msg) => Write('V', tag, msg);
        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);

        private static int Write(char level, string tag, string msg)
        {
            var line = $"{level}/{tag}: {msg}";
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        ClassDatetime = 4,
        TextVariationUri = 0x10,
        TextVariationEmailAddress = 0x20,
        NumberFlagDecimal = 0x2000,
    }
}
