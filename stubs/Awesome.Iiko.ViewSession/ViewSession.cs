/*
 * Stand-in for the unserved Awesome.Iiko.ViewSession library: shows the plug-in's WPF windows on
 * one dedicated STA thread that runs queued work; the first window shown turns that thread into a
 * WPF dispatcher thread, which keeps running until Shutdown.
 * Mono has no WPF: only method bodies that run on the WPF path name WPF types (they are compiled
 * when first called), and no signature or field does, so that Initialize, the constructor, Close
 * and Shutdown run without WPF.
 */
namespace Awesome.Iiko.ViewSession
{
    using Enums;
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;

    public interface IViewSession
    {
        /// <summary>
        /// Shows the window that the generator makes (a System.Windows.Window) as a dialog on the
        /// session's thread and returns when it is closed.
        /// </summary>
        void ShowView<TWindow>(Func<TWindow> generator) where TWindow : class;

        /// <summary>
        /// Closes the window shown by ShowView, if any.
        /// </summary>
        void Close();
    }

    public sealed class ViewSession : IViewSession
    {
        private static readonly object Sync = new object();
        private static BlockingCollection<Action> _queue;
        private static Thread _thread;
        // System.Windows.Threading.Dispatcher of the session thread, once a window was shown.
        private static object _dispatcher;

        // System.Windows.Window shown now.
        private object _window;

        public ViewSession(ProcessAttachingType attachingType)
        {
        }

        public static void Initialize()
        {
            lock (Sync)
            {
                if (_thread != null)
                {
                    return;
                }

                var queue = new BlockingCollection<Action>();
                _queue = queue;
                _thread = new Thread(() =>
                {
                    foreach (var work in queue.GetConsumingEnumerable())
                    {
                        try
                        {
                            work();
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(e);
                        }
                    }
                })
                {
                    IsBackground = true,
                    Name = "ViewSession"
                };
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }
        }

        public static void Shutdown()
        {
            lock (Sync)
            {
                if (_thread == null)
                {
                    return;
                }

                if (_dispatcher != null)
                {
                    StopDispatcher(_dispatcher);
                }

                _queue.CompleteAdding();
                _thread.Join(TimeSpan.FromSeconds(5));
                _thread = null;
                _queue = null;
                _dispatcher = null;
            }
        }

        public void ShowView<TWindow>(Func<TWindow> generator) where TWindow : class
        {
            var dispatcher = (Dispatcher)StartDispatcher();
            dispatcher.Invoke(() =>
            {
                var window = (Window)(object)generator();
                var previous = _window;
                _window = window;
                try
                {
                    window.ShowDialog();
                }
                finally
                {
                    _window = previous;
                }
            });
        }

        public void Close()
        {
            var window = _window;
            if (window != null)
            {
                CloseWindow(window);
            }
        }

        private static object StartDispatcher()
        {
            lock (Sync)
            {
                if (_dispatcher == null)
                {
                    Initialize();
                    var ready = new ManualResetEventSlim();
                    _queue.Add(() =>
                    {
                        try
                        {
                            RunDispatcher(ready);
                        }
                        finally
                        {
                            ready.Set();
                        }
                    });
                    ready.Wait();
                    if (_dispatcher == null)
                    {
                        throw new InvalidOperationException("WPF dispatcher did not start");
                    }
                }

                return _dispatcher;
            }
        }

        private static void RunDispatcher(ManualResetEventSlim ready)
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            ready.Set();
            try
            {
                Dispatcher.Run();
            }
            finally
            {
                // Left by an unhandled exception or by Shutdown: the next window starts it again.
                _dispatcher = null;
            }
        }

        private static void StopDispatcher(object dispatcher)
        {
            ((Dispatcher)dispatcher).InvokeShutdown();
        }

        private static void CloseWindow(object window)
        {
            var wpfWindow = (Window)window;
            wpfWindow.Dispatcher.BeginInvoke(new Action(wpfWindow.Close));
        }
    }
}
