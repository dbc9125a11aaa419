/*
 * Keeps a locked list of weak references to windows, so tracking a window does not keep it alive
 * after it closes. TrackWindow adds a window once, UntrackWindow removes it, and Snapshot returns
 * the windows still alive. Each pass also drops entries whose window has been collected.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    internal static class Nt8ChartFeedRegistry
    {
        private static readonly object Sync = new object();
        private static readonly List<WeakReference> Windows = new List<WeakReference>();

        internal static void TrackWindow(Window window)
        {
            if (window == null)
                return;
            lock (Sync)
            {
                PruneLocked();
                for (int i = 0; i < Windows.Count; i++)
                {
                    // Comparing by reference keeps the same window from being added twice.
                    if (object.ReferenceEquals(Windows[i].Target, window))
                        return;
                }
                Windows.Add(new WeakReference(window));
            }
        }

        internal static void UntrackWindow(Window window)
        {
            if (window == null)
                return;
            lock (Sync)
            {
                for (int i = Windows.Count - 1; i >= 0; i--)
                {
                    object target = Windows[i].Target;
                    // Also drops entries whose window has been collected while scanning.
                    if (target == null || object.ReferenceEquals(target, window))
                        Windows.RemoveAt(i);
                }
            }
        }

        internal static List<Window> Snapshot()
        {
            List<Window> result = new List<Window>();
            lock (Sync)
            {
                // Walking backward lets RemoveAt run without skipping items, and it lists windows
                // in reverse order of tracking.
                for (int i = Windows.Count - 1; i >= 0; i--)
                {
                    Window window = Windows[i].Target as Window;
                    if (window == null)
                        Windows.RemoveAt(i);
                    else
                        result.Add(window);
                }
            }
            // Returns a new list, so callers can iterate it outside the lock while other threads
            // track or untrack windows.
            return result;
        }

        private static void PruneLocked()
        {
            for (int i = Windows.Count - 1; i >= 0; i--)
            {
                if (Windows[i].Target == null)
                    Windows.RemoveAt(i);
            }
        }
    }
}
