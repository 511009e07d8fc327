/*
 * Lets subscribers attach to and detach from thirteen hub events without taking a lock. Each event
 * is backed by its own handler field, which holds an immutable multicast delegate. Every add and
 * remove accessor runs the same optimistic loop: read the field, build a new delegate from that
 * snapshot with Delegate.Combine or Delegate.Remove, then publish it with
 * Interlocked.CompareExchange only if the field still holds the snapshot. If another thread got in
 * first, the loop retries with the value CompareExchange returned, so no concurrent subscription
 * is lost. Because the stored delegate is replaced rather than changed in place, any code that
 * copies a field sees a complete handler list.
 */
using System;
using System.Threading;

public partial class EventHub : IDisposable, IEventSource
{
    /// <summary>
    /// Opened swaps openedHandlers. This pair of accessors is the template that every later event
    /// repeats with its own field and argument type, so a change to the loop belongs in all
    /// thirteen.
    /// </summary>
    internal event EventHandler<EventPayload<DocumentOpenedArgs>> Opened
    {
        add
        {
            // The snapshot is read once before the loop. Later passes reuse the value
            // CompareExchange reports instead of reading the field again.
            EventHandler<EventPayload<DocumentOpenedArgs>> current = openedHandlers;
            EventHandler<EventPayload<DocumentOpenedArgs>> previous;
            do
            {
                // previous is the reference this pass expects to replace. The loop ends only when
                // the field still held exactly this reference at the moment of the swap.
                previous = current;
                // Combine builds a new delegate and leaves previous as it was, so a failed swap
                // throws away nothing shared. With previous null the result is value itself, and
                // with value null it is previous, so a null subscription leaves the list
                // unchanged.
                var combined = (EventHandler<EventPayload<DocumentOpenedArgs>>)Delegate.Combine(previous, value);
                // CompareExchange writes combined only if openedHandlers still equals previous,
                // and it returns what it found. Example: thread A reads list L while thread B
                // publishes L+b. A's swap fails and returns L+b, so A loops and publishes L+b+a.
                current = Interlocked.CompareExchange(ref openedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        // Unsubscribing mirrors add: it removes value from the snapshot and publishes the shorter
        // list with the same retry.
        remove
        {
            EventHandler<EventPayload<DocumentOpenedArgs>> current = openedHandlers;
            EventHandler<EventPayload<DocumentOpenedArgs>> previous;
            do
            {
                previous = current;
                // Remove drops the last occurrence of value, so a handler added twice must be
                // removed twice before it stops firing. If value is absent, the same reference
                // comes back; removing the only handler yields null.
                var reduced = (EventHandler<EventPayload<DocumentOpenedArgs>>)Delegate.Remove(previous, value);
                // When reduced is the same reference as previous, the swap still succeeds and ends
                // the loop, so removing an unknown handler costs one pass.
                current = Interlocked.CompareExchange(ref openedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Closed works on closedHandlers with the same loop. Each event has its own field, so
    /// contention on one event never forces a retry on another.
    /// </summary>
    internal event EventHandler<EventPayload<DocumentClosedArgs>> Closed
    {
        add
        {
            EventHandler<EventPayload<DocumentClosedArgs>> current = closedHandlers;
            EventHandler<EventPayload<DocumentClosedArgs>> previous;
            // The exit test uses ReferenceEquals because delegate == compares targets and methods.
            // Two distinct but equal lists would pass that test even though the swap had failed.
            do
            {
                previous = current;
                // Handlers run in subscription order, because Combine appends value after the
                // handlers already in previous.
                var combined = (EventHandler<EventPayload<DocumentClosedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref closedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<DocumentClosedArgs>> current = closedHandlers;
            EventHandler<EventPayload<DocumentClosedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<DocumentClosedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref closedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Changed uses changedHandlers, with add and remove matching the pattern above.
    /// </summary>
    internal event EventHandler<EventPayload<ValueChangedArgs>> Changed
    {
        add
        {
            EventHandler<EventPayload<ValueChangedArgs>> current = changedHandlers;
            EventHandler<EventPayload<ValueChangedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<ValueChangedArgs>>)Delegate.Combine(previous, value);
                // The number of retries has no fixed bound, but each failed pass means another
                // thread's swap succeeded, so some subscriber always makes progress.
                current = Interlocked.CompareExchange(ref changedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<ValueChangedArgs>> current = changedHandlers;
            EventHandler<EventPayload<ValueChangedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<ValueChangedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref changedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// ItemSaved is stored in savedHandlers, whose name does not match the event's name. Keep the
    /// field in the add and remove accessors in step when editing either one.
    /// </summary>
    internal event EventHandler<EventPayload<ItemSavedArgs>> ItemSaved
    {
        add
        {
            EventHandler<EventPayload<ItemSavedArgs>> current = savedHandlers;
            EventHandler<EventPayload<ItemSavedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<ItemSavedArgs>>)Delegate.Combine(previous, value);
                // Reading savedHandlers once and then trusting CompareExchange's return value
                // avoids a second unsynchronised read on each retry.
                current = Interlocked.CompareExchange(ref savedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<ItemSavedArgs>> current = savedHandlers;
            EventHandler<EventPayload<ItemSavedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<ItemSavedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref savedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// ItemLoaded is stored in loadedHandlers and follows the same lock-free add and remove.
    /// </summary>
    internal event EventHandler<EventPayload<ItemLoadedArgs>> ItemLoaded
    {
        add
        {
            EventHandler<EventPayload<ItemLoadedArgs>> current = loadedHandlers;
            EventHandler<EventPayload<ItemLoadedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<ItemLoadedArgs>>)Delegate.Combine(previous, value);
                // A subscriber that loses the race here repeats the Combine on the newer list, so
                // the delegate built on the failed pass is simply dropped.
                current = Interlocked.CompareExchange(ref loadedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<ItemLoadedArgs>> current = loadedHandlers;
            EventHandler<EventPayload<ItemLoadedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<ItemLoadedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref loadedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Updated keeps its list in updatedHandlers.
    /// </summary>
    internal event EventHandler<EventPayload<ItemUpdatedArgs>> Updated
    {
        add
        {
            EventHandler<EventPayload<ItemUpdatedArgs>> current = updatedHandlers;
            EventHandler<EventPayload<ItemUpdatedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<ItemUpdatedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref updatedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<ItemUpdatedArgs>> current = updatedHandlers;
            EventHandler<EventPayload<ItemUpdatedArgs>> previous;
            do
            {
                previous = current;
                // Removing a handler that is subscribed to a different event leaves this list
                // unchanged, because each event combines and removes only within its own field.
                var reduced = (EventHandler<EventPayload<ItemUpdatedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref updatedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Removed is an event name, unrelated to the remove accessor below it. Its list lives in
    /// removedHandlers.
    /// </summary>
    internal event EventHandler<EventPayload<ItemRemovedArgs>> Removed
    {
        add
        {
            EventHandler<EventPayload<ItemRemovedArgs>> current = removedHandlers;
            EventHandler<EventPayload<ItemRemovedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<ItemRemovedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref removedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<ItemRemovedArgs>> current = removedHandlers;
            EventHandler<EventPayload<ItemRemovedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<ItemRemovedArgs>>)Delegate.Remove(previous, value);
                // If a concurrent add lands between the read and this swap, the swap fails and the
                // removal is retried on the list that includes that add.
                current = Interlocked.CompareExchange(ref removedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Added stores its subscribers in addedHandlers.
    /// </summary>
    internal event EventHandler<EventPayload<ItemAddedArgs>> Added
    {
        add
        {
            EventHandler<EventPayload<ItemAddedArgs>> current = addedHandlers;
            EventHandler<EventPayload<ItemAddedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<ItemAddedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref addedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<ItemAddedArgs>> current = addedHandlers;
            EventHandler<EventPayload<ItemAddedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<ItemAddedArgs>>)Delegate.Remove(previous, value);
                // Once the last handler is removed, addedHandlers becomes null rather than an
                // empty delegate.
                current = Interlocked.CompareExchange(ref addedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Flushed keeps its list in flushedHandlers, with the same retry semantics as the events
    /// above.
    /// </summary>
    internal event EventHandler<EventPayload<BatchFlushedArgs>> Flushed
    {
        add
        {
            EventHandler<EventPayload<BatchFlushedArgs>> current = flushedHandlers;
            EventHandler<EventPayload<BatchFlushedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<BatchFlushedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref flushedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<BatchFlushedArgs>> current = flushedHandlers;
            EventHandler<EventPayload<BatchFlushedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<BatchFlushedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref flushedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Expired is backed by expiredHandlers.
    /// </summary>
    internal event EventHandler<EventPayload<EntryExpiredArgs>> Expired
    {
        add
        {
            EventHandler<EventPayload<EntryExpiredArgs>> current = expiredHandlers;
            EventHandler<EventPayload<EntryExpiredArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<EntryExpiredArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref expiredHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<EntryExpiredArgs>> current = expiredHandlers;
            EventHandler<EventPayload<EntryExpiredArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<EntryExpiredArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref expiredHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Refreshed is backed by refreshedHandlers.
    /// </summary>
    internal event EventHandler<EventPayload<EntryRefreshedArgs>> Refreshed
    {
        add
        {
            EventHandler<EventPayload<EntryRefreshedArgs>> current = refreshedHandlers;
            EventHandler<EventPayload<EntryRefreshedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<EntryRefreshedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref refreshedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<EntryRefreshedArgs>> current = refreshedHandlers;
            EventHandler<EventPayload<EntryRefreshedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<EntryRefreshedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref refreshedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Resized is backed by resizedHandlers.
    /// </summary>
    internal event EventHandler<EventPayload<EntryResizedArgs>> Resized
    {
        add
        {
            EventHandler<EventPayload<EntryResizedArgs>> current = resizedHandlers;
            EventHandler<EventPayload<EntryResizedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<EntryResizedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref resizedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<EntryResizedArgs>> current = resizedHandlers;
            EventHandler<EventPayload<EntryResizedArgs>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<EventPayload<EntryResizedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref resizedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Cleared is the thirteenth event and is backed by clearedHandlers. Its add and remove end the
    /// set; each pass builds a fresh delegate, so concurrent subscribers never share a half-built
    /// list.
    /// </summary>
    internal event EventHandler<EventPayload<CacheClearedArgs>> Cleared
    {
        add
        {
            EventHandler<EventPayload<CacheClearedArgs>> current = clearedHandlers;
            EventHandler<EventPayload<CacheClearedArgs>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<EventPayload<CacheClearedArgs>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref clearedHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<EventPayload<CacheClearedArgs>> current = clearedHandlers;
            EventHandler<EventPayload<CacheClearedArgs>> previous;
            do
            {
                previous = current;
                // As with every remove here, a duplicate subscription loses only its last copy on
                // each call.
                var reduced = (EventHandler<EventPayload<CacheClearedArgs>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref clearedHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }
}
