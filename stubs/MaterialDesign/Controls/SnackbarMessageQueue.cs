// Stand-in for MaterialDesignThemes.Wpf.SnackbarMessageQueue (MaterialDesignInXaml toolkit), not the real library:
// written from how Contours calls it (DialogService builds one with a display time and enqueues notices; the main
// window hands it to its Snackbar). It keeps the enqueued messages, in order, until a Snackbar takes them; it may
// be filled from any thread.
using System;
using System.Collections.Generic;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private readonly object gate = new object();
        private readonly Queue<object> pending = new Queue<object>();

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            MessageDuration = messageDuration;
        }

        /// <summary>How long a Snackbar shows each message.</summary>
        internal TimeSpan MessageDuration { get; private set; }

        /// <summary>Raised, on the enqueuing thread, after a message was added.</summary>
        internal event EventHandler Enqueued;

        public void Enqueue(object content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            lock (gate)
            {
                pending.Enqueue(content);
            }

            EventHandler handler = Enqueued;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Takes the oldest message still waiting, if any.</summary>
        internal bool TryTake(out object content)
        {
            lock (gate)
            {
                if (pending.Count == 0)
                {
                    content = null;
                    return false;
                }
                content = pending.Dequeue();
                return true;
            }
        }
    }
}
