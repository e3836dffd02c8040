// Stands in for Prism (Prism.Events): runs UIThread subscriptions on the WPF application's Dispatcher
// (kept in its own class so that events without UIThread subscribers never touch WPF).
using System;
using System.Windows;
using System.Windows.Threading;

namespace Prism.Events
{
    internal static class UIThreadDispatcher
    {
        public static void BeginInvoke(Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
