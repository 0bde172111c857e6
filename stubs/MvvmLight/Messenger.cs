// Stand-in for MvvmLight's GalaSoft.MvvmLight.Messaging.Messenger (the library is not served here).
// Written from how Contours calls it: recipients register an action per message type; Send calls each
// action registered for the message's type; Unregister drops a recipient's actions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalaSoft.MvvmLight.Messaging
{
    public class Messenger
    {
        private static readonly Messenger defaultInstance = new Messenger();

        private readonly object gate = new object();
        private readonly List<Registration> registrations = new List<Registration>();

        public static Messenger Default
        {
            get { return defaultInstance; }
        }

        public virtual void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (gate)
            {
                // This stub keeps the recipient and action as strong references, so a registered
                // recipient stays alive until it is unregistered; MvvmLight's Messenger holds them
                // through weak references.
                registrations.Add(new Registration(recipient, typeof(TMessage), action));
            }
        }

        public virtual void Send<TMessage>(TMessage message)
        {
            List<Registration> targets;
            lock (gate)
            {
                targets = registrations.Where(r => r.MessageType == typeof(TMessage)).ToList();
            }
            foreach (var target in targets)
            {
                ((Action<TMessage>)target.Action)(message);
            }
        }

        public virtual void Unregister(object recipient)
        {
            lock (gate)
            {
                registrations.RemoveAll(r => ReferenceEquals(r.Recipient, recipient));
            }
        }

        public virtual void Unregister<TMessage>(object recipient)
        {
            lock (gate)
            {
                registrations.RemoveAll(r => ReferenceEquals(r.Recipient, recipient) && r.MessageType == typeof(TMessage));
            }
        }

        private sealed class Registration
        {
            public Registration(object recipient, Type messageType, Delegate action)
            {
                Recipient = recipient;
                MessageType = messageType;
                Action = action;
            }

            public object Recipient { get; private set; }

            public Type MessageType { get; private set; }

            public Delegate Action { get; private set; }
        }
    }
}
