// Stand-in for MvvmLight's GalaSoft.MvvmLight.ObservableObject (the library is not served here).
// Written from how Contours calls it: property change notice and the Set forms the code uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace GalaSoft.MvvmLight
{
    // The namespace is the one the serializer would work out; said here, it need not read this assembly's
    // attributes, whose XAML ones do not load where there is no WPF.
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/GalaSoft.MvvmLight")]
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void RaisePropertyChanged(string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public virtual void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(NameOf(propertyExpression));
        }

        protected bool Set<T>(ref T field, T newValue, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            return Set(propertyName, ref field, newValue);
        }

        protected bool Set<T>(string propertyName, ref T field, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue))
            {
                return false;
            }
            field = newValue;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected bool Set<T>(Expression<Func<T>> propertyExpression, ref T field, T newValue)
        {
            return Set(NameOf(propertyExpression), ref field, newValue);
        }

        protected static string NameOf<T>(Expression<Func<T>> propertyExpression)
        {
            var member = propertyExpression.Body as MemberExpression;
            if (member == null)
            {
                throw new ArgumentException("Not a property expression.", "propertyExpression");
            }
            return member.Member.Name;
        }
    }
}
