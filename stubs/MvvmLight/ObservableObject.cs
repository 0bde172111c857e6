// Stand-in for MvvmLight's GalaSoft.MvvmLight.ObservableObject (the library is not served here).
// Written from how Contours calls it: property change notice and the Set forms the code uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace GalaSoft.MvvmLight
{
    // A data contract, so that model classes derived from it are written to project files; its namespace is named,
    // so that writing them never reads this assembly's attributes (its XAML ones do not load on Linux).
    [DataContract(Namespace = "")]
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
