// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.GenericMessage<T> (the library is not served here):
// a message that carries one value, read through Content.
namespace GalaSoft.MvvmLight.Messaging
{
    public class GenericMessage<T>
    {
        public GenericMessage(T content)
        {
            Content = content;
        }

        public T Content { get; protected set; }
    }
}
