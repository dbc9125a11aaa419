/*
 * Adds a Control Center menu entry that opens one shared NTDepthMapWindow, and reports every
 * window the platform creates or destroys to Nt8ChartFeedRegistry. ShowWindow creates the window
 * on the UI dispatcher, or restores and activates the open one. OnClosed clears the static field
 * so the next call builds a fresh window.
 */
#region Using declarations
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public sealed class NTDepthMapAddOn : AddOnBase
    {
        /// <summary>
        /// Static so every add-on instance and every ShowWindow caller share one window; null means
        /// none is open.
        /// </summary>
        private static NTDepthMapWindow window;
        private NTMenuItem host;
        private NTMenuItem item;

        public static void ShowWindow()
        {
            DispatcherInvoke(() =>
            {
                if (window == null)
                {
                    window = new NTDepthMapWindow();
                    // Without this handler the field would keep a closed window, and later calls
                    // would try to activate it instead of creating a new one.
                    window.Closed += OnClosed;
                    window.Show();
                    return;
                }
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            });
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            // Clears the field only when the closing window is the one held, so an older window's
            // Closed event cannot drop a newer window.
            if (sender == window)
            {
                window.Closed -= OnClosed;
                window = null;
            }
        }

        private static void DispatcherInvoke(Action action)
        {
            if (action == null)
                return;

            var app = Application.Current;
            // Runs inline when already on the UI thread or when there is no application
            // dispatcher; otherwise it queues the action, so ShowWindow can return before the
            // window exists.
            if (app == null || app.Dispatcher == null || app.Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            app.Dispatcher.BeginInvoke(action);
        }

        protected override void OnWindowCreated(Window w)
        {
            base.OnWindowCreated(w);
            Nt8ChartFeedRegistry.TrackWindow(w);
            ControlCenter c = w as ControlCenter;
            if (c == null)
                return;

            // Tries the "ControlCenterMenuItemNew" item first, then "toolsMenuItem"; the ?? keeps
            // a host found earlier.
            host = host ?? c.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (host == null)
                host = c.FindFirst("toolsMenuItem") as NTMenuItem;
            // The item == null check stops a second Control Center from adding a duplicate entry
            // while one is attached.
            if (host != null && item == null)
            {
                item = new NTMenuItem
                {
                    Header = "NT Depth Map Bridge",
                    Style = Application.Current.TryFindResource("MainMenuItem") as Style
                };
                item.Click += OpenClick;
                host.Items.Add(item);
            }
        }

        private void OpenClick(object sender, RoutedEventArgs e)
        {
            ShowWindow();
        }

        protected override void OnWindowDestroyed(Window w)
        {
            Nt8ChartFeedRegistry.UntrackWindow(w);
            ControlCenter c = w as ControlCenter;
            if (c != null && host != null && item != null && host.Items.Contains(item))
            {
                item.Click -= OpenClick;
                host.Items.Remove(item);
                item = null;
                host = null;
            }
            base.OnWindowDestroyed(w);
        }
    }
}
