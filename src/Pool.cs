/*
 * Keeps idle objects of T in a HashSet under a lock and makes new ones with init when none are
 * left. Get hands out an idle item that isAvailable accepts. Return puts an item back or disposes
 * it. Do wraps one Get/Return around a callback and disposes the item instead if the callback
 * throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace zaldarel
{
    public class Pool<T>: IPool<T>
    {
        protected HashSet<T> pool = new HashSet<T>();
        protected Func<T> init;
        protected Func<T, bool> isAvailable;
        protected Action<T> dispose;
        public Pool(Func<T> init, Func<T, bool> isAvailable = null, Action<T> dispose = null)
        {
            this.init = init;
            this.isAvailable = isAvailable ?? (t => true);
            this.dispose = dispose ?? (t => { });
        }
        public T Get
        {
            get
            {
                lock (pool)
                {
                    while (pool.Count != 0)
                    {
                        // Only the first item is taken on each pass, because the set changes
                        // inside the foreach; after a dispose the loop breaks and the while starts
                        // a fresh enumeration.
                        foreach (var item in pool)
                        {
                            pool.Remove(item);
                            if (isAvailable(item)) return item;
                            else { dispose(item); break; }
                        }
                    }
                    // A failing init yields default, which Return later ignores.
                    try { return init(); }
                    catch (Exception)
                    { return default; }
                }
            }
        }
        public void Return(T o)
        {
            // Default values are never pooled; because the pool is a set, it keeps a single entry
            // when the same item is returned twice.
            if (EqualityComparer<T>.Default.Equals(o, default(T))) return;
            if (isAvailable(o)) { lock (pool) { pool.Add(o); } }
            else dispose(o);
        }
        public void Do(Action<T> action)
        {
            var o = Get;
            try { action(o); }
            catch (Exception e) { dispose(o); throw e; }
            Return(o);
        }
        public R Do<R>(Func<T, R> func)
        {
            var o = Get;
            R r;
            try { r = func(o); }
            catch (Exception e) { dispose(o); throw e; }
            Return(o);
            return r;
        }
        public void Dispose()
        {
            lock (pool)
            {
                foreach (var item in pool)
                    dispose(item);
                pool.Clear();
                pool = null;
                init = null;
                isAvailable = null;
                dispose = null;
            }
        }
    }
}
