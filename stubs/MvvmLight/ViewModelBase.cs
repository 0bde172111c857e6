// Stand-in for MvvmLight's GalaSoft.MvvmLight.ViewModelBase (the library is not served here).
// Written from how Contours calls it: an ObservableObject with a messenger and a Cleanup that unregisters it.
using GalaSoft.MvvmLight.Messaging;

namespace GalaSoft.MvvmLight
{
    public abstract class ViewModelBase : ObservableObject
    {
        private Messenger messengerInstance;

        protected Messenger MessengerInstance
        {
            get { return messengerInstance ?? Messenger.Default; }
            set { messengerInstance = value; }
        }

        public virtual void Cleanup()
        {
            MessengerInstance.Unregister(this);
        }
    }
}
