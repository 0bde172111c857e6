// Stand-in for MvvmLight's GalaSoft.MvvmLight.Ioc.SimpleIoc (the library is not served here).
// Written from how Contours calls it: types or factories are registered, and each is made once, on first
// GetInstance, through its one public constructor whose parameters are themselves resolved here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommonServiceLocator;

namespace GalaSoft.MvvmLight.Ioc
{
    public class SimpleIoc : IServiceLocator
    {
        private static readonly SimpleIoc defaultInstance = new SimpleIoc();

        private readonly object gate = new object();
        private readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> created = new Dictionary<Type, object>();

        public static SimpleIoc Default
        {
            get { return defaultInstance; }
        }

        public void Register<TClass>() where TClass : class
        {
            Register<TClass, TClass>();
        }

        public void Register<TInterface, TClass>() where TInterface : class where TClass : class, TInterface
        {
            Add(typeof(TInterface), () => Construct(typeof(TClass)));
        }

        public void Register<TClass>(Func<TClass> factory) where TClass : class
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            Add(typeof(TClass), () => factory());
        }

        public bool IsRegistered<T>()
        {
            lock (gate)
            {
                return factories.ContainsKey(typeof(T));
            }
        }

        public bool ContainsCreated<T>()
        {
            lock (gate)
            {
                return created.ContainsKey(typeof(T));
            }
        }

        public void Unregister<T>() where T : class
        {
            lock (gate)
            {
                factories.Remove(typeof(T));
                created.Remove(typeof(T));
            }
        }

        public void Reset()
        {
            lock (gate)
            {
                factories.Clear();
                created.Clear();
            }
        }

        public T GetInstance<T>()
        {
            return (T)GetInstance(typeof(T));
        }

        public T GetInstance<T>(string key)
        {
            // This stub ignores the key, so every key gives the one default instance; MvvmLight's
            // SimpleIoc makes and keeps a separate instance per key.
            return GetInstance<T>();
        }

        public object GetInstance(Type serviceType, string key)
        {
            return GetInstance(serviceType);
        }

        public object GetInstance(Type serviceType)
        {
            Func<object> factory;
            lock (gate)
            {
                object instance;
                if (created.TryGetValue(serviceType, out instance))
                {
                    return instance;
                }
                if (!factories.TryGetValue(serviceType, out factory))
                {
                    throw new ActivationException("Type not found in cache: " + serviceType.FullName);
                }
            }
            var made = factory();
            lock (gate)
            {
                object instance;
                if (created.TryGetValue(serviceType, out instance))
                {
                    return instance;
                }
                created[serviceType] = made;
                return made;
            }
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            return IsRegistered(serviceType) ? new[] { GetInstance(serviceType) } : new object[0];
        }

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            return GetAllInstances(typeof(TService)).Cast<TService>();
        }

        public object GetService(Type serviceType)
        {
            return GetInstance(serviceType);
        }

        private bool IsRegistered(Type type)
        {
            lock (gate)
            {
                return factories.ContainsKey(type);
            }
        }

        private void Add(Type type, Func<object> factory)
        {
            lock (gate)
            {
                if (factories.ContainsKey(type))
                {
                    throw new InvalidOperationException("There is already a class registered for " + type.FullName + ".");
                }
                factories[type] = factory;
            }
        }

        private object Construct(Type type)
        {
            var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
            // This stub accepts only a class with exactly one public constructor; MvvmLight's
            // SimpleIoc also picks, among several, the one marked with PreferredConstructor.
            if (constructors.Length != 1)
            {
                throw new ActivationException("Cannot build " + type.FullName + ": it needs exactly one public constructor.");
            }
            var arguments = constructors[0].GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray();
            return constructors[0].Invoke(arguments);
        }
    }
}
