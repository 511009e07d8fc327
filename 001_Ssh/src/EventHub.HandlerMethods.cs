/*
 * Registers and unregisters handlers for many event kinds, each kind kept in its own delegate
 * field such as loadHandlers or movedHandlers. Loaded and Saved are internal events with custom
 * accessors. The other kinds are reached through public Add and Remove methods, so code outside
 * the assembly subscribes by calling these methods rather than with +=. Every accessor and method
 * here runs the same loop: read the field, build a new delegate with CombineDelegates or
 * RemoveDelegate, and publish it with Interlocked.CompareExchange, retrying if another thread
 * changed the field first. No lock is taken, so concurrent callers retry instead of blocking.
 */
using System;
using System.Threading;

public partial class EventHub : IDisposable, IEventSource
{
	/// <summary>
	/// The add and remove accessors replace the default event storage with a lock-free loop over
	/// loadHandlers. The field is only ever replaced whole, never changed in place, so a reader
	/// that copied it earlier keeps a list that stays the same.
	/// </summary>
	internal event EventHandler<EventPayload<LoadArgs>> Loaded
	{
		// Runs for each += on Loaded; value is the handler being subscribed.
		add
		{
			// Snapshot of the current list. The exchange below must still find this exact value in
			// the field for its write to take effect.
			EventHandler<EventPayload<LoadArgs>> eventHandler = this.loadHandlers;
			EventHandler<EventPayload<LoadArgs>> eventHandler2;
			// Each pass redoes the whole combine from the latest snapshot, because a combine built
			// on an older list would drop handlers that other threads added in between.
			do
			{
				// eventHandler2 pins the list this pass works from, while eventHandler is reused
				// to receive what the field actually held at exchange time.
				eventHandler2 = eventHandler;
				// Only a new delegate is built here and loadHandlers is untouched, so a pass that
				// loses the race leaves nothing to undo. The cast turns the result of
				// CombineDelegates back into the field's delegate type.
				EventHandler<EventPayload<LoadArgs>> value2 = (EventHandler<EventPayload<LoadArgs>>)this.CombineDelegates(eventHandler2, value);
				// Writes value2 only if loadHandlers still refers to the snapshot, and returns the
				// prior field value either way. Example: this thread reads null, another thread
				// stores h1, then this exchange finds h1, writes nothing and returns h1; the loop
				// repeats and combines h1 with value.
				eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<LoadArgs>>>(ref this.loadHandlers, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		// Runs for each -= on Loaded and mirrors add, with RemoveDelegate building the new list
		// instead of CombineDelegates.
		remove
		{
			EventHandler<EventPayload<LoadArgs>> eventHandler = this.loadHandlers;
			EventHandler<EventPayload<LoadArgs>> eventHandler2;
			// A plain read-then-write here could lose a change. With h1 and h2 subscribed, one
			// thread removing h1 and another removing h2 might each write back a list that still
			// holds the other's handler.
			do
			{
				eventHandler2 = eventHandler;
				// The list produced by RemoveDelegate is only a candidate until the exchange below
				// confirms loadHandlers did not move.
				EventHandler<EventPayload<LoadArgs>> value2 = (EventHandler<EventPayload<LoadArgs>>)this.RemoveDelegate(eventHandler2, value);
				// A returned value different from the snapshot means another add or remove landed
				// first, so the removal is recomputed from that newer list.
				eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<LoadArgs>>>(ref this.loadHandlers, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Same lock-free pattern as Loaded, over saveHandlers. Only the field and the argument type
	/// differ.
	/// </summary>
	internal event EventHandler<EventPayload<SaveArgs>> Saved
	{
		// Subscription through += on Saved; saveHandlers takes the combined list only when the
		// exchange finds the snapshot unchanged.
		add
		{
			EventHandler<EventPayload<SaveArgs>> eventHandler = this.saveHandlers;
			EventHandler<EventPayload<SaveArgs>> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventPayload<SaveArgs>> value2 = (EventHandler<EventPayload<SaveArgs>>)this.CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<SaveArgs>>>(ref this.saveHandlers, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		// Unsubscription through -= on Saved; each retry recomputes the removal from whatever
		// saveHandlers held when the previous exchange failed.
		remove
		{
			EventHandler<EventPayload<SaveArgs>> eventHandler = this.saveHandlers;
			EventHandler<EventPayload<SaveArgs>> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventPayload<SaveArgs>> value2 = (EventHandler<EventPayload<SaveArgs>>)this.RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<SaveArgs>>>(ref this.saveHandlers, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Method form of an add accessor for the closing kind. handler is combined into
	/// closingHandlers, and a registration made concurrently by another thread triggers a retry
	/// rather than being overwritten.
	/// </summary>
	public void AddClosingHandler(EventHandler<EventPayload<CloseArgs>> handler)
	{
		EventHandler<EventPayload<CloseArgs>> eventHandler = this.closingHandlers;
		EventHandler<EventPayload<CloseArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<CloseArgs>> value2 = (EventHandler<EventPayload<CloseArgs>>)this.CombineDelegates(eventHandler2, handler);
			// A failed exchange hands back the newer closingHandlers value, which becomes the next
			// pass's snapshot.
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<CloseArgs>>>(ref this.closingHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Takes handler out of closingHandlers; the loop ends only when the exchange finds the list
	/// this pass started from.
	/// </summary>
	public void RemoveClosingHandler(EventHandler<EventPayload<CloseArgs>> handler)
	{
		EventHandler<EventPayload<CloseArgs>> eventHandler = this.closingHandlers;
		EventHandler<EventPayload<CloseArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<CloseArgs>> value2 = (EventHandler<EventPayload<CloseArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<CloseArgs>>>(ref this.closingHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the opened kind by combining it into openHandlers under the same
	/// compare-and-retry rule.
	/// </summary>
	public void AddOpenedHandler(EventHandler<EventPayload<OpenArgs>> handler)
	{
		EventHandler<EventPayload<OpenArgs>> eventHandler = this.openHandlers;
		EventHandler<EventPayload<OpenArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<OpenArgs>> value2 = (EventHandler<EventPayload<OpenArgs>>)this.CombineDelegates(eventHandler2, handler);
			// Success is detected by the returned value matching the snapshot, since
			// CompareExchange itself reports no flag.
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<OpenArgs>>>(ref this.openHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from openHandlers; the list built by RemoveDelegate replaces the field
	/// as a whole.
	/// </summary>
	public void RemoveOpenedHandler(EventHandler<EventPayload<OpenArgs>> handler)
	{
		EventHandler<EventPayload<OpenArgs>> eventHandler = this.openHandlers;
		EventHandler<EventPayload<OpenArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<OpenArgs>> value2 = (EventHandler<EventPayload<OpenArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<OpenArgs>>>(ref this.openHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the resized kind in resizeHandlers, repeating the combine whenever
	/// another thread changed the field first.
	/// </summary>
	public void AddResizedHandler(EventHandler<EventPayload<ResizeArgs>> handler)
	{
		EventHandler<EventPayload<ResizeArgs>> eventHandler = this.resizeHandlers;
		EventHandler<EventPayload<ResizeArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<ResizeArgs>> value2 = (EventHandler<EventPayload<ResizeArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<ResizeArgs>>>(ref this.resizeHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from resizeHandlers, recomputing the removal on each failed exchange.
	/// </summary>
	public void RemoveResizedHandler(EventHandler<EventPayload<ResizeArgs>> handler)
	{
		EventHandler<EventPayload<ResizeArgs>> eventHandler = this.resizeHandlers;
		EventHandler<EventPayload<ResizeArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<ResizeArgs>> value2 = (EventHandler<EventPayload<ResizeArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<ResizeArgs>>>(ref this.resizeHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the scrolled kind. The field is scrolledHandlers, not a name built
	/// from the method's stem.
	/// </summary>
	public void AddScrolledHandler(EventHandler<EventPayload<ScrollArgs>> handler)
	{
		EventHandler<EventPayload<ScrollArgs>> eventHandler = this.scrolledHandlers;
		EventHandler<EventPayload<ScrollArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<ScrollArgs>> value2 = (EventHandler<EventPayload<ScrollArgs>>)this.CombineDelegates(eventHandler2, handler);
			// Under heavy contention the loop may run several times, but each pass starts from the
			// value the last exchange returned.
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<ScrollArgs>>>(ref this.scrolledHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from scrolledHandlers with the same read, rebuild and exchange loop.
	/// </summary>
	public void RemoveScrolledHandler(EventHandler<EventPayload<ScrollArgs>> handler)
	{
		EventHandler<EventPayload<ScrollArgs>> eventHandler = this.scrolledHandlers;
		EventHandler<EventPayload<ScrollArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<ScrollArgs>> value2 = (EventHandler<EventPayload<ScrollArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<ScrollArgs>>>(ref this.scrolledHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the selected kind by combining it into selectedHandlers.
	/// </summary>
	public void AddSelectedHandler(EventHandler<EventPayload<SelectArgs>> handler)
	{
		EventHandler<EventPayload<SelectArgs>> eventHandler = this.selectedHandlers;
		EventHandler<EventPayload<SelectArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<SelectArgs>> value2 = (EventHandler<EventPayload<SelectArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<SelectArgs>>>(ref this.selectedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from selectedHandlers; a concurrent add that lands first is kept because
	/// the removal is redone on top of it.
	/// </summary>
	public void RemoveSelectedHandler(EventHandler<EventPayload<SelectArgs>> handler)
	{
		EventHandler<EventPayload<SelectArgs>> eventHandler = this.selectedHandlers;
		EventHandler<EventPayload<SelectArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<SelectArgs>> value2 = (EventHandler<EventPayload<SelectArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<SelectArgs>>>(ref this.selectedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the renamed kind in renamedHandlers with the retry loop.
	/// </summary>
	public void AddRenamedHandler(EventHandler<EventPayload<RenameArgs>> handler)
	{
		EventHandler<EventPayload<RenameArgs>> eventHandler = this.renamedHandlers;
		EventHandler<EventPayload<RenameArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<RenameArgs>> value2 = (EventHandler<EventPayload<RenameArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<RenameArgs>>>(ref this.renamedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from renamedHandlers; the field is read once up front and afterwards
	/// only through the exchange's return value.
	/// </summary>
	public void RemoveRenamedHandler(EventHandler<EventPayload<RenameArgs>> handler)
	{
		EventHandler<EventPayload<RenameArgs>> eventHandler = this.renamedHandlers;
		EventHandler<EventPayload<RenameArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<RenameArgs>> value2 = (EventHandler<EventPayload<RenameArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<RenameArgs>>>(ref this.renamedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the changed kind. The field is changeHandlers, singular like
	/// loadHandlers and saveHandlers.
	/// </summary>
	public void AddChangedHandler(EventHandler<EventPayload<ChangeArgs>> handler)
	{
		EventHandler<EventPayload<ChangeArgs>> eventHandler = this.changeHandlers;
		EventHandler<EventPayload<ChangeArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<ChangeArgs>> value2 = (EventHandler<EventPayload<ChangeArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<ChangeArgs>>>(ref this.changeHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from changeHandlers, publishing the shorter list only if no other thread
	/// replaced the field meanwhile.
	/// </summary>
	public void RemoveChangedHandler(EventHandler<EventPayload<ChangeArgs>> handler)
	{
		EventHandler<EventPayload<ChangeArgs>> eventHandler = this.changeHandlers;
		EventHandler<EventPayload<ChangeArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<ChangeArgs>> value2 = (EventHandler<EventPayload<ChangeArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<ChangeArgs>>>(ref this.changeHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the deleted kind in deletedHandlers with the compare-and-retry loop.
	/// </summary>
	public void AddDeletedHandler(EventHandler<EventPayload<DeleteArgs>> handler)
	{
		EventHandler<EventPayload<DeleteArgs>> eventHandler = this.deletedHandlers;
		EventHandler<EventPayload<DeleteArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<DeleteArgs>> value2 = (EventHandler<EventPayload<DeleteArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<DeleteArgs>>>(ref this.deletedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from deletedHandlers; each pass starts over from the freshest list seen.
	/// </summary>
	public void RemoveDeletedHandler(EventHandler<EventPayload<DeleteArgs>> handler)
	{
		EventHandler<EventPayload<DeleteArgs>> eventHandler = this.deletedHandlers;
		EventHandler<EventPayload<DeleteArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<DeleteArgs>> value2 = (EventHandler<EventPayload<DeleteArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<DeleteArgs>>>(ref this.deletedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the inserted kind by combining it into insertedHandlers.
	/// </summary>
	public void AddInsertedHandler(EventHandler<EventPayload<InsertArgs>> handler)
	{
		EventHandler<EventPayload<InsertArgs>> eventHandler = this.insertedHandlers;
		EventHandler<EventPayload<InsertArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<InsertArgs>> value2 = (EventHandler<EventPayload<InsertArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<InsertArgs>>>(ref this.insertedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from insertedHandlers with the same loop as the other Remove methods.
	/// </summary>
	public void RemoveInsertedHandler(EventHandler<EventPayload<InsertArgs>> handler)
	{
		EventHandler<EventPayload<InsertArgs>> eventHandler = this.insertedHandlers;
		EventHandler<EventPayload<InsertArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<InsertArgs>> value2 = (EventHandler<EventPayload<InsertArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<InsertArgs>>>(ref this.insertedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Registers handler for the moved kind in movedHandlers.
	/// </summary>
	public void AddMovedHandler(EventHandler<EventPayload<MoveArgs>> handler)
	{
		EventHandler<EventPayload<MoveArgs>> eventHandler = this.movedHandlers;
		EventHandler<EventPayload<MoveArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<MoveArgs>> value2 = (EventHandler<EventPayload<MoveArgs>>)this.CombineDelegates(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<MoveArgs>>>(ref this.movedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// Unregisters handler from movedHandlers, retrying until the exchange confirms the snapshot
	/// was current.
	/// </summary>
	public void RemoveMovedHandler(EventHandler<EventPayload<MoveArgs>> handler)
	{
		EventHandler<EventPayload<MoveArgs>> eventHandler = this.movedHandlers;
		EventHandler<EventPayload<MoveArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<MoveArgs>> value2 = (EventHandler<EventPayload<MoveArgs>>)this.RemoveDelegate(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<MoveArgs>>>(ref this.movedHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	/// <summary>
	/// The refreshed kind is stored in refreshHandlers and uses the same retry loop as the other
	/// Add methods.
	/// </summary>
	public void AddRefreshedHandler(EventHandler<EventPayload<RefreshArgs>> handler)
	{
		// The snapshot of refreshHandlers read here seeds the first pass; later passes reuse the
		// value the exchange returned.
		EventHandler<EventPayload<RefreshArgs>> eventHandler = this.refreshHandlers;
		EventHandler<EventPayload<RefreshArgs>> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<EventPayload<RefreshArgs>> value2 = (EventHandler<EventPayload<RefreshArgs>>)this.CombineDelegates(eventHandler2, handler);
			// Publishes the combined list only when refreshHandlers still equals the snapshot;
			// otherwise the loop reruns against the newer list.
			eventHandler = Interlocked.CompareExchange<EventHandler<EventPayload<RefreshArgs>>>(ref this.refreshHandlers, value2, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}
}
