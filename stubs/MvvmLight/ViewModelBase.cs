// Stand-in for MvvmLight's GalaSoft.MvvmLight.ViewModelBase (the library is not served here).
// Written from how Contours calls it: an ObservableObject with a messenger and a Cleanup that unregisters it.
// Set with broadcast is called with false only, so nothing is broadcast.
using System.Runtime.CompilerServices;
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

        protected bool Set<T>(ref T field, T newValue, bool broadcast, [CallerMemberName] string propertyName = null)
        {
            return Set(ref field, newValue, propertyName);
        }

        public virtual void Cleanup()
        {
            MessengerInstance.Unregister(this);
        }
    }
}
