using System;
using System.Threading;
using MediaController.MediaServer;

namespace MediaController.MediaServerAggregation
{
    /// <summary>
    /// The worker that aggregates one server, and the events that stop it.
    /// </summary>
    internal class ThreadInfo
    {
        public Server MyServer { get; set; }
        public Thread MyThread { get; set; }
        public ManualResetEvent CancelEvent { get; set; }
        public AutoResetEvent ExitEvent { get; set; }

        public event EventHandler ThreadCompleted;

        /// <summary>
        /// Sets ExitEvent first, because the handler waits for it before it starts the next worker.
        /// </summary>
        public void RaiseCompletedEvent()
        {
            ExitEvent.Set();
            if (ThreadCompleted != null)
                ThreadCompleted(this, EventArgs.Empty);
        }
    }
}
