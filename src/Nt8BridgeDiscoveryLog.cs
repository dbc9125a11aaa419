/*
 * Writes a timestamped debug text log to the Desktop, falling back to the Personal folder and then
 * the user profile. An explicit Reset, or the first WriteLine after load, overwrites the file with
 * a session header; later lines are appended, each prefixed with the time of day. One lock guards
 * the file and both fields, and file errors are caught and ignored so logging does not throw to
 * callers. ShouldWriteDetailedScan caps timer-driven detailed scans per session, and SafeText and
 * SafeType format values without letting ToString or GetType exceptions escape.
 */
#region Using declarations
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    // Discovery-only debugging. This class writes a text log to the
    // user's Desktop.
    internal static class Nt8BridgeDiscoveryLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// False until the first Reset; WriteLine checks it to decide whether the header must be
        /// written first.
        /// </summary>
        private static bool reset;
        /// <summary>
        /// Counts detailed scans granted for the "Timer" reason since the last Reset.
        /// </summary>
        private static int timerDetails;

        internal static string PathName
        {
            get
            {
                string folder = string.Empty;
                try
                {
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                catch
                {
                    folder = string.Empty;
                }
                // Each fallback runs only when the previous lookup threw or returned a blank path.
                if (string.IsNullOrWhiteSpace(folder))
                {
                    try
                    {
                        folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                    catch
                    {
                        folder = string.Empty;
                    }
                }
                if (string.IsNullOrWhiteSpace(folder))
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(folder, "NTDepthMap_Bridge_Discovery_Debug.txt");
            }
        }

        internal static void Reset()
        {
            lock (Sync)
            {
                reset = true;
                timerDetails = 0;
                try
                {
                    string text =
                        StampedText("============================================================") + Environment.NewLine +
                        StampedText("NTDepthMap Bridge chart-feed discovery debug session") + Environment.NewLine +
                        StampedText("Started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")) + Environment.NewLine +
                        StampedText("Log file: " + PathName) + Environment.NewLine +
                        StampedText("============================================================") + Environment.NewLine;
                    // WriteAllText replaces any earlier log, so each session starts a new file.
                    File.WriteAllText(PathName, text);
                }
                catch
                {
                }
            }
        }

        internal static bool ShouldWriteDetailedScan(string reason)
        {
            // Any reason other than "Timer" (case-insensitive) is allowed. For "Timer", the first
            // three calls after Reset return true and the fourth returns false until Reset runs
            // again.
            if (!string.Equals(reason, "Timer", StringComparison.OrdinalIgnoreCase))
                return true;
            lock (Sync)
            {
                if (timerDetails < 3)
                {
                    timerDetails++;
                    return true;
                }
            }
            return false;
        }

        internal static void WriteLine(string text)
        {
            lock (Sync)
            {
                // The first line written after load also starts the session: it writes the header
                // before that text.
                if (!reset)
                    Reset();
                WriteLineLocked(text);
            }
        }

        private static void WriteLineLocked(string text)
        {
            try
            {
                // PathName is looked up again for every line, so each append resolves the folder
                // afresh.
                File.AppendAllText(PathName, StampedText(text) + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static string StampedText(string text)
        {
            return "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + (text ?? string.Empty);
        }

        internal static string SafeText(object value)
        {
            if (value == null)
                return "<null>";
            try
            {
                return value.ToString();
            }
            catch
            {
                return "<ToString failed>";
            }
        }

        internal static string SafeType(object value)
        {
            if (value == null)
                return "<null>";
            try
            {
                Type type = value.GetType();
                // FullName can be null, for example for generic type parameters, so the short name
                // is used then.
                return string.IsNullOrWhiteSpace(type.FullName) ? type.Name : type.FullName;
            }
            catch
            {
                return "<type failed>";
            }
        }
    }
}
