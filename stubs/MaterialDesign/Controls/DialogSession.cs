// Stand-in for MaterialDesignThemes.Wpf.DialogSession, DialogOpenedEventArgs and DialogOpenedEventHandler
// (MaterialDesignInXaml toolkit), not the real library: written from how Contours calls them (DialogService hands
// DialogHost.Show an opened handler that runs work and then calls args.Session.Close()).
using System;
using System.Threading.Tasks;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; private set; }
    }

    /// <summary>One showing of a dialog on a DialogHost. Closing it hides the dialog and ends the Task that
    /// DialogHost.Show returned. It may be closed from any thread, and more than once.</summary>
    public class DialogSession
    {
        private readonly DialogHost host;
        private readonly TaskCompletionSource<object> ended =
            new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal DialogSession(DialogHost host, object content)
        {
            this.host = host;
            Content = content;
        }

        internal object Content { get; private set; }

        internal Task<object> Ended
        {
            get { return ended.Task; }
        }

        public void Close()
        {
            host.Close(this, null);
        }

        internal void End(object result)
        {
            ended.TrySetResult(result);
        }
    }
}
