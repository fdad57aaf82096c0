/*
 * Shows a progress window on its own STA thread running a dispatcher loop, so the window keeps
 * repainting while the calling thread is busy. Show blocks until that thread has built and shown
 * the window. It then returns a handle, and every later update is posted to that window's
 * dispatcher. The _closed flag makes Close act once and turns later or still-queued updates into
 * no-ops.
 */
using System;
using System.Threading;

namespace DWGExporter
{
    internal sealed class LoadingWindowHandle : IProgressReporter
    {
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private readonly LoadingWindow _window;
        /// <summary>
        /// 0 while open and 1 once Close has begun; it is set only through Interlocked.Exchange.
        /// </summary>
        private int _closed;

        private LoadingWindowHandle(System.Windows.Threading.Dispatcher dispatcher, LoadingWindow window)
        {
            _dispatcher = dispatcher;
            _window = window;
        }

        public static LoadingWindowHandle Show(string statusMessage = "Preparing export...", string detailMessage = "")
        {
            LoadingWindow window = null;
            System.Windows.Threading.Dispatcher dispatcher = null;

            // Signalled once window and dispatcher are assigned, so waiting on it makes the two
            // locals safe to read below.
            var ready = new ManualResetEvent(false);

            var thread = new Thread(() =>
            {
                window = new LoadingWindow(statusMessage);
                NavisWindowOwnerHelper.AttachToNavisWindow(window);

                if (!string.IsNullOrWhiteSpace(detailMessage))
                    window.SetDetail(detailMessage);

                dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                window.Show();
                ready.Set();

                // Runs until Close calls InvokeShutdown, after which this thread ends.
                System.Windows.Threading.Dispatcher.Run();
            })
            {
                // Keeps this thread from holding the process open if Close is never called.
                IsBackground = true
            };

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            ready.WaitOne();
            ready.Dispose();

            if (window == null || dispatcher == null)
                throw new InvalidOperationException("Failed to create loading window.");

            return new LoadingWindowHandle(dispatcher, window);
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1)
                return;

            // Invoke waits until the window has closed on its own thread before the loop is shut
            // down.
            _dispatcher.Invoke(() =>
            {
                _window.Close();
            });

            _dispatcher.InvokeShutdown();
        }

        public void UpdateStatus(string statusMessage, string detailMessage = null)
        {
            if (_closed == 1 || string.IsNullOrWhiteSpace(statusMessage))
                return;

            _dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Checked again here because Close may run between posting this update and running
                // it.
                if (_closed == 1)
                    return;

                _window.SetStatus(statusMessage);
                if (detailMessage != null)
                    _window.SetDetail(detailMessage);
                // An update that carries only a status clears any progress values shown earlier.
                _window.SetProgress(null, null);
            }));
        }

        public void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null)
        {
            if (_closed == 1)
                return;

            _dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (_closed == 1)
                    return;

                if (!string.IsNullOrWhiteSpace(statusMessage))
                    _window.SetStatus(statusMessage);
                if (detailMessage != null)
                    _window.SetDetail(detailMessage);
                _window.SetProgress(current, total);
            }));
        }
    }
}
