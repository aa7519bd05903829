/*
 * Wrappers that run an action on a dispatcher's thread at a given priority, Normal by default.
 * Invoke waits until the action has run; BeginInvoke queues it and returns at once.
 */
using System;
using System.Windows.Threading;

namespace QuikLauncher
{
    /// <summary>
    /// Runs actions on a dispatcher's thread.
    /// </summary>
    public static class Utils_WPF
    {
        public static void Invoke(Dispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            dispatcher.Invoke(priority, action);
        }

        public static void BeginInvoke(Dispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            dispatcher.BeginInvoke(priority, action);
        }
    }
}
