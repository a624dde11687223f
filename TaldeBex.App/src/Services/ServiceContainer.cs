using System;
using System.Collections.Generic;

namespace TaldeBex.App.Services
{
    /// <summary>
    /// Holds one instance per registered type, made by its factory on the first Resolve. A type
    /// never registered resolves to null.
    /// </summary>
    public static class ServiceContainer
    {
        static readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();

        public static void Register<T>(Func<T> factory)
        {
            lock (services)
            {
                services[typeof(T)] = new Lazy<object>(() => factory());
            }
        }

        public static T Resolve<T>()
        {
            Lazy<object> service;
            lock (services)
            {
                if (!services.TryGetValue(typeof(T), out service))
                {
                    return default(T);
                }
            }
            return (T)service.Value;
        }
    }
}
