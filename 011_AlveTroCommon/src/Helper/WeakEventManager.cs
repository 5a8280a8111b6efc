namespace AlveTro.Common.Helper
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Weak-event subscription registry. Long-lived publishers (e.g. a process-wide
    /// <c>StaticResourceCache</c> singleton) hold subscribers by <see cref="WeakReference{T}"/> so a
    /// subscriber that drops its last strong reference (e.g. a closed dialog) is reclaimed instead of
    /// being kept rooted through the publisher's delegate list. Subscribers must keep a strong reference
    /// to the handler delegate they pass to <see cref="Add"/> for the lifetime of the subscription —
    /// otherwise the delegate is reclaimed and the subscriber silently stops receiving events.
    /// </summary>
    /// <typeparam name="TEventArgs">Event arg type the handler signature uses.</typeparam>
    public class WeakEventManager<TEventArgs> where TEventArgs : EventArgs
    {
        /// <summary>
        /// Only the delegate is held weakly; a lambda that no other object references can be
        /// collected right after Add returns.
        /// </summary>
        private readonly List<WeakReference<EventHandler<TEventArgs>>> handlers = new();

        public void Add(EventHandler<TEventArgs> handler)
        {
            handlers.Add(new WeakReference<EventHandler<TEventArgs>>(handler));
        }

        public void Remove(EventHandler<TEventArgs> handler)
        {
            // Removes every live entry equal to the handler, so adding the same delegate twice and
            // removing it once removes both.
            handlers.RemoveAll(wr => wr.TryGetTarget(out var h) && h == handler);
        }

        public void Raise(object sender, TEventArgs args)
        {
            // Sweep dead entries first so the dispatch loop only invokes live handlers and the list doesn't grow without bound across a long session.
            handlers.RemoveAll(wr => !wr.TryGetTarget(out _));

            foreach (var weakHandler in handlers.ToArray())
            {
                if (weakHandler.TryGetTarget(out var handler))
                {
                    // Handlers run synchronously in subscription order; an exception from one
                    // stops the rest from receiving the event.
                    handler(sender, args);
                }
            }
        }
    }
}
