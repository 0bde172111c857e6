// Stand-in for System.Windows.Interactivity's Behavior<T> (the Blend SDK library is not served here).
// Written from how Contours calls it: a behaviour knows the element it is attached to and hears attach and detach.
using System;
using System.Windows;

namespace System.Windows.Interactivity
{
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (!(dependencyObject is T))
            {
                throw new InvalidOperationException("This behaviour attaches to " + typeof(T).Name + " only.");
            }
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }
}
