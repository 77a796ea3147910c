using System;
using System.Collections.Generic;

namespace RunicAutomation.Core
{
    /// <summary>
    /// Process-wide values, one per key, shared by every loaded copy of this code. The store and
    /// its lock live in AppDomain data rather than in a static of one assembly, and values are
    /// framework types (route tables, sets), so each copy can cast what another copy created.
    /// </summary>
    internal static class SharedState
    {
        private const string StoreKey = "RunicAutomation.Core.SharedState.v1";

        /// <summary>
        /// The lock every copy shares; it is the store itself, created once under a lock on the
        /// process's single AppDomain object.
        /// </summary>
        internal static object Sync
        {
            get
            {
                var domain = AppDomain.CurrentDomain;
                lock (domain)
                {
                    var store = domain.GetData(StoreKey);
                    if (store == null) domain.SetData(StoreKey, store = new Dictionary<string, object>());
                    return store;
                }
            }
        }

        /// <summary>
        /// Returns the value stored under key, creating it with create on first use.
        /// </summary>
        internal static T Get<T>(string key, Func<T> create)
        {
            var store = (Dictionary<string, object>)Sync;
            lock (store)
            {
                if (!store.TryGetValue(key, out var value)) store[key] = value = create();
                return (T)value;
            }
        }
    }
}
