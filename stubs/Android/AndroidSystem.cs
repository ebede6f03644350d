// Stand-in for the Android system's part: it launches an activity and drives its lifecycle, rotation,
// Back, results and touch input as Android would; each step waits until the frames it caused are drawn.
using Android.Content.Res;
using Android.Opengl;
using Android.OS;
using Android.Views;
using Android.Window;

namespace Android.App
{
    public static class AndroidSystem
    {
        public static Activity? Current { get; private set; }

        public static T Launch<T>() where T : Activity, new()
        {
            var activity = new T();
            Current = activity;
            activity.PerformCreate();
            activity.PerformResume();
            WaitForFrames();
            return activity;
        }

        public static void Pause() => Step(a => a.PerformPause());

        public static void Resume() => Step(a => a.PerformResume());

        // The display turns: width and height swap, the activity hears of it and the view gets the new size.
        public static void Rotate() => Step(a =>
        {
            var metrics = a.Resources.DisplayMetrics!;
            (metrics.WidthPixels, metrics.HeightPixels) = (metrics.HeightPixels, metrics.WidthPixels);
            a.OnConfigurationChanged(new Configuration());
            a.ContentView?.OnAttached(metrics.WidthPixels, metrics.HeightPixels);
        });

        // From API 33 the registered back callback takes Back; before that the key goes to OnKeyDown.
        // Returns whether the app handled it; when not, Android's default handling would apply.
        public static bool Back()
        {
            var handled = false;
            Step(a =>
            {
                var callbacks = ((BackDispatcher)a.OnBackInvokedDispatcher).Callbacks;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu && callbacks.Count > 0)
                {
                    callbacks[^1].OnBackInvoked();
                    handled = true;
                }
                else handled = a.OnKeyDown(Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back));
            });
            return handled;
        }

        public static void DeliverResult(int requestCode, Result resultCode, Content.Intent? data) =>
            Step(a => a.PerformActivityResult(requestCode, resultCode, data));

        public static bool Touch(MotionEvent e)
        {
            var handled = false;
            Step(a => handled = a.ContentView?.DispatchTouchEvent(e) ?? false);
            return handled;
        }

        public static void Destroy()
        {
            Step(a => a.PerformPause());
            Current?.PerformDestroy();
        }

        public static void WaitForFrames() => (Current?.ContentView as GLSurfaceView)?.WaitIdle();

        private static void Step(Action<Activity> step)
        {
            if (Current == null) throw new InvalidOperationException("No activity was launched.");
            step(Current);
            WaitForFrames();
        }
    }
}
