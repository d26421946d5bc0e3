/*
 * Holds async handlers for one event type. + and - return a new instance with a copied list rather
 * than changing the old one, so callers must reassign (h += f).
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalriRix.Resources
{
    /// <summary>
    /// Delegates with async methods.
    /// </summary>
    public class AsyncDelegate<TEventArgs>
        where TEventArgs : EventArgs
    {
        List<Func<Object, TEventArgs, Task>> asyncList;
        public AsyncDelegate()
        {
            asyncList = new List<Func<object, TEventArgs, Task>>();
        }

        public static AsyncDelegate<TEventArgs> operator +(AsyncDelegate<TEventArgs> ad, Func<Object, TEventArgs, Task> f)
        {
            var list = new List<Func<Object, TEventArgs, Task>>(ad.asyncList);
            list.Add(f);
            return new AsyncDelegate<TEventArgs> { asyncList = list };
        }

        /// <summary>
        /// List.Remove drops only the first equal delegate, so a handler added twice stays
        /// registered once.
        /// </summary>
        public static AsyncDelegate<TEventArgs> operator -(AsyncDelegate<TEventArgs> ad, Func<Object, TEventArgs, Task> f)
        {
            var list = new List<Func<Object, TEventArgs, Task>>(ad.asyncList);
            list.Remove(f);
            return new AsyncDelegate<TEventArgs> { asyncList = list };
        }

        public async Task InvokeAsync(object sender, TEventArgs args)
        {
            // Handlers start one after another as WhenAll enumerates the Select, then run
            // together; a fault in any of them shows on the returned task.
            await Task.WhenAll(asyncList.Select(f => f(sender, args)));
        }
    }
}
