/*
 * Holds one receiver per request code; a later WaitForResult for the same code replaces the
 * earlier one. The receiver runs outside the lock, so it can register again and does not block
 * other callers.
 */
using System;
using System.Collections.Generic;

namespace Torlerel.Platform.Android.Provider;

/// <summary>
/// 将 Activity 返回结果转交给按请求码等待的接收者（每个接收者只接收一次）。
/// </summary>
internal static class AndroidActivityResultBridge
{
    private static readonly Dictionary<int, Action<global::Android.App.Result, global::Android.Content.Intent?>> _receivers = [];

    internal static void WaitForResult(int requestCode, Action<global::Android.App.Result, global::Android.Content.Intent?> receiver)
    {
        lock (_receivers) _receivers[requestCode] = receiver;
    }

    internal static void HandleActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent? data)
    {
        Action<global::Android.App.Result, global::Android.Content.Intent?>? receiver;
        // A result nobody waits for is dropped.
        lock (_receivers)
        {
            // Removing the entry while fetching it means a second result with the same code finds
            // nothing and is dropped.
            if (!_receivers.Remove(requestCode, out receiver)) return;
        }
        receiver(resultCode, data);
    }
}
