/*
 * Declares IPool<T>: Get, Return, two Do overloads taking a T callback, and Dispose.
 */
using System;
using System.Runtime.CompilerServices;

namespace zaldarel
{
    public interface IPool<T>
    {
        T Get { get; }
        void Return(T o);
        void Do(Action<T> action);
        R Do<R>(Func<T, R> func);
        void Dispose();
    }
}
